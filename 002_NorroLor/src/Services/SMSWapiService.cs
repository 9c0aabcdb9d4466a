using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// SMSWapi.com client.
///
/// <para>
/// Every response is parsed by reading <c>status</c> (numeric or quoted-numeric), and list
/// data arrives either as <c>data: [...]</c> or the pagination shape <c>data: { data: [...] }</c>.
/// <c>status: 0</c> is treated as success for list responses.
/// </para>
/// </summary>
public sealed class SMSWapiService : IDisposable
{
    private readonly LogService _log;
    private readonly SettingsService _settings;
    private readonly FeatureGateService _featureGate;
    private readonly UsageStatsService _usageStats;
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    internal static string BaseURL = "https://smswapi.com/api";
    private static readonly string SeenIdsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor", "smswapi_seen_ids.json");

    private List<SMSDevice> _devices = new();
    private List<WhatsAppAccount> _whatsAppAccounts = new();
    private List<SMSConversation> _conversations = new();
    private SMSWapiSubscription? _subscription;
    private bool _isLoadingDevices;
    private bool _isLoadingMessages;
    private bool _isSending;
    private string? _lastError;
    private string _apiSecret = "";
    private string _defaultDeviceId = "";
    private int _defaultSim = 1;
    private string _defaultWhatsAppAccount = "";
    private MessageChannel _lastUsedChannel = MessageChannel.SMS;
    private string _lastUsedDeviceId = "";
    private int _lastUsedSim = 1;
    private string _lastUsedWhatsAppAccount = "";
    private double _pollingInterval = 30;
    private bool _isEnabled;
    private System.Timers.Timer? _pollingTimer;
    private HashSet<int> _lastReceivedIds = new();
    private HashSet<int> _seenReceivedIds = new();
    private readonly object _seenLock = new();
    private readonly object _localLock = new();
    private readonly object _stateLock = new();
    private List<SMSMessage> _localMessages = new();
    private int _nextLocalId = -1;
    private int _unreadCount = 0;
    private bool _isDisposed;

    public List<SMSDevice> Devices
    {
        get { lock (_stateLock) return _devices; }
        private set { lock (_stateLock) _devices = value; DevicesChanged?.Invoke(); }
    }

    public List<WhatsAppAccount> WhatsAppAccounts
    {
        get { lock (_stateLock) return _whatsAppAccounts; }
        private set { lock (_stateLock) _whatsAppAccounts = value; WhatsAppAccountsChanged?.Invoke(); }
    }

    public List<SMSConversation> Conversations
    {
        get { lock (_stateLock) return _conversations; }
        private set { lock (_stateLock) _conversations = value; ConversationsChanged?.Invoke(); }
    }

    public SMSWapiSubscription? Subscription
    {
        get { lock (_stateLock) return _subscription; }
        private set { lock (_stateLock) _subscription = value; SubscriptionChanged?.Invoke(); }
    }

    public bool IsLoadingDevices { get => _isLoadingDevices; private set { _isLoadingDevices = value; IsLoadingChanged?.Invoke(); } }
    public bool IsLoadingMessages { get => _isLoadingMessages; private set { _isLoadingMessages = value; IsLoadingChanged?.Invoke(); } }
    public bool IsSending { get => _isSending; private set { _isSending = value; IsSendingChanged?.Invoke(); } }
    public string? LastError { get => _lastError; private set { _lastError = value; LastErrorChanged?.Invoke(); } }
    public int UnreadCount { get => _unreadCount; private set { _unreadCount = value; UnreadCountChanged?.Invoke(); } }

    public event Action? DevicesChanged;
    public event Action? WhatsAppAccountsChanged;
    public event Action? ConversationsChanged;
    public event Action? SubscriptionChanged;
    public event Action? UnreadCountChanged;
    public event Action? IsSendingChanged;
    public event Action? IsLoadingChanged;
    public event Action? LastErrorChanged;

    public SMSWapiService(LogService log, SettingsService settings, FeatureGateService featureGate, UsageStatsService usageStats)
    {
        _log = log;
        _settings = settings;
        _featureGate = featureGate;
        _usageStats = usageStats;
        LoadSeenReceivedIds();
    }

    #region Configuration

    public void Configure(SMSWapiSettings settings)
    {
        _apiSecret = settings.ApiSecret;
        _defaultDeviceId = settings.DefaultDeviceId;
        _defaultSim = settings.DefaultSim;
        _defaultWhatsAppAccount = settings.DefaultWhatsAppAccount;
        _lastUsedChannel = settings.LastUsedChannel;
        _lastUsedDeviceId = settings.LastUsedDeviceId;
        _lastUsedSim = settings.LastUsedSim;
        _lastUsedWhatsAppAccount = settings.LastUsedWhatsAppAccount;

        // License-tied poll floor: a lower configured interval is clamped up to the
        // plan's minimum. 0 = no floor.
        var floor = _featureGate.MessagingPollingInterval;
        var configured = settings.PollingIntervalSeconds;
        // Example: floor 60 with a configured 10 gives 60; floor 0 keeps the configured 10.
        _pollingInterval = floor > 0 ? Math.Max(floor, configured) : configured;
        // A blank secret disables polling even when Enabled is set.
        _isEnabled = settings.Enabled && !string.IsNullOrEmpty(settings.ApiSecret);

        if (_isEnabled) StartPolling();
        else StopPolling();
    }

