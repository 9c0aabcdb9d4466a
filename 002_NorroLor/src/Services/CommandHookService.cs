/*
 * Builds and opens a URL when a call event fires, filling a per-event template with details of the
 * call. Hook settings are read from a JSON file under the user's application data folder when the
 * service is constructed, and are written back only when SaveSettings is called. ExecuteHook maps
 * the call onto an ActiveCallContext and passes it to SubstituteVariables. It then hands the
 * finished URL to the operating system shell. CommandHookSettings stores one template per event,
 * keyed by the lowercased event name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using NorroLor.Models;

namespace NorroLor.Services
{
    /// <summary>
    /// Opens configured URLs on call events
    /// </summary>
    public class CommandHookService : INotifyPropertyChanged
    {
        /// <summary>
        /// Both LoadSettings and SaveSettings use this path, which sits in a NorroLor folder under
        /// the roaming application data directory.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NorroLor", "command_hooks.json");

        private readonly LogService _log;
        private readonly FeatureGateService? _featureGate;
        private readonly SettingsService? _settings;
        /// <summary>
        /// The defaults have Enabled set to false and no hooks, so ExecuteHook does nothing until a
        /// loaded or assigned settings object turns hooks on.
        /// </summary>
        private CommandHookSettings _hookSettings = new();

        public CommandHookSettings HookSettings
        {
            get => _hookSettings;
            set
            {
                // Replacing the whole object raises PropertyChanged but does not persist anything;
                // call SaveSettings to write it.
                _hookSettings = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HookSettings)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public CommandHookService(LogService log, FeatureGateService? featureGate = null, SettingsService? settings = null)
        {
            _log = log;
            _featureGate = featureGate;
            _settings = settings;
            LoadSettings();
        }

        /// <summary>
        /// Substitute variables in URL template
        /// </summary>
        public string SubstituteVariables(string template, ActiveCallContext ctx)
        {
            // Each Replace is case-sensitive and replaces every occurrence. Escaped values are
            // URL-safe, so a number "+1 555" becomes "%2B1%20555". Direction, duration and
            // timestamp are inserted as they are.
            var result = template;
            result = result.Replace("%NUMBER%", Uri.EscapeDataString(ctx.Number));
            result = result.Replace("%CALLER%", Uri.EscapeDataString(ctx.DisplayName));
            result = result.Replace("%SIPURI%", Uri.EscapeDataString(ctx.SipUri));
            result = result.Replace("%DIRECTION%", ctx.Direction);  // "in" or "out"
            result = result.Replace("%DURATION%", ctx.Duration.ToString());
            // This is the time of substitution in Unix seconds, not the time the call started.
            result = result.Replace("%TIMESTAMP%", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            result = result.Replace("%CALLID%", Uri.EscapeDataString(ctx.CallId));
            result = result.Replace("%ACCOUNT%", Uri.EscapeDataString(ctx.Account));
            result = result.Replace("%PAI%", Uri.EscapeDataString(ctx.PaiUri));
            result = result.Replace("%DIVERSION%", Uri.EscapeDataString(ctx.DiversionUri));
            return result;
        }

        /// <summary>
        /// Execute hook for a call event
        /// </summary>
        public void ExecuteHook(CallHookEvent evt, ActiveCall call, int duration = 0)
        {
            // The checks run in order: disabled hooks return silently, a refused feature gate logs
            // a warning, and an event with no or blank template returns silently.
            if (!_hookSettings.Enabled) return;
            if (_featureGate != null && !_featureGate.CanUseCommandHooks)
            {
                _log.Warning("[CommandHook] Feature not available in current tier");
                return;
            }

            var urlTemplate = _hookSettings.GetUrl(evt);
            if (string.IsNullOrWhiteSpace(urlTemplate)) return;

            // SipUri falls back to "sip:" plus the remote address, which gives just "sip:" when
            // the address is null. Account is always the first configured account's username and
            // does not depend on the call.
            var ctx = new ActiveCallContext
            {
                Number = call.RemoteAddress ?? "",
                DisplayName = call.DisplayName ?? "",
                SipUri = call.PaiUri ?? $"sip:{call.RemoteAddress}",
                Direction = call.Direction == CallDirection.Incoming ? "in" : "out",
                Duration = duration,
                CallId = call.Id ?? "",
                Account = _settings?.Accounts.FirstOrDefault()?.Username ?? "",
                PaiUri = call.PaiUri ?? "",
                DiversionUri = call.DiversionUri ?? "",
            };

            var url = SubstituteVariables(urlTemplate, ctx);
            _log.Info($"[CommandHook] {evt}: {url}");

            try
            {
                // With shell execution the OS opens the URL with its default handler. Any failure
                // is logged and swallowed, so a bad hook never reaches the caller.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _log.Error($"[CommandHook] Failed to open URL: {ex.Message}");
            }
        }

        public void SaveSettings()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsFile);
                // The folder is created first so that the write succeeds on first save. Errors are
                // logged, not thrown.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_hookSettings,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { _log.Error("[CommandHook] Save failed: " + ex.Message); }
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile);
                    // A JSON "null" falls back to defaults. Unreadable or malformed files are
                    // ignored by the empty catch, which leaves the default settings in place.
                    _hookSettings = JsonSerializer.Deserialize<CommandHookSettings>(json) ?? new();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Call context for command hook variable substitution
    /// </summary>
    public class ActiveCallContext
    {
        // Basic call info
        public string Number { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SipUri { get; set; } = "";
        public string Direction { get; set; } = "";  // "in" or "out"
        public int Duration { get; set; }  // seconds

        // Call metadata
        public string CallId { get; set; } = "";
        public string Account { get; set; } = "";  // local account username

        // P-Asserted-Identity and Diversion
        public string PaiUri { get; set; } = "";
        public string DiversionUri { get; set; } = "";
    }

    /// <summary>
    /// Command hook settings
    /// </summary>
    public class CommandHookSettings
    {
        public bool Enabled { get; set; } = false;
        public Dictionary<string, string> Hooks { get; set; } = new Dictionary<string, string>();

        public string GetUrl(CallHookEvent evt)
        {
            // The key is the enum name in lowercase, so a member named Ringing looks up "ringing".
            // The dictionary compares keys case-sensitively, so keys in the JSON file must be
            // lowercase.
            var key = evt.ToString().ToLower();
            return Hooks.TryGetValue(key, out var url) ? url : "";
        }

        public void SetUrl(CallHookEvent evt, string url)
        {
            var key = evt.ToString().ToLower();
            // This overwrites any existing template for the event. It neither saves the settings
            // nor raises PropertyChanged.
            Hooks[key] = url;
        }
    }
}
