/*
 * Resolves phone numbers to contacts for call popups, drawing on a local JSON address book stored
 * under the user's application data folder and on an optional phonebook fetched over HTTP. A
 * lookup reduces the number to digits, checks the shared phone cache, then scans local and then
 * remote entries for a last-nine-digit match, caching any hit. Local edits and imports change the
 * in-memory list, reset the cache state, rewrite the address book file and raise ContactsChanged.
 * The constructor loads the address book before the remote settings, because loading the settings
 * starts the refresh timer and a background fetch. That fetch chooses a JSON, XML or CSV parser
 * from the content type or the first character of the body, and replaces the remote list on
 * success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;

namespace NorroLor.Services;

/// <summary>
/// Caller ID / contact lookup service.
/// Uses a local JSON address book and an optional remote phonebook,
/// with a fast-path cache for incoming/outgoing call popup lookups.
/// </summary>
public class ContactsService
{
    private readonly LogService _log;
    /// <summary>
    /// Keys are digit-only normalized numbers. The dictionary also serves as its own lock object,
    /// and each write in this class takes that lock. It holds only hits, so a number that is not
    /// found is scanned again on every lookup.
    /// </summary>
    private readonly Dictionary<string, ContactResult> _phoneCache = new();
    /// <summary>
    /// Set false by edits, imports, fetches and ClearCache; set true only after GetAllContacts or
    /// PreloadContactsAsync rebuild _allContactsCache.
    /// </summary>
    private bool _isCacheValid;
    /// <summary>
    /// GetAllContacts can return this list instance itself, so clearing or replacing it affects
    /// what callers already hold.
    /// </summary>
    private List<ContactResult> _allContactsCache = new();

    // Local address book storage
    private static readonly string AddressBookPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor", "address_book.json");

    /// <summary>
    /// Replaced as a whole by LoadLocalAddressBook and changed in place by the CRUD and import
    /// methods; its order decides which local entry wins a lookup.
    /// </summary>
    private List<LocalContactEntry> _localContacts = new();

    // Remote phonebook settings
    private static readonly string RemoteSettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor", "remote_phonebook.json");

    /// <summary>
    /// Recreated by each StartRemoteRefreshTimer call; null while no refresh is scheduled.
    /// </summary>
    private System.Timers.Timer? _remoteRefreshTimer;
    /// <summary>
    /// Replaced as a whole by each successful fetch. Only LookupContact reads it; search and the
    /// all-contacts list use local entries alone.
    /// </summary>
    private List<LocalContactEntry> _remoteContacts = new();

    public bool IsAuthorized { get; private set; } = true; // JSON file, no auth needed
    public string RemotePhonebookURL { get; set; } = "";
    /// <summary>
    /// Read when the timer is created; a value of zero or less means no timer is started.
    /// </summary>
    public int RemotePhonebookRefreshMinutes { get; set; } = 60;
    /// <summary>
    /// Can be raised on a thread-pool thread when the fetch runs from the timer or from Task.Run,
    /// so handlers that touch UI must marshal themselves.
    /// </summary>
    public event Action? ContactsChanged;

    // Number of contacts currently loaded from remote phonebook
    public int RemoteContactCount => _remoteContacts.Count;

    public ContactsService(LogService log)
    {
        _log = log;
        // Must run before the remote settings load, whose background fetch ends by raising
        // ContactsChanged and clearing caches.
        LoadLocalAddressBook();
        LoadRemotePhonebookSettings();
    }

    /// <summary>
    /// Lookup a contact by phone number. Returns null if not found.
    /// Uses cached results for fast call popup lookups.
    /// </summary>
    public ContactResult? LookupContact(string phoneNumber)
    {
        // Null, empty or whitespace input returns null before any normalization or cache access.
        if (string.IsNullOrWhiteSpace(phoneNumber)) return null;

        // Normalize the number (keep digits only)
        var normalized = NormalizePhoneNumber(phoneNumber);

        // Check cache first
        lock (_phoneCache)
        {
            // An exact digit-string hit returns the shared cached object without scanning.
            if (_phoneCache.TryGetValue(normalized, out var cached))
                return cached;
        }

        // Search local address book
        foreach (var local in _localContacts)
        {
            foreach (var phone in local.PhoneNumbers)
            {
                // Stored numbers are normalized again on every scan; no normalized form is kept on
                // the entries.
                var normalizedLocal = NormalizePhoneNumber(phone);
                // Numbers match on their last nine digits. For example, "+40 712 345 678" becomes
                // "40712345678" and "0712345678" stays "0712345678"; both end in "712345678", so
                // they match. Any number with fewer than nine digits never matches.
                if (PhoneNumbersMatch(normalized, normalizedLocal))
                {
                    var result = ContactEntryToResult(local);
                    // Caches under the caller's normalized form, so later calls with the same
                    // digits skip the scan.
                    lock (_phoneCache) _phoneCache[normalized] = result;
                    return result;
                }
            }
        }

        // Search remote phonebook
        foreach (var remote in _remoteContacts)
        {
            foreach (var phone in remote.PhoneNumbers)
            {
                var normalizedRemote = NormalizePhoneNumber(phone);
                if (PhoneNumbersMatch(normalized, normalizedRemote))
                {
                    var result = ContactEntryToResult(remote);
                    lock (_phoneCache) _phoneCache[normalized] = result;
                    return result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Async version of LookupContact (same as sync — data is already in memory).
    /// </summary>
    public Task<ContactResult?> LookupContactAsync(string phoneNumber)
    {
        // Completes synchronously on the caller's thread; no work is moved off it.
        return Task.FromResult(LookupContact(phoneNumber));
    }

    /// <summary>
    /// Search for a contact by name, company or phone number (partial match).
    /// </summary>
    public List<ContactResult> SearchContacts(string query, int limit = 20)
    {
        // A blank query falls back to the unfiltered list, capped at the same limit.
        if (string.IsNullOrWhiteSpace(query)) return GetAllContacts(limit);

        var results = new List<ContactResult>();
        // Matching below uses OrdinalIgnoreCase, so case in stored names and companies does not
        // matter.
        var searchLower = query.ToLowerInvariant();

        foreach (var local in _localContacts)
        {
            // The limit is checked before each entry is added, so the result never grows past
            // limit, and a limit of zero yields an empty list.
            if (results.Count >= limit) return results;

            if (!string.IsNullOrEmpty(local.Name) && local.Name.Contains(searchLower, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(ContactEntryToResult(local));
            }
            else if (!string.IsNullOrEmpty(local.Company) && local.Company.Contains(searchLower, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(ContactEntryToResult(local));
            }
            else
            {
                // The digits are taken from the raw query and searched inside each stored number
                // as written. A query such as "07-12" gives "0712", which is found in
                // "0712345678".
                var digits = new string(query.Where(char.IsDigit).ToArray());
                // Queries with fewer than three digits never match on phone, only on name or
                // company.
                if (digits.Length >= 3)
                {
                    foreach (var phone in local.PhoneNumbers)
                    {
                        if (phone.Contains(digits))
                        {
                            results.Add(ContactEntryToResult(local));
                            // Stops after the first matching number, so an entry is added at most
                            // once.
                            break;
                        }
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Get all contacts with phone numbers (limited).
    /// </summary>
    public List<ContactResult> GetAllContacts(int limit = 100)
    {
        // Only a valid, non-empty cache is reused; an empty result is rebuilt on each call.
        if (_isCacheValid && _allContactsCache.Count > 0)
        {
            // When the cache fits within the limit, the cache list itself is returned, not a copy.
            return _allContactsCache.Count > limit
                ? _allContactsCache.Take(limit).ToList()
                : _allContactsCache;
        }

        // Only local entries with at least one number are included, one result per entry.
        _allContactsCache = _localContacts
            .Where(c => c.PhoneNumbers.Count > 0)
            .Select(ContactEntryToResult)
            .ToList();
        _isCacheValid = true;

        return _allContactsCache.Count > limit
            ? _allContactsCache.Take(limit).ToList()
            : _allContactsCache;
    }

    /// <summary>
    /// Preload all contacts on app startup.
    /// </summary>
    public Task PreloadContactsAsync()
    {
        // Runs on the thread pool; the returned task completes once both caches have been
        // replaced.
        return Task.Run(() =>
        {
            _log.Info("[Contacts] Starting contact preload...");

            // Kept as a list of pairs; a number shared by two entries ends up mapped to the later
            // one when the pairs are written in order below.
            var newPhoneCache = new List<(string, ContactResult)>();
            var newAllCache = new List<ContactResult>();

            foreach (var entry in _localContacts)
            {
                if (entry.PhoneNumbers.Count > 0)
                {
                    var result = ContactEntryToResult(entry);
                    newAllCache.Add(result);
                    foreach (var phone in entry.PhoneNumbers)
                    {
                        // Keys use the full digit string, so a lookup hits this preload only for
                        // exactly the same digits; other forms still fall through to the
                        // tail-match scan.
                        var normalized = NormalizePhoneNumber(phone);
                        // Numbers without any digits are left out of the cache.
                        if (!string.IsNullOrEmpty(normalized))
                            newPhoneCache.Add((normalized, result));
                    }
                }
            }

            // The new maps are built outside the lock and swapped in only at the end, so the lock
            // covers just the clear-and-refill of the phone cache. Lookups and other writers of
            // the cache take the same lock.
            lock (_phoneCache)
            {
                _phoneCache.Clear();
                foreach (var (key, val) in newPhoneCache)
                    _phoneCache[key] = val;
            }

            // Swapped in after the phone cache, outside the lock.
            _allContactsCache = newAllCache;
            _isCacheValid = true;
            _log.Info($"[Contacts] Cache ready: {_phoneCache.Count} phone lookups, {_allContactsCache.Count} contact results");
        });
    }

    /// <summary>
    /// Clear the lookup cache.
    /// </summary>
    public void ClearCache()
    {
        // The lock is needed because lookups can run on other threads.
        lock (_phoneCache) _phoneCache.Clear();
        // Clears the list in place, which also empties any list GetAllContacts returned when it
        // was within the limit.
        _allContactsCache.Clear();
        _isCacheValid = false;
    }

    // ==================== CRUD (Local Contacts) ====================

    public void AddContact(LocalContactEntry contact)
    {
        // After the change, caches are reset, the file is rewritten, and the event is raised last,
        // so handlers see the saved state.
        _localContacts.Add(contact);
        _isCacheValid = false;
        lock (_phoneCache) _phoneCache.Clear();
        SaveLocalAddressBook();
        ContactsChanged?.Invoke();
    }

    public void RemoveContact(string contactId)
    {
        // Removes every entry carrying that id; an unknown id still rewrites the file and raises
        // the event.
        _localContacts.RemoveAll(c => c.Id == contactId);
        _isCacheValid = false;
        lock (_phoneCache) _phoneCache.Clear();
        SaveLocalAddressBook();
        ContactsChanged?.Invoke();
    }

    public void UpdateContact(LocalContactEntry contact)
    {
        var idx = _localContacts.FindIndex(c => c.Id == contact.Id);
        // An unknown id changes nothing: no save and no event.
        if (idx >= 0)
        {
            _localContacts[idx] = contact;
            _isCacheValid = false;
            lock (_phoneCache) _phoneCache.Clear();
            SaveLocalAddressBook();
            ContactsChanged?.Invoke();
        }
    }

    public int ImportFromFile(string filePath)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            // Uses default serializer options, so property names must match in case, unlike the
            // case-insensitive address book load.
            var imported = JsonSerializer.Deserialize<List<LocalContactEntry>>(json);
            if (imported != null)
            {
                // Entries are appended as they are, keeping their own ids, with no merge against
                // existing contacts.
                _localContacts.AddRange(imported);
                _isCacheValid = false;
                SaveLocalAddressBook();
                ContactsChanged?.Invoke();
                _log.Info($"[Contacts] Imported {imported.Count} contacts from {filePath}");
                return imported.Count;
            }
        }
        catch (Exception ex)
        {
            // Failures return 0, the same as a file holding JSON null.
            _log.Error("[Contacts] Import failed: " + ex.Message);
        }
        return 0;
    }

    public bool ExportToFile(string filePath)
    {
        try
        {
            // Only local contacts are exported; remote entries are never written.
            var json = JsonSerializer.Serialize(_localContacts, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
            _log.Info($"[Contacts] Exported {_localContacts.Count} contacts to {filePath}");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("[Contacts] Export failed: " + ex.Message);
            return false;
        }
    }

    // ==================== CSV Import ====================

    /// <summary>
    /// Import contacts from a CSV file.
    /// Supports flexible column mapping: Name/FullName/Contact + Phone/Telefon/Number/Mobile.
    /// First row is treated as header if it contains recognized column names.
    /// </summary>
    public int ImportFromCsv(string filePath)
    {
        try
        {
            var lines = File.ReadAllLines(filePath);
            // An empty file imports nothing and does not touch the caches.
            if (lines.Length == 0) return 0;

            // Detect delimiter: semicolon or comma
            var delim = lines[0].Contains(';') ? ';' : ',';

            var headers = SplitCsvLine(lines[0], delim);

            // Find column indices
            int nameIdx = -1, phoneIdx = -1, emailIdx = -1, companyIdx = -1, notesIdx = -1;
            bool hasHeader = false;

            // Each header is matched against the categories in the order name, phone, email,
            // company, notes. A column fills the first category that matches and is still free.
            // For example, "Company Name" contains "name" and becomes the name column. With "First
            // Name,Last Name", the second column matches name again, finds it already taken,
            // matches nothing else, and is ignored.
            for (int i = 0; i < headers.Length; i++)
            {
                var h = headers[i].Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(h)) continue;

                bool isName = h == "name" || h == "nume" || h == "full name" || h == "fullname" || h == "contact" ||
                              h.Contains("name") || h.Contains("nume");
                bool isPhone = h == "phone" || h == "telefon" || h == "phone number" || h == "phonenumber" ||
                               h == "mobile" || h == "number" || h == "caller" || h == "tel" ||
                               h == "caller id" || h == "caller-id" ||
                               h.Contains("phone") || h.Contains("number") || h.Contains("mobile") || h.Contains("tel") || h.Contains("telefon") || h.Contains("caller");
                bool isEmail = h == "email" || h == "e-mail" || h == "mail" ||
                               h.Contains("email") || h.Contains("mail");
                bool isCompany = h == "company" || h == "firma" || h == "companie" || h == "organization" || h == "org" ||
                                 h.Contains("company") || h.Contains("organization") || h.Contains("firma");
                bool isNotes = h == "notes" || h == "note" || h == "observatii" || h == "comments" || h == "comment" ||
                               h.Contains("note") || h.Contains("comment") || h.Contains("observ");

                // Recognizing any single column is enough to treat the first line as a header and
                // skip it.
                if (isName && nameIdx == -1) { nameIdx = i; hasHeader = true; }
                else if (isPhone && phoneIdx == -1) { phoneIdx = i; hasHeader = true; }
                else if (isEmail && emailIdx == -1) { emailIdx = i; hasHeader = true; }
                else if (isCompany && companyIdx == -1) { companyIdx = i; hasHeader = true; }
                else if (isNotes && notesIdx == -1) { notesIdx = i; hasHeader = true; }
            }

            // If no recognized headers, assume first column = Name, second = Phone, etc.
            if (!hasHeader)
            {
                // Without a header, columns are read by position as name, phone, email and
                // company; notes stay unmapped, and the first line is imported as data.
                // "Ana,0712345678" gives name "Ana" and phone "0712345678".
                nameIdx = 0;
                phoneIdx = headers.Length > 1 ? 1 : -1;
                emailIdx = headers.Length > 2 ? 2 : -1;
                companyIdx = headers.Length > 3 ? 3 : -1;
            }

            _log.Info($"[Contacts] CSV column mapping: name={nameIdx} phone={phoneIdx} email={emailIdx} company={companyIdx} notes={notesIdx} hasHeader={hasHeader} headers=[{string.Join(",", headers)}]");

            int imported = 0;
            int startRow = hasHeader ? 1 : 0;

            for (int row = startRow; row < lines.Length; row++)
            {
                var line = lines[row].Trim();
                if (string.IsNullOrEmpty(line)) continue;

                var cols = SplitCsvLine(line, delim);

                var name = SafeGet(cols, nameIdx);
                var phone = SafeGet(cols, phoneIdx);

                // Rows with neither a name nor a phone are skipped; a row with only a phone uses
                // the phone as its name.
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(phone)) continue;

                // Each row gets a fresh id and is not checked against existing contacts.
                var contact = new LocalContactEntry
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = !string.IsNullOrEmpty(name) ? name : phone,
                    Company = SafeGet(cols, companyIdx),
                    Notes = SafeGet(cols, notesIdx),
                };

                if (!string.IsNullOrEmpty(phone))
                    contact.PhoneNumbers.Add(phone);

                var email = SafeGet(cols, emailIdx);
                if (!string.IsNullOrEmpty(email))
                    contact.Emails.Add(email);

                _localContacts.Add(contact);
                imported++;
            }

            // When nothing was imported, the file is not rewritten and no event is raised.
            if (imported > 0)
            {
                _isCacheValid = false;
                SaveLocalAddressBook();
                ContactsChanged?.Invoke();
            }

            _log.Info($"[Contacts] CSV imported {imported} contacts from {filePath}");
            return imported;
        }
        catch (Exception ex)
        {
            _log.Error("[Contacts] CSV import failed: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Splits a CSV line by delimiter, respecting quoted ("...") fields.
    /// </summary>
    private static string[] SplitCsvLine(string line, char delimiter)
    {
        // Fields are trimmed, and quote characters are dropped unless they are doubled inside
        // quotes. For example, "Doe, Ann",0712 gives ["Doe, Ann", "0712"], because the comma
        // inside the quotes is kept as text.
        var result = new List<string>();
        bool inQuote = false;
        var current = new System.Text.StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // Toggle quote mode, or handle escaped "" inside quotes
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuote = !inQuote;
                }
            }
            else if (c == delimiter && !inQuote)
            {
                result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is added after the loop, so a line with N unquoted delimiters always
        // yields N+1 fields, and an empty line yields one empty field.
        result.Add(current.ToString().Trim());
        return result.ToArray();
    }

    private static string? SafeGet(string[] arr, int idx)
    {
        // A negative index, as used for unmapped columns, and an index past the row's end both
        // yield null, as do blank cells.
        if (idx < 0 || idx >= arr.Length) return null;
        var v = arr[idx];
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    // ==================== Helpers ====================

    public static string NormalizePhoneNumber(string phone)
    {
        // Keeps only characters that char.IsDigit accepts, so "+", spaces, dashes and brackets
        // drop out, while the country code digits stay.
        return new string(phone.Where(char.IsDigit).ToArray());
    }

    public static bool PhoneNumbersMatch(string a, string b)
    {
        // Both numbers need at least nine digits to be compared at all.
        if (a.Length < 9 || b.Length < 9) return false;

        // The index-from-end range takes the last nine digits; a number of exactly nine digits is
        // used whole.
        var aEnd = a.Length > 9 ? a[(a.Length - 9)..] : a;
        var bEnd = b.Length > 9 ? b[(b.Length - 9)..] : b;

        return aEnd == bEnd;
    }

    // ==================== Local Address Book ====================

    private void LoadLocalAddressBook()
    {
        try
        {
            // A missing file leaves the list empty.
            if (!File.Exists(AddressBookPath)) return;

            var json = File.ReadAllText(AddressBookPath);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            // A file holding JSON null leaves the current list unchanged.
            var loaded = JsonSerializer.Deserialize<List<LocalContactEntry>>(json, options);
            if (loaded != null)
            {
                _localContacts = loaded;
                var withPhone = _localContacts.Count(c => c.PhoneNumbers.Count > 0);
                _log.Info($"[Contacts] Loaded {_localContacts.Count} contacts from local address book ({withPhone} with phone numbers)");
            }
        }
        catch (Exception ex) { _log.Error("[Contacts] Load address book failed", ex); }
    }

    private void SaveLocalAddressBook()
    {
        try
        {
            var dir = Path.GetDirectoryName(AddressBookPath);
            // Creates the application data subfolder on first save.
            if (dir != null) Directory.CreateDirectory(dir);
            // The whole list is rewritten on every save.
            var json = JsonSerializer.Serialize(_localContacts, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(AddressBookPath, json);
        }
        catch (Exception ex) { _log.Error("[Contacts] Save address book failed", ex); }
    }

    private static ContactResult ContactEntryToResult(LocalContactEntry entry)
    {
        // A result keeps only the first email and first phone; a null name or notes becomes an
        // empty string.
        return new ContactResult
        {
            Id = entry.Id,
            Name = entry.Name ?? "",
            Company = entry.Company,
            Email = entry.Emails.FirstOrDefault(),
            Phone = entry.PhoneNumbers.FirstOrDefault(),
            Notes = entry.Notes ?? "",
        };
    }

    // ==================== REMOTE PHONEBOOK (JSON/XML/CSV) ====================

    private void LoadRemotePhonebookSettings()
    {
        try
        {
            if (File.Exists(RemoteSettingsFile))
            {
                var json = File.ReadAllText(RemoteSettingsFile);
                // Default options are used; any error in this block is swallowed, leaving the
                // default URL and interval.
                var settings = JsonSerializer.Deserialize<RemotePhonebookSettings>(json);
                if (settings != null)
                {
                    RemotePhonebookURL = settings.Url ?? "";
                    // A refresh value of zero or less falls back to 60 minutes.
                    RemotePhonebookRefreshMinutes = settings.RefreshMinutes > 0 ? settings.RefreshMinutes : 60;
                }
            }
        }
        catch { }

        // Start refresh timer and initial load
        StartRemoteRefreshTimer();
        // The first fetch runs without being awaited; FetchRemotePhonebookAsync catches its own
        // errors.
        if (!string.IsNullOrEmpty(RemotePhonebookURL))
            _ = Task.Run(() => FetchRemotePhonebookAsync());
    }

    /// <summary>
    /// Only writes the file; changing the URL or interval takes effect on the timer only after
    /// StartRemoteRefreshTimer is called again.
    /// </summary>
    public void SaveRemotePhonebookSettings()
    {
        try
        {
            var dir = Path.GetDirectoryName(RemoteSettingsFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var settings = new RemotePhonebookSettings
            {
                Url = RemotePhonebookURL,
                RefreshMinutes = RemotePhonebookRefreshMinutes
            };
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(RemoteSettingsFile, json);
        }
        catch (Exception ex)
        {
            _log.Error("[Remote Phonebook] Save settings failed: " + ex.Message);
        }
    }

    public void StartRemoteRefreshTimer()
    {
        // Any previous timer is stopped and disposed first, so repeated calls leave at most one
        // timer running.
        _remoteRefreshTimer?.Stop();
        _remoteRefreshTimer?.Dispose();

        // With no URL or a non-positive interval, the old timer is gone and no new one is created.
        if (string.IsNullOrEmpty(RemotePhonebookURL) || RemotePhonebookRefreshMinutes <= 0)
            return;

        // The interval is in milliseconds: 60 minutes gives 60 × 60 × 1000 = 3,600,000.
        _remoteRefreshTimer = new System.Timers.Timer(RemotePhonebookRefreshMinutes * 60 * 1000);
        // AutoReset repeats the fetch on every interval, on thread-pool threads.
        _remoteRefreshTimer.Elapsed += async (_, _) => await FetchRemotePhonebookAsync();
        _remoteRefreshTimer.AutoReset = true;
        _remoteRefreshTimer.Start();
    }

    /// <summary>
    /// Fetches remote phonebook from a JSON, XML or CSV file at the given URL
    /// and replaces _remoteContacts with the result.
    /// </summary>
    public async Task FetchRemotePhonebookAsync()
    {
        if (string.IsNullOrEmpty(RemotePhonebookURL)) return;

        _log.Info($"[Remote Phonebook] Fetching from {RemotePhonebookURL}");

        try
        {
            // A new client is created per fetch, with a 30-second timeout.
            using var http = new System.Net.Http.HttpClient();
            http.Timeout = System.TimeSpan.FromSeconds(30);
            var response = await http.GetAsync(RemotePhonebookURL);
            // A non-success status throws into the catch below, so the previous remote list stays
            // in place.
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync();
            var ct = response.Content.Headers.ContentType?.MediaType ?? "";

            List<LocalContactEntry> fetched;

            // JSON is chosen if the media type mentions json or the body starts with "[" or "{".
            // Otherwise XML is chosen if the type mentions xml or the body starts with "<", and
            // CSV handles the rest. A text/plain body beginning with "<" is therefore parsed as
            // XML.
            if (ct.Contains("json") || text.TrimStart().StartsWith("[") || text.TrimStart().StartsWith("{"))
                fetched = ParseJsonPhonebook(text);
            else if (ct.Contains("xml") || text.TrimStart().StartsWith("<"))
                fetched = ParseXmlPhonebook(text);
            else
                fetched = ParseCsvPhonebook(text);

            // The list is replaced even when parsing yielded no entries.
            _remoteContacts = fetched;
            _isCacheValid = false;
            // Clearing the phone cache drops hits that pointed at the old remote entries.
            lock (_phoneCache) _phoneCache.Clear();
            _log.Info($"[Remote Phonebook] Loaded {fetched.Count} contacts");
            ContactsChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _log.Error("[Remote Phonebook] Fetch failed: " + ex.Message);
        }
    }

    /// <summary>Parse a JSON array of contact objects.</summary>
    private List<LocalContactEntry> ParseJsonPhonebook(string text)
    {
        try
        {
            // Reads an array of objects as loose dictionaries so that several key spellings can be
            // probed. Anything that is not an array throws, and the method returns an empty list.
            var arr = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(text);
            if (arr == null) return new(); // no data
            return arr.Select(item =>
            {
                // Key lookup is case-sensitive, so only the listed spellings are found; phones
                // stored as JSON numbers are not strings and count as missing.
                var name = TryGetJsonString(item, "name", "Name");
                var phone = TryGetJsonString(item, "phone", "Phone", "number", "Number", "telephone");
                var company = TryGetJsonString(item, "company", "Company", "organization");
                // Items without a phone are dropped; kept items get a fresh id on every fetch.
                if (string.IsNullOrEmpty(phone)) return null;
                return new LocalContactEntry
                {
                    Name = name,
                    Company = company,
                    PhoneNumbers = new List<string> { phone }
                };
            }).Where(x => x != null).Cast<LocalContactEntry>().ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Returns the value of the first listed key whose value is a JSON string; keys holding other
    /// kinds of value are passed over.
    /// </summary>
    private static string? TryGetJsonString(Dictionary<string, JsonElement> dict, params string[] keys)
    {
        foreach (var key in keys)
            if (dict.TryGetValue(key, out var val) && val.ValueKind == JsonValueKind.String)
                return val.GetString();
        return null;
    }

    /// <summary>Parse XML phonebook (DirectoryEntry/Entry/Contact elements).</summary>
    private List<LocalContactEntry> ParseXmlPhonebook(string text)
    {
        var results = new List<LocalContactEntry>();
        try
        {
            var doc = XDocument.Parse(text);
            // Visits elements at every depth, matching the tag by local name without regard to
            // case or namespace.
            foreach (var dir in doc.Descendants())
            {
                var tag = dir.Name.LocalName.ToLowerInvariant();
                if (tag is "directoryentry" or "entry" or "contact")
                {
                    // Only direct children are checked; the first child named Telephone, Phone or
                    // Number, in any case, supplies the phone.
                    var name = dir.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Name", StringComparison.OrdinalIgnoreCase))?.Value;
                    var phone = dir.Elements().FirstOrDefault(e =>
                        e.Name.LocalName.Equals("Telephone", StringComparison.OrdinalIgnoreCase) ||
                        e.Name.LocalName.Equals("Phone", StringComparison.OrdinalIgnoreCase) ||
                        e.Name.LocalName.Equals("Number", StringComparison.OrdinalIgnoreCase))?.Value;
                    // Entries without a phone are skipped; the name may be null.
                    if (!string.IsNullOrEmpty(phone))
                    {
                        results.Add(new LocalContactEntry
                        {
                            Name = name,
                            PhoneNumbers = new List<string> { phone }
                        });
                    }
                }
            }
        }
        catch (Exception ex) { _log.Error("[Remote Phonebook] XML parse failed: " + ex.Message); }
        // If the document fails to parse, the error is logged and an empty list is returned.
        return results;
    }

    /// <summary>Parse CSV phonebook (name,phone format).</summary>
    private List<LocalContactEntry> ParseCsvPhonebook(string text)
    {
        var results = new List<LocalContactEntry>();
        // TrimEntries also strips the carriage return from CRLF line ends, and blank lines are
        // removed.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The first line is always treated as a header, so fewer than two lines means no data.
        if (lines.Length < 2) return results;

        var delim = lines[0].Contains(';') ? ';' : ',';
        // Unlike SplitCsvLine, this plain split does not handle quotes.
        var headers = lines[0].Split(delim).Select(h => h.Trim().ToLowerInvariant()).ToArray();

        // Headers must match exactly; when no name or phone header is found, columns 0 and 1 are
        // used.
        var nameIdx = Array.FindIndex(headers, h => h == "name" || h == "nume");
        var phoneIdx = Array.FindIndex(headers, h => h == "phone" || h == "telefon" || h == "number" || h == "telephone");
        var companyIdx = Array.FindIndex(headers, h => h == "company" || h == "firma" || h == "organization");

        if (nameIdx < 0) nameIdx = 0;
        if (phoneIdx < 0) phoneIdx = 1;

        foreach (var line in lines.Skip(1))
        {
            var parts = line.Split(delim);
            // Rows too short to hold both the name and phone columns are skipped.
            if (parts.Length > Math.Max(nameIdx, phoneIdx))
            {
                var phone = parts[phoneIdx].Trim();
                if (!string.IsNullOrEmpty(phone))
                {
                    results.Add(new LocalContactEntry
                    {
                        Name = parts[nameIdx].Trim(),
                        Company = companyIdx >= 0 && companyIdx < parts.Length ? parts[companyIdx].Trim() : null,
                        PhoneNumbers = new List<string> { phone }
                    });
                }
            }
        }
        return results;
    }
}

/// <summary>
/// A locally stored contact entry (JSON-based).
/// </summary>
public class LocalContactEntry
{
    /// <summary>
    /// Each new instance gets a fresh id; deserialization overwrites it when the JSON has one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? Name { get; set; }
    public List<string> PhoneNumbers { get; set; } = new();
    public List<string> Emails { get; set; } = new();
    public string? Company { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Remote phonebook URL settings (persisted to disk).
/// </summary>
public class RemotePhonebookSettings
{
    public string? Url { get; set; }
    public int RefreshMinutes { get; set; } = 60;
}

/// <summary>
/// Contact lookup result.
/// </summary>
public class ContactResult
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Company { get; set; }
    public string Notes { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Falls back from Name to Company to Phone, then "Unknown". Only a null Phone reaches
    /// "Unknown"; for example, empty Name and Company with Phone "0712" yield "0712".
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : (!string.IsNullOrEmpty(Company) ? Company : (Phone ?? "Unknown"));
}