    #endregion

    #region Polling

    public void StartPolling()
    {
        // Stopping first means that calling Configure or StartPolling again never leaves two
        // timers running.
        StopPolling();
        if (!_isEnabled) return;

        // The initial load runs once, off the calling thread; its steps run one after another, and
        // each one handles its own errors.
        _ = Task.Run(async () =>
        {
            await FetchDevicesAsync();
            await FetchWhatsAppAccountsAsync();
            await FetchAllMessagesAsync();
            await FetchSubscriptionAsync();
        });

        _pollingTimer = new System.Timers.Timer(_pollingInterval * 1000);
        // Each tick starts a fetch without waiting for the previous one, so with a slow gateway
        // polls can overlap.
        _pollingTimer.Elapsed += async (_, _) => await FetchAllMessagesAsync();
        _pollingTimer.AutoReset = true;
        _pollingTimer.Start();
        _log.Info($"[SMSWapi] Polling started (interval: {_pollingInterval}s)");
    }

    public void StopPolling()
    {
        if (_pollingTimer != null)
        {
            _pollingTimer.Stop();
            _pollingTimer.Dispose();
            _pollingTimer = null;
        }
    }

    #endregion

    #region API Methods

    public async Task FetchDevicesAsync()
    {
        if (string.IsNullOrEmpty(_apiSecret)) return;
        IsLoadingDevices = true;
        try
        {
            var response = await ApiGetAsync("/get/devices", new() { ["limit"] = "100" });
            Devices = ParseListData<SMSDevice>(response, "get/devices");
            _log.Info($"[SMSWapi] Loaded {Devices.Count} devices");
        }
        catch (Exception ex)
        {
            // Not surfaced as a hard error: the list is cleared so the UI can fall back
            // to the manual default-device-ID box.
            _log.Warning("[SMSWapi] fetchDevices unavailable (leaving device list empty): " + ex.Message);
            Devices = new List<SMSDevice>();
        }
        finally { IsLoadingDevices = false; }
    }

    public async Task FetchWhatsAppAccountsAsync()
    {
        if (string.IsNullOrEmpty(_apiSecret)) return;
        try
        {
            var response = await ApiGetAsync("/get/wa.accounts", new() { ["limit"] = "100" });
            WhatsAppAccounts = ParseListData<WhatsAppAccount>(response, "get/wa.accounts");
            _log.Info($"[SMSWapi] Loaded {WhatsAppAccounts.Count} WhatsApp accounts");
        }
        catch (Exception ex)
        {
            _log.Error("[SMSWapi] fetchWhatsAppAccounts failed: " + ex.Message);
        }
    }

