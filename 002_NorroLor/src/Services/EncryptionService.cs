using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace NorroLor.Services;

/// <summary>
/// DPAPI-based local encryption for sensitive data.
/// All credentials, tokens, and API keys are encrypted at rest.
/// Windows DPAPI ensures encryption is tied to the current user.
/// </summary>
public class EncryptionService
{
    private readonly LogService _log;
    private readonly string _secureStorageDir;

    public EncryptionService(LogService log)
    {
        _log = log;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _secureStorageDir = Path.Combine(appData, "NorroLor", "secure");
        // A failure here is only logged. Later saves then fail inside EncryptAndSave and return
        // false instead of throwing.
        try { Directory.CreateDirectory(_secureStorageDir); }
        catch (Exception ex) { _log.Error("Failed to create secure storage directory: " + ex.Message); }
    }

    /// <summary>
    /// The key becomes part of a file name as given, so it must be a valid file name fragment, and
    /// different keys must not collide after combining.
    /// </summary>
    private string SecureFilePath(string key) => Path.Combine(_secureStorageDir, key + ".enc");

    /// <summary>
    /// Encrypt byte[] data using DPAPI and save to file.
    /// </summary>
    public bool EncryptAndSave(byte[] data, string key)
    {
        try
        {
            // CurrentUser scope ties the blob to this Windows user. Any change to
            // AdditionalEntropy makes every existing blob fail to decrypt and be moved to .corrupt
            // on its next read.
            var encrypted = ProtectedData.Protect(data, AdditionalEntropy, DataProtectionScope.CurrentUser);
            var path = SecureFilePath(key);
            // Atomic write prevents half-written ciphertext if app crashes mid-save.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            // File.Move with overwrite replaces the old ciphertext in one step, so a reader sees
            // either the previous blob or the new one, never a partial write. A leftover .tmp from
            // a crash is simply overwritten on the next save.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Encryption/save failed for " + key + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Load file and decrypt using DPAPI. Returns null if file doesn't exist.
    /// On CryptographicException (wrong user / corrupt blob), the file is preserved as
    /// "&lt;key&gt;.enc.corrupt" so the user can still recover credentials.
    /// </summary>
    public byte[]? DecryptData(string key)
    {
        var path = SecureFilePath(key);
        if (!File.Exists(path)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(path);
            return ProtectedData.Unprotect(encrypted, AdditionalEntropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Only a blob that fails to decrypt is set aside. Any other failure, such as an IO
            // error, leaves the file in place so a later read can retry.
            _log.Error($" [Decrypt] Cannot decrypt {key} — preserving as .corrupt (was: deleting). Investigate.");
            try
            {
                var corruptPath = path + ".corrupt";
                // File.Move without overwrite throws if the target exists, so an older .corrupt
                // copy is removed first. Only the most recent unreadable blob is kept.
                if (File.Exists(corruptPath)) File.Delete(corruptPath);
                File.Move(path, corruptPath);
            }
            catch (Exception rex)
            {
                _log.Error($" [Decrypt] Could not preserve corrupt file for {key}: {rex.Message}");
            }
            // The caller gets null here, the same as for a missing file, so it cannot tell "never
            // saved" from "unreadable". HasData will then report false, because the .enc file has
            // been moved.
            return null;
        }
        catch (Exception ex)
        {
            _log.Error("Decryption failed for " + key + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Delete encrypted file.
    /// </summary>
    public void DeleteData(string key)
    {
        var path = SecureFilePath(key);
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _log.Error("Failed to delete secure data for " + key + ": " + ex.Message); }
    }

    /// <summary>
    /// Serialize object to JSON bytes, encrypt, and save.
    /// </summary>
    public bool SaveSecure<T>(T obj, string key) where T : class
    {
        try
        {
            // Camel-case naming must match the options in LoadSecure. Otherwise saved properties
            // will not bind back on load.
            var json = JsonSerializer.Serialize(obj, new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });
            var bytes = Encoding.UTF8.GetBytes(json);
            return EncryptAndSave(bytes, key);
        }
        catch (Exception ex)
        {
            _log.Error("Encoding failed for " + key + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Load, decrypt, deserialize. Returns null if file doesn't exist or decryption fails.
    /// </summary>
    public T? LoadSecure<T>(string key) where T : class
    {
        // Both a missing file and a failed decrypt return null before deserializing. JSON that
        // parses to a literal null also yields null.
        var bytes = DecryptData(key);
        if (bytes == null) return null;
        try
        {
            var json = Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });
        }
        catch (Exception ex)
        {
            _log.Error("Decoding failed for " + key + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Check if encrypted data exists for a key.
    /// </summary>
    public bool HasData(string key) => File.Exists(SecureFilePath(key));

    // Additional entropy to strengthen DPAPI encryption
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes(
        "NorroLor.DPAPI.v2.Entropy");
}