    public async Task<bool> FetchSubscriptionAsync()
    {
        if (string.IsNullOrEmpty(_apiSecret)) return false;
        try
        {
            var json = await ApiGetAsync("/get/subscription");
            using var data = JsonDocument.Parse(json);
            var root = data.RootElement;
            // GetInt32 throws on a quoted status, and the catch then leaves the previous
            // Subscription unchanged; ReadStatus is not used here.
            if (root.TryGetProperty("status", out var statusEl) && statusEl.GetInt32() == 200)
            {
                if (root.TryGetProperty("data", out var dataEl))
                {
                    var name = dataEl.TryGetProperty("name", out var n) ? n.GetString() ?? "Unknown" : "Unknown";
                    var usageItems = new List<SMSWapiUsageItem>();
                    if (dataEl.TryGetProperty("usage", out var usageEl) && usageEl.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in usageEl.EnumerateObject())
                        {
                            if (prop.Value.ValueKind == JsonValueKind.Object)
                            {
                                // A missing or non-numeric used or limit counts as 0.
                                var used = prop.Value.TryGetProperty("used", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt32() : 0;
                                var limit = prop.Value.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetInt32() : 0;
                                usageItems.Add(new SMSWapiUsageItem { Name = prop.Name, Used = used, Limit = limit });
                            }
                            else if (prop.Value.ValueKind == JsonValueKind.Number)
                            {
                                // A bare number has no limit; -1 marks "no limit known" as
                                // distinct from a limit of 0.
                                usageItems.Add(new SMSWapiUsageItem { Name = prop.Name, Used = prop.Value.GetInt32(), Limit = -1 });
                            }
                        }
                    }
                    // Ordinal sort by name keeps the display order stable between fetches.
                    usageItems.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
                    Subscription = new SMSWapiSubscription { Name = name, Usage = usageItems };
                    _log.Info($"[SMSWapi] Subscription: {name}, {usageItems.Count} usage items");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error("[SMSWapi] fetchSubscription failed: " + ex.Message);
        }
        return false;
    }

    public async Task FetchAllMessagesAsync()
    {
        if (string.IsNullOrEmpty(_apiSecret)) return;
        IsLoadingMessages = true;
        try
        {
            var smsSentTask = FetchSMSSentMessagesAsync();
            var smsReceivedTask = FetchSMSReceivedMessagesAsync();
            var waSentTask = FetchWhatsAppSentMessagesAsync();
            var waReceivedTask = FetchWhatsAppReceivedMessagesAsync();
            // Each fetch catches its own errors and returns an empty list, so WhenAll never throws
            // and one failing endpoint only leaves its messages out.
            await Task.WhenAll(smsSentTask, smsReceivedTask, waSentTask, waReceivedTask);

            var allMessages = new List<SMSMessage>();
            allMessages.AddRange(smsSentTask.Result);
            allMessages.AddRange(smsReceivedTask.Result);
            allMessages.AddRange(waSentTask.Result);
            allMessages.AddRange(waReceivedTask.Result);
            BuildConversations(allMessages);
        }
        finally { IsLoadingMessages = false; }
    }

    private async Task<List<SMSMessage>> FetchSMSSentMessagesAsync()
    {
        try
        {
            var response = await ApiGetAsync("/get/sms.sent", new() { ["limit"] = "200", ["page"] = "1" });
            return ParseListData<SMSWapiSentMessage>(response, "get/sms.sent").Select(m => m.ToSMSMessage()).ToList();
        }
        catch (Exception ex) { _log.Error("[SMSWapi] fetchSMSSentMessages failed: " + ex.Message); return new(); }
    }

    private async Task<List<SMSMessage>> FetchSMSReceivedMessagesAsync()
    {
        try
        {
            var response = await ApiGetAsync("/get/sms.received", new() { ["limit"] = "200", ["page"] = "1" });
            return ParseListData<SMSWapiReceivedMessage>(response, "get/sms.received").Select(m => m.ToSMSMessage()).ToList();
        }
        catch (Exception ex) { _log.Error("[SMSWapi] fetchSMSReceivedMessages failed: " + ex.Message); return new(); }
    }

    private async Task<List<SMSMessage>> FetchWhatsAppSentMessagesAsync()
    {
        try
        {
            var response = await ApiGetAsync("/get/wa.sent", new() { ["limit"] = "200", ["page"] = "1" });
            return ParseListData<SMSWapiWASentMessage>(response, "get/wa.sent").Select(m => m.ToSMSMessage()).ToList();
        }
        catch (Exception ex) { _log.Error("[SMSWapi] fetchWhatsAppSentMessages failed: " + ex.Message); return new(); }
    }

    private async Task<List<SMSMessage>> FetchWhatsAppReceivedMessagesAsync()
    {
        try
        {
            var response = await ApiGetAsync("/get/wa.received", new() { ["limit"] = "200", ["page"] = "1" });
            return ParseListData<SMSWapiWAReceivedMessage>(response, "get/wa.received").Select(m => m.ToSMSMessage()).ToList();
        }
        catch (Exception ex) { _log.Error("[SMSWapi] fetchWhatsAppReceivedMessages failed: " + ex.Message); return new(); }
    }

    /// <summary>Numeric gateway status, accepted either as a bare number
    /// (<c>"status":200</c>) or a quoted string (<c>"status":"200"</c>).
    /// Returns 0 when missing or unparsable.</summary>
    private static int ReadStatus(JsonElement root)
    {
        if (!root.TryGetProperty("status", out var s)) return 0;
        return s.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(s.GetString(), out var si) ? si : 0,
            JsonValueKind.Number => s.GetInt32(),
            _ => 0,
        };
    }

    /// <summary>
    /// Parses a /get/* response into a typed list:
    /// <c>{ "status": 0|200, "data": [ ... ] }</c> — or the pagination shape
    /// <c>{ "status": 0|200, "data": { "data": [ ... ], ... } }</c>.
    /// A non-success status or an unexpected payload shape degrades to an empty list with a
    /// logged reason rather than throwing, so one odd endpoint can't break the whole refresh.
    /// </summary>
    private List<T> ParseListData<T>(string json, string context)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var status = ReadStatus(root);
            // Status 0 passes as success for lists, and a missing or unparsable status also reads
            // as 0.
            if (status != 200 && status != 0)
            {
                var message = root.TryGetProperty("message", out var m) ? m.GetString() : null;
                _log.Warning($"[SMSWapi] {context}: status={status}{(string.IsNullOrEmpty(message) ? "" : " (" + message + ")")} — treating as empty");
                return new List<T>();
            }
            if (!root.TryGetProperty("data", out var data))
                return new List<T>();
            if (data.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<T>>(data) ?? new List<T>();
            // Pagination shape: data.data
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("data", out var inner) &&
                inner.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<T>>(inner) ?? new List<T>();
            // null / false data is treated as empty without a warning.
            if (data.ValueKind != JsonValueKind.Null && data.ValueKind != JsonValueKind.False)
                _log.Warning($"[SMSWapi] {context}: `data` is {data.ValueKind}, expected array — treating as empty");
            return new List<T>();
        }
        catch (Exception ex)
        {
            _log.Error($"[SMSWapi] {context}: parse failed: {ex.Message}");
            return new List<T>();
        }
    }

    private void BuildConversations(List<SMSMessage> messages)
    {
        // The order is newest first; ties keep their fetch order (SMS sent, SMS received, WA sent,
        // WA received).
        var allMessages = messages.OrderByDescending(m => m.Timestamp).ToList();
        // Ids from different endpoints share one set, so if an SMS and a WhatsApp message share an
        // id they are seen or unseen together.
        var currentReceivedIds = new HashSet<int>(allMessages.Where(m => m.Direction == SMSDirection.Received).Select(m => m.Id));

        lock (_seenLock)
        {
            // The first poll with received messages and an empty seen set marks everything already
            // on the server as seen, so an install or a cleared seen-ids file does not flag the
            // whole history as unread.
            if (_seenReceivedIds.Count == 0 && currentReceivedIds.Count > 0)
            {
                _seenReceivedIds = new HashSet<int>(currentReceivedIds);
                SaveSeenReceivedIds();
            }

            // Ids no longer returned by the 200-per-endpoint fetch are pruned, so the persisted
            // seen set tracks only the current window and does not grow forever.
            var staleIds = new HashSet<int>(_seenReceivedIds);
            staleIds.ExceptWith(currentReceivedIds);
            if (staleIds.Count > 0)
            {
                _seenReceivedIds.ExceptWith(staleIds);
                SaveSeenReceivedIds();
            }

            // Only ids that appear after an earlier poll count as newly received.
            if (_lastReceivedIds.Count > 0)
            {
                var newIds = new HashSet<int>(currentReceivedIds);
                newIds.ExceptWith(_lastReceivedIds);
                if (newIds.Count > 0)
                {
                    var smsCount = allMessages.Count(m => m.Direction == SMSDirection.Received && m.Channel == MessageChannel.SMS && newIds.Contains(m.Id));
                    var waCount = allMessages.Count(m => m.Direction == SMSDirection.Received && m.Channel == MessageChannel.WhatsApp && newIds.Contains(m.Id));
                    _usageStats.RecordSmsReceived(smsCount);
                    _usageStats.RecordWaReceived(waCount);
                }
            }
            // Replaced on every poll, including with an empty set; the next poll after an
            // all-empty fetch then skips the stats, so messages arriving then are not counted.
            _lastReceivedIds = currentReceivedIds;
        }

        var allMessagesForConvo = new List<SMSMessage>(allMessages);
        // Only "sending" and "failed" local entries are merged; "sent" ones are left out because
        // the server copy is expected to show up and would otherwise appear twice.
        lock (_localLock) allMessagesForConvo.AddRange(_localMessages.Where(m => m.Status == "sending" || m.Status == "failed"));

        // Grouping uses NormalizePhone (last 9 digits), so "+40712345678" and "0712345678" share
        // the key "712345678" and land in one conversation.
        var byPhone = new Dictionary<string, List<SMSMessage>>();
        foreach (var msg in allMessagesForConvo)
        {
            var normalized = NormalizePhone(msg.Phone);
            if (!byPhone.ContainsKey(normalized)) byPhone[normalized] = new List<SMSMessage>();
            byPhone[normalized].Add(msg);
        }

        var conversations = new List<SMSConversation>();
        lock (_seenLock)
        {
            foreach (var (phone, msgs) in byPhone)
            {
                var sorted = msgs.OrderByDescending(m => m.Timestamp).ToList();
                // Only received messages count as unread; sent and local messages never add to the
                // count.
                var unreadCount = sorted.Count(m => m.Direction == SMSDirection.Received && !_seenReceivedIds.Contains(m.Id));
                conversations.Add(new SMSConversation
                {
                    Phone = phone,
                    DisplayPhone = sorted.FirstOrDefault()?.Phone ?? phone,
                    Messages = sorted,
                    LastMessage = sorted.FirstOrDefault(),
                    UnreadCount = unreadCount,
                });
            }
        }

        conversations.Sort((a, b) =>
        {
            var aTime = a.LastMessage?.Timestamp ?? DateTime.MinValue;
            var bTime = b.LastMessage?.Timestamp ?? DateTime.MinValue;
            // Newest conversation first; a conversation without a last message sorts last.
            return bTime.CompareTo(aTime);
        });

        Conversations = conversations;
        UnreadCount = conversations.Sum(c => c.UnreadCount);

        lock (_localLock)
        {
            // Local entries are pruned only after Conversations has been published, so a failed or
            // pending send stays visible until this rebuild has run.
            _localMessages.RemoveAll(local =>
            {
                // A send still in flight is never dropped here, even when a matching server copy
                // already exists.
                if (local.Status == "sending") return false;
                var normLocal = NormalizePhone(local.Phone);
                if (local.Status == "failed")
                {
                    // A failed send is dropped only if the server has a matching copy
                    // (same channel/phone/message at or after the failure).
                    return allMessages.Any(server =>
                        server.Direction == SMSDirection.Sent &&
                        server.Channel == local.Channel &&
                        NormalizePhone(server.Phone) == normLocal &&
                        server.Message == local.Message &&
                        server.Timestamp >= local.Timestamp);
                }
                // A "sent" local entry is dropped once a server copy with the same channel, phone
                // and text lies within 120 seconds either side; a copy 130 seconds away leaves it
                // in place.
                return allMessages.Any(server =>
                    server.Direction == SMSDirection.Sent &&
                    server.Channel == local.Channel &&
                    NormalizePhone(server.Phone) == normLocal &&
                    server.Message == local.Message &&
                    Math.Abs((server.Timestamp - local.Timestamp).TotalSeconds) < 120);
            });
        }
    }

    #endregion

    #region Send Methods

    /// <summary>
    /// Format-aware send. The recipient is walked through
    /// <see cref="BuildPhoneCandidates"/> and the next format is tried ONLY when the
    /// gateway explicitly rejects the phone format (messageId 0 and a phone-validation
    /// message), which means nothing was sent. Transport errors / timeouts / any other
    /// rejection stop the loop and surface the error, so a message is never sent twice.
    /// </summary>
    public async Task<(bool success, int messageId, string? error)> SendSMSAsync(
        string phone, string message, string? deviceId = null, int? sim = null)
    {
        if (string.IsNullOrEmpty(_apiSecret))
            return Refused("Messaging is not configured. Add your API secret in Settings → Messaging.");
        if (string.IsNullOrWhiteSpace(phone))
            return Refused("Invalid phone number.");
        if (string.IsNullOrEmpty(message))
            return Refused("Message cannot be empty.");

        var useDevice = !string.IsNullOrEmpty(deviceId) ? deviceId : _defaultDeviceId;
        if (string.IsNullOrEmpty(useDevice))
            return Refused("No device selected. Configure a default device in Settings → Messaging.");
        var useSim = sim ?? _defaultSim;

        var candidates = BuildPhoneCandidates(phone);
        _log.Info($"[SMSWapi] SMS to orig='{phone}' candidates=[{string.Join(", ", candidates)}] device={useDevice} sim={useSim}");

        IsSending = true;
        try
        {
            var lastError = "Unknown error";
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var parameters = new Dictionary<string, string>
                {
                    ["secret"] = _apiSecret,
                    ["mode"] = "devices",
                    ["phone"] = candidate,
                    ["message"] = message,
                    ["device"] = useDevice,
                    ["sim"] = useSim.ToString(),
                    ["priority"] = "0"
                };

                SendOutcome outcome;
                try
                {
                    outcome = await ApiSendOnceAsync("/send/sms", parameters, candidate, i + 1, candidates.Count);
                }
                catch (Exception ex)
                {
                    // Transport error/timeout: do NOT resend (could double-send).
                    _log.Error($"[SMSWapi] sendSMS transport error for '{candidate}': {ex.GetType().Name}: {ex.Message}");
                    return Refused("Network/timeout error — the message may or may not have been sent. Check the conversation before resending. (" + ex.Message + ")");
                }

                // Only status 200 counts as accepted here, while list responses also accept 0.
                if (outcome.Status == 200)
                {
                    _log.Info($"[SMSWapi] SMS accepted with format '{candidate}', messageId={outcome.MessageId}");
                    _usageStats.RecordSmsSent();
                    RememberLastUsed(MessageChannel.SMS, deviceId: useDevice, sim: useSim);
                    // The refresh runs in the background so the caller gets the result without
                    // waiting for the four message fetches.
                    _ = Task.Run(async () => await FetchAllMessagesAsync());
                    LastError = null;
                    return (true, outcome.MessageId, null);
                }

                lastError = outcome.Message ?? "Unknown error";
                // The next candidate is tried only for a phone-format rejection with no messageId;
                // any other rejection returns at once, so a message the gateway may have queued is
                // never sent a second time.
                var isValidation = outcome.MessageId == 0 && IsPhoneValidationError(lastError);
                _log.Error($"[SMSWapi] SMS rejected (status={outcome.Status}, msgId={outcome.MessageId}, " +
                           $"validation={isValidation}) for '{candidate}': {lastError}");

                if (!isValidation)
                    return Refused("SMSWapi: " + lastError);
                // Phone-format reject → definitively not sent → safe to try next format.
            }

            return Refused($"SMSWapi: {lastError}");
        }
        finally { IsSending = false; }
    }

    public async Task<(bool success, int messageId, string? error)> SendWhatsAppAsync(string phone, string message, string? account = null)
    {
        if (string.IsNullOrEmpty(_apiSecret))
            return Refused("Messaging is not configured. Add your API secret in Settings → Messaging.");
        if (string.IsNullOrWhiteSpace(phone))
            return Refused("Invalid phone number.");
        if (string.IsNullOrEmpty(message))
            return Refused("Message cannot be empty.");

        var useAccount = !string.IsNullOrEmpty(account) ? account : _defaultWhatsAppAccount;
        if (string.IsNullOrEmpty(useAccount))
            return Refused("No WhatsApp account selected. Configure a WhatsApp account in Settings → Messaging.");

        // Same format fallback as SendSMSAsync. The WhatsApp endpoint uses
        // `recipient` (not `phone`).
        var candidates = BuildPhoneCandidates(phone);
        _log.Info($"[SMSWapi] WhatsApp to orig='{phone}' candidates=[{string.Join(", ", candidates)}] account={useAccount}");

        IsSending = true;
        try
        {
            var lastError = "Unknown error";
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var parameters = new Dictionary<string, string>
                {
                    ["secret"] = _apiSecret,
                    ["account"] = useAccount,
                    ["recipient"] = candidate,
                    ["type"] = "text",
                    ["message"] = message,
                    ["priority"] = "0"
                };

                SendOutcome outcome;
                try
                {
                    outcome = await ApiSendOnceAsync("/send/whatsapp", parameters, candidate, i + 1, candidates.Count);
                }
                catch (Exception ex)
                {
                    _log.Error($"[SMSWapi] sendWhatsApp transport error for '{candidate}': {ex.GetType().Name}: {ex.Message}");
                    return Refused("Network/timeout error — the message may or may not have been sent. Check the conversation before resending. (" + ex.Message + ")");
                }

                if (outcome.Status == 200)
                {
                    _log.Info($"[SMSWapi] WhatsApp accepted with format '{candidate}', messageId={outcome.MessageId}");
                    _usageStats.RecordWaSent();
                    RememberLastUsed(MessageChannel.WhatsApp, accountId: useAccount);
                    _ = Task.Run(async () => await FetchAllMessagesAsync());
                    LastError = null;
                    return (true, outcome.MessageId, null);
                }

                lastError = outcome.Message ?? "Unknown error";
                // Same rule as SendSMSAsync: fall through to the next format only on an explicit
                // phone-format rejection with messageId 0.
                var isValidation = outcome.MessageId == 0 && IsPhoneValidationError(lastError);
                _log.Error($"[SMSWapi] WhatsApp rejected (status={outcome.Status}, msgId={outcome.MessageId}, " +
                           $"validation={isValidation}) for '{candidate}': {lastError}");

                if (!isValidation)
                    return Refused("SMSWapi: " + lastError);
            }

            return Refused($"SMSWapi: {lastError}");
        }
        finally { IsSending = false; }
    }

    /// <summary>A refused send: its reason goes to <see cref="LastError"/> before IsSending clears.</summary>
    private (bool success, int messageId, string? error) Refused(string error)
    {
        LastError = error;
        return (false, 0, error);
    }

    public async Task SendMessageTrackedAsync(MessageChannel channel, string phone, string message, string deviceId, int sim, string whatsAppAccount)
    {
        int tempId;
        lock (_localLock)
        {
            // Local ids count down from -1, so they never collide with gateway ids, which the "Id
            // == tempId" lookups depend on.
            tempId = _nextLocalId;
            _nextLocalId--;
        }

        var pendingMsg = new SMSMessage
        {
            Id = tempId, Phone = phone, Message = message,
            Direction = SMSDirection.Sent, Channel = channel, Status = "sending",
            Timestamp = DateTime.UtcNow,
            DeviceId = channel == MessageChannel.SMS ? deviceId : null,
            Sim = channel == MessageChannel.SMS ? sim : null,
            AccountId = channel == MessageChannel.WhatsApp ? whatsAppAccount : null
        };
        lock (_localLock) _localMessages.Add(pendingMsg);
        // Raised before the send so the UI can show the pending message while the request is still
        // running.
        ConversationsChanged?.Invoke();

        var result = channel switch
        {
            MessageChannel.SMS => await SendSMSAsync(phone, message, deviceId, sim),
            MessageChannel.WhatsApp => await SendWhatsAppAsync(phone, message, whatsAppAccount),
            _ => (success: false, messageId: 0, error: "Unknown channel")
        };

        lock (_localLock)
        {
            // The entry may already have been removed by RemoveLocalMessage or by a poll, so a
            // missing index is skipped rather than re-added.
            var idx = _localMessages.FindIndex(m => m.Id == tempId);
            if (idx >= 0)
            {
                // A new object replaces the pending one rather than being changed in place; the
                // timestamp is kept so the 120-second match in BuildConversations still lines up
                // with the server copy.
                _localMessages[idx] = new SMSMessage
                {
                    Id = tempId, Phone = phone, Message = message,
                    Direction = SMSDirection.Sent, Channel = channel,
                    Status = result.success ? "sent" : "failed",
                    StatusReason = result.success ? null : result.error,
                    Timestamp = pendingMsg.Timestamp,
                    DeviceId = pendingMsg.DeviceId, Sim = pendingMsg.Sim, AccountId = pendingMsg.AccountId
                };
            }
        }
        ConversationsChanged?.Invoke();
    }

    public List<SMSMessage> GetLocalMessages()
    {
        lock (_localLock) return new List<SMSMessage>(_localMessages);
    }

    public void RemoveLocalMessage(int tempId)
    {
        bool removed;
        lock (_localLock) removed = _localMessages.RemoveAll(m => m.Id == tempId) > 0;
        if (removed) ConversationsChanged?.Invoke();
    }

    /// <summary>
    /// Lightweight credentials check: hits /get/subscription and reports whether
    /// the API secret is accepted.
    /// </summary>
    public async Task<(bool success, string message)> TestConnectionAsync()
    {
        if (string.IsNullOrEmpty(_apiSecret))
            return (false, "API secret is empty");
        try
        {
            var json = await ApiGetAsync("/get/subscription");
            using var data = JsonDocument.Parse(json);
            var root = data.RootElement;
            var status = ReadStatus(root);
            if (status == 200)
            {
                var planName = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object &&
                               d.TryGetProperty("name", out var n) ? n.GetString() ?? "Active" : "Active";
                return (true, "Connected! Plan: " + planName);
            }
            var msg = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            return (false, string.IsNullOrWhiteSpace(msg) ? $"Connection failed (status {status})" : "Connection failed: " + msg);
        }
        catch (Exception ex)
        {
            return (false, "Connection failed: " + ex.Message);
        }
    }

    public void ClearUnread()
    {
        UnreadCount = 0;
    }

    public void MarkConversationAsRead(string phone)
    {
        // Snapshot under the state lock so a background poll rebuilding the list
        // can't hand over a list mid-update.
        List<SMSConversation> conversations;
        // The list is copied so the update below works on a snapshot and is published as a new
        // list.
        lock (_stateLock) conversations = new List<SMSConversation>(_conversations);
        var conversation = conversations.FirstOrDefault(c => c.Phone == phone);
        if (conversation == null) return;

        var receivedIds = new HashSet<int>(conversation.Messages
            .Where(m => m.Direction == SMSDirection.Received)
            .Select(m => m.Id));
        lock (_seenLock)
        {
            // Seen ids are persisted at once so read state survives a restart.
            _seenReceivedIds.UnionWith(receivedIds);
            SaveSeenReceivedIds();
        }

        var idx = conversations.FindIndex(c => c.Phone == phone);
        // The UnreadCount of the shared conversation object is changed in place, so anyone holding
        // the old list sees it at 0 as well.
        if (idx >= 0) conversations[idx].UnreadCount = 0;
        Conversations = conversations;
        UnreadCount = conversations.Sum(c => c.UnreadCount);
    }

    private void LoadSeenReceivedIds()
    {
        lock (_seenLock)
        {
            try
            {
                if (File.Exists(SeenIdsFilePath))
                {
                    var json = File.ReadAllText(SeenIdsFilePath);
                    var list = JsonSerializer.Deserialize<List<int>>(json);
                    if (list != null) _seenReceivedIds = new HashSet<int>(list);
                    _log.Info($"[SMSWapi] Loaded {_seenReceivedIds.Count} seen received IDs");
                }
            }
            catch (Exception ex)
            {
                _log.Warning(" [SMSWapi] Failed to load seen IDs: " + ex.Message);
                _seenReceivedIds = new HashSet<int>();
            }
        }
    }

    private void SaveSeenReceivedIds()
    {
        try
        {
            var dir = Path.GetDirectoryName(SeenIdsFilePath);
            if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_seenReceivedIds.ToList());
            File.WriteAllText(SeenIdsFilePath, json);
        }
        catch (Exception ex)
        {
            _log.Warning(" [SMSWapi] Failed to save seen IDs: " + ex.Message);
        }
    }

    /// <summary>The explicit channel when given, otherwise the last-used channel
    /// across SMS and WhatsApp.</summary>
    public MessageChannel PreferredChannel(MessageChannel? explicitChannel = null) =>
        explicitChannel ?? _lastUsedChannel;

    /// <summary>Default device for a fresh SMS compose — the last device used,
    /// falling back to the Settings default.</summary>
    public string PreferredDeviceId() =>
        string.IsNullOrEmpty(_lastUsedDeviceId) ? _defaultDeviceId : _lastUsedDeviceId;

    /// <summary>Last-used SIM slot, falling back to the Settings default while no SMS was sent
    /// yet (no last-used device) — same intent as <see cref="PreferredDeviceId"/>.</summary>
    public int PreferredSim() => string.IsNullOrEmpty(_lastUsedDeviceId) ? _defaultSim : _lastUsedSim;

    /// <summary>Default WhatsApp account for a fresh send — last used, falling
    /// back to Settings default.</summary>
    public string PreferredWhatsAppAccount() =>
        string.IsNullOrEmpty(_lastUsedWhatsAppAccount) ? _defaultWhatsAppAccount : _lastUsedWhatsAppAccount;

    public void RememberLastUsed(MessageChannel channel, string? deviceId = null, int? sim = null, string? accountId = null)
    {
        _lastUsedChannel = channel;
        switch (channel)
        {
            case MessageChannel.SMS:
                // Null or empty values keep the previous preference instead of clearing it.
                if (!string.IsNullOrEmpty(deviceId)) _lastUsedDeviceId = deviceId;
                if (sim is int s) _lastUsedSim = s;
                break;
            case MessageChannel.WhatsApp:
                if (!string.IsNullOrEmpty(accountId)) _lastUsedWhatsAppAccount = accountId;
                break;
        }
        PersistRuntimePreferences();
    }

    private void PersistRuntimePreferences()
    {
        try
        {
            var current = _settings.SmsWapiSettings;
            // The channel is stored by its enum name.
            current.LastUsedChannelRawValue = _lastUsedChannel.ToString();
            current.LastUsedDeviceId = _lastUsedDeviceId;
            current.LastUsedSim = _lastUsedSim;
            current.LastUsedWhatsAppAccount = _lastUsedWhatsAppAccount;
            _settings.SmsWapiSettings = current;
            _settings.SaveSMSWapiSettings();
        }
        catch (Exception ex)
        {
            _log.Warning(" [SMSWapi] Failed to persist runtime preferences: " + ex.Message);
        }
    }

    public static string NormalizePhone(string phone)
    {
        // Only the last 9 digits are kept so that national and international spellings match; two
        // numbers that differ only in the leading digits merge into one conversation.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length >= 9)
            return digits[^9..];
        return digits;
    }

    /// <summary>
    /// Server-valid recipient form: "+&lt;digits&gt;".
    ///   "+…"  → "+" + digits
    ///   "00…" → "+" + digits without the "00" exit prefix
    ///   "0…"  → "+40" + digits without the leading "0"
    ///   other → "+" + digits
    /// Blank input, or input without digits, is returned unchanged.
    /// </summary>
    public static string NormalizePhoneForSending(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return phone;
        var trimmed = phone.Trim();
        // The "+" is checked on the trimmed text before the digits are taken, because taking the
        // digits strips it.
        var hasPlus = trimmed.StartsWith("+");
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return phone;

        // The "00" exit prefix is stripped before the national "0" rule, so it
        // isn't turned into a doubled country code.
        if (hasPlus) return "+" + digits;
        if (digits.StartsWith("00"))
            return "+" + digits[2..];
        if (digits.StartsWith("0"))
            return "+40" + digits[1..];   // Romanian national → country code
        return "+" + digits;                // assume already country code
    }

    private async Task<string> ApiGetAsync(string path, Dictionary<string, string>? parameters = null)
    {
        // The secret goes in the query string of every GET, escaped like the other parameters.
        var queryParts = new List<string> { "secret=" + Uri.EscapeDataString(_apiSecret) };
        if (parameters is not null)
            foreach (var (key, value) in parameters)
                queryParts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));

        var url = BaseURL + path + "?" + string.Join("&", queryParts);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        using var response = await _httpClient.SendAsync(request);
        // A non-2xx GET throws, so the callers' catch blocks see it; ApiPostAsync does not check
        // the status code and parses the body instead.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadAsStringAsync();
        var trimmed = result.TrimStart();
        // An HTML body is rejected before JSON parsing so the error says what happened instead of
        // a JSON syntax failure.
        if (trimmed.StartsWith("<!") || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Server returned an error page instead of JSON. Check platform configuration.");
        return result;
    }

    // Sends are posted as multipart/form-data, with a 35s timeout.
    private static readonly HttpClient _sendHttpClient = new() { Timeout = TimeSpan.FromSeconds(35) };

    private async Task<string> ApiPostAsync(string path, Dictionary<string, string> parameters)
    {
        var url = BaseURL + path;
        var boundary = $"Boundary-{Guid.NewGuid()}";

        using var formData = new MultipartFormDataContent(boundary);
        foreach (var (key, value) in parameters)
            formData.Add(new StringContent(value, Encoding.UTF8), key);

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = formData };
        using var response = await _sendHttpClient.SendAsync(request);
        var result = await response.Content.ReadAsStringAsync();

        var trimmed = result.TrimStart();
        // An HTML body throws, and SendSMSAsync treats any throw as a transport error that is not
        // retried.
        if (trimmed.StartsWith("<!") || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Server returned an error page (HTTP {(int)response.StatusCode}) instead of JSON.");

        return result;
    }

    /// <summary>
    /// One raw POST attempt for single-phone sends (SMS + WhatsApp). Returns the
    /// numeric gateway status (200 == success), the provider messageId (0 when
    /// absent), the `message` string, and the raw body.
    /// </summary>
    private async Task<SendOutcome> ApiSendOnceAsync(
        string path, Dictionary<string, string> parameters, string loggedPhone, int attempt, int total)
    {
        var response = await ApiPostAsync(path, parameters);
        _log.Info($"[SMSWapi] {path} attempt {attempt}/{total} phone='{loggedPhone}' raw={Trunc(response)}");

        using var data = JsonDocument.Parse(response);
        var root = data.RootElement;
        // Missing or non-numeric status reads as 0, and 0 is not accepted as a send success.
        var status = root.TryGetProperty("status", out var s) ? FlexibleInt(s) : 0;
        var messageId = 0;
        if (root.TryGetProperty("data", out var v) && v.ValueKind == JsonValueKind.Object &&
            v.TryGetProperty("messageId", out var m))
            messageId = FlexibleInt(m);

        var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        return new SendOutcome(status, messageId, message, response);
    }

    private static string Trunc(string? s, int max = 600) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..max] + "…(truncated)";

    /// <summary>
    /// The recipient-format variants a single phone number is sent as, in
    /// fallback order: normalized "+digits" (<see cref="NormalizePhoneForSending"/>),
    /// the normalized form without "+", the raw digits, then "00"-prefixed.
    /// Blank and duplicate variants are skipped.
    /// </summary>
    private static List<string> BuildPhoneCandidates(string rawInput)
    {
        // A capacity of 3 is only an initial size; up to four candidates can be added.
        var list = new List<string>(3);
        void Add(string c)
        {
            // Duplicates are skipped so the same format is never posted twice within one send.
            if (!string.IsNullOrWhiteSpace(c) && !list.Contains(c)) list.Add(c);
        }

        var normalized = NormalizePhoneForSending(rawInput);
        Add(normalized);

        // The null guard is here only; NormalizePhoneForSending has already been called with
        // rawInput.
        var digits = new string((rawInput ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length > 0)
        {
            // Example: input "0712345678" gives "+40712345678", "40712345678", "0712345678", then
            // "0040712345678".
            Add(normalized.StartsWith("+") ? normalized[1..] : normalized);
            Add(digits);
            // 00-prefixed, only when there's a "+" to swap.
            if (normalized.StartsWith("+")) Add("00" + normalized[1..]);
        }

        return list;
    }

    /// <summary>True for the gateway's recipient-format rejection messages
    /// ("Invalid phone number" / "Invalid recipient" and similar).</summary>
    private static bool IsPhoneValidationError(string? message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        var lower = message.ToLowerInvariant();
        return lower.Contains("invalid phone") || lower.Contains("phone number") ||
               lower.Contains("invalid number") || lower.Contains("invalid recipient");
    }

    private static int FlexibleInt(JsonElement el)
    {
        // TryGetInt32 returns 0 for numbers outside the int range, such as large ids or fractional
        // values, instead of throwing the way GetInt32 does.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i)) return i;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var j)) return j;
        return 0;
    }

    /// <summary>One send attempt's outcome, including the raw response body.</summary>
    private readonly record struct SendOutcome(int Status, int MessageId, string? Message, string RawBody);

    #endregion

    #region IDisposable

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        StopPolling();
    }
    #endregion
}
