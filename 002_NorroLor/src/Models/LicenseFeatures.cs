/*
 * Describes which features and numeric limits a license allows, with three fixed presets and a
 * parser for server dictionaries whose values may be CLR primitives or JsonElement. The computed
 * helpers treat a feature as enabled when either its boolean flag or its limit says so.
 * FromDictionary reads the raw flags first because they supply the defaults for the limits, and a
 * missing pbx_mode becomes "full" when ami is true and "disabled" otherwise. The private Get
 * helpers return the caller's default for absent or unexpectedly typed values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroLor.Models;

/// <summary>
/// Tier-based feature flags and limits for license gating.
/// Uses limit-based approach: 0=disabled, 1=limited to 1, -1=unlimited.
/// </summary>
public class LicenseFeatures
{
    // === SIP accounts and transport ===
    public int MaxSipAccounts { get; set; } = 1;
    /// <summary>
    /// The property defaults match the Free preset field for field, so a new LicenseFeatures()
    /// carries Free values. FromDictionary replaces the transport list as a whole instead of
    /// merging into it.
    /// </summary>
    public List<string> Transports { get; set; } = new() { "UDP" };
    public bool CustomPort { get; set; } = false;
    public bool Srtp { get; set; } = false;

    // === Feature flags ===
    public bool CallHistory { get; set; } = true;
    public bool Contacts { get; set; } = false;
    public bool Ringtones { get; set; } = false;
    public bool Webhooks { get; set; } = false;
    public bool LabelMapping { get; set; } = false;
    public bool Blf { get; set; } = true;
    public bool DialRules { get; set; } = false;
    public bool Ami { get; set; } = false;
    public bool Crm { get; set; } = false;

    // === Numeric limits (0=off, 1+=limited, -1=unlimited) ===
    public int MaxBlf { get; set; } = 1;
    public int MaxDialRules { get; set; } = 0;
    public int MaxIntegrations { get; set; } = 0;
    public int CallHistoryLimit { get; set; } = 5;
    public int ContactsLimit { get; set; } = 0;

    // === PBX modes ===
    public string PbxMode { get; set; } = "disabled";
    public bool FeatureCodes { get; set; } = true;

    // === Messaging ===
    public bool Messaging { get; set; } = false;
    public int MessagingPollingInterval { get; set; } = 0;
    public bool Recording { get; set; } = false;
    public bool CommandHooks { get; set; } = false;
    public bool CliApi { get; set; } = false;
    public bool PortKnocking { get; set; } = false;

    // === Package ===
    public string? PackageSlug { get; set; } = "free";

    // === Computed helpers ===
    [JsonIgnore] public bool BlfEnabled => MaxBlf != 0 || Blf;
    [JsonIgnore] public int BlfLimit => MaxBlf;
    [JsonIgnore] public bool DialRulesEnabled => MaxDialRules != 0 || DialRules;
    [JsonIgnore] public int DialRulesLimit => MaxDialRules;
    [JsonIgnore] public bool IntegrationsEnabled => MaxIntegrations != 0 || Crm;
    [JsonIgnore] public int IntegrationsLimit => MaxIntegrations;
    [JsonIgnore] public bool CallHistoryEnabled => CallHistoryLimit != 0 || CallHistory;
    [JsonIgnore] public int CallHistoryEffectiveLimit => CallHistoryLimit;
    [JsonIgnore] public bool ContactsEnabled => ContactsLimit != 0 || Contacts;
    [JsonIgnore] public int ContactsEffectiveLimit => ContactsLimit;

    /// <summary>
    /// A true Ami overrides a "disabled" mode, which makes PbxDisabled false and PbxAllowsAMI true.
    /// Agent access depends only on the mode being "full" and ignores Ami.
    /// </summary>
    [JsonIgnore] public bool PbxDisabled => PbxMode == "disabled" && !Ami;
    [JsonIgnore] public bool PbxAllowsAMI => PbxMode is "ami_only" or "full" || Ami;
    [JsonIgnore] public bool PbxAllowsAgent => PbxMode == "full";
    [JsonIgnore] public bool MessagingEnabled => Messaging;
    /// <summary>
    /// Only -1 maps to 30 seconds' worth of the fallback value 30; every other value passes through
    /// unchanged, so Free's 0 stays 0 and Enterprise's 10 stays 10.
    /// </summary>
    [JsonIgnore] public int EffectivePollingInterval => MessagingPollingInterval != -1 ? MessagingPollingInterval : 30;

    // === Built-in tier presets ===

    public static readonly LicenseFeatures Free = new()
    {
        MaxSipAccounts = 1,
        Transports = new() { "UDP" },
        CustomPort = false,
        Srtp = false,
        CallHistory = true,
        Contacts = false,
        Ringtones = false,
        Webhooks = false,
        LabelMapping = false,
        Blf = true,
        DialRules = false,
        Ami = false,
        Crm = false,
        MaxBlf = 1,
        MaxDialRules = 0,
        MaxIntegrations = 0,
        CallHistoryLimit = 5,
        ContactsLimit = 0,
        PbxMode = "disabled",
        FeatureCodes = true,
        Messaging = false,
        MessagingPollingInterval = 0,
        Recording = false,
        CommandHooks = false,
        CliApi = false,
        PortKnocking = false,
        PackageSlug = "free"
    };

    /// <summary>
    /// Compared with Free, Pro allows 5 SIP accounts over all three transports, 5 BLF entries and
    /// one dial rule, with unlimited (-1) call history and contacts. It keeps PBX disabled and
    /// allows no integrations.
    /// </summary>
    public static readonly LicenseFeatures Pro = new()
    {
        MaxSipAccounts = 5,
        Transports = new() { "UDP", "TCP", "TLS" },
        CustomPort = true,
        Srtp = true,
        CallHistory = true,
        Contacts = true,
        Ringtones = true,
        Webhooks = false,
        LabelMapping = false,
        Blf = true,
        DialRules = true,
        Ami = false,
        Crm = false,
        MaxBlf = 5,
        MaxDialRules = 1,
        MaxIntegrations = 0,
        CallHistoryLimit = -1,
        ContactsLimit = -1,
        PbxMode = "disabled",
        FeatureCodes = true,
        Messaging = true,
        MessagingPollingInterval = 30,
        Recording = false,
        CommandHooks = true,
        CliApi = true,
        PortKnocking = true,
        PackageSlug = "pro"
    };

    /// <summary>
    /// Enterprise sets every numeric limit to -1 except 50 SIP accounts. It uses "full" PBX mode
    /// and a polling interval of 10.
    /// </summary>
    public static readonly LicenseFeatures Enterprise = new()
    {
        MaxSipAccounts = 50,
        Transports = new() { "UDP", "TCP", "TLS" },
        CustomPort = true,
        Srtp = true,
        CallHistory = true,
        Contacts = true,
        Ringtones = true,
        Webhooks = true,
        LabelMapping = true,
        Blf = true,
        DialRules = true,
        Ami = true,
        Crm = true,
        MaxBlf = -1,
        MaxDialRules = -1,
        MaxIntegrations = -1,
        CallHistoryLimit = -1,
        ContactsLimit = -1,
        PbxMode = "full",
        FeatureCodes = true,
        Messaging = true,
        MessagingPollingInterval = 10,
        Recording = true,
        CommandHooks = true,
        CliApi = true,
        PortKnocking = true,
        PackageSlug = "enterprise"
    };

    /// <summary>
    /// Parse features from server JSON (Dictionary&lt;string, object&gt;).
    /// </summary>
    public static LicenseFeatures FromDictionary(Dictionary<string, object> dict)
    {
        // Read raw boolean/limit values from API
        bool apiBlf = GetBool(dict, "blf", false);
        // These flags default to false when absent, and each is read before its limit because it
        // decides that limit's fallback.
        bool apiDialRules = GetBool(dict, "dial_rules", false);
        bool apiAmi = GetBool(dict, "ami", false);
        bool apiCrm = GetBool(dict, "crm", false);
        bool apiCallHistory = GetBool(dict, "call_history", false);
        bool apiContacts = GetBool(dict, "contacts", false);

        // Determine effective limits - API boolean true → unlimited (-1), false → 0
        int maxBlf = GetInt(dict, "max_blf", apiBlf ? -1 : 0);
        // An explicit max_* key always wins; only when it is absent does the flag choose between
        // -1 and 0. For example, {"blf": true} gives MaxBlf -1, while {"blf": true, "max_blf": 3}
        // gives 3.
        int maxDialRules = GetInt(dict, "max_dial_rules", apiDialRules ? -1 : 0);
        int maxIntegrations = GetInt(dict, "max_integrations", apiCrm ? -1 : 0);
        
        // PBX mode: use API value if available, otherwise infer from ami flag
        string pbxMode = GetString(dict, "pbx_mode", apiAmi ? "full" : "disabled") ?? "disabled";
        // Unlike the other flags, feature codes default to true when the key is missing.
        bool featureCodes = GetBool(dict, "feature_codes", true);
        
        // When both keys are absent, call history gets a limit of 0 and a false flag, so
        // CallHistoryEnabled is false. This differs from the class default, which allows 5.
        int callHistoryLimit = GetInt(dict, "call_history_limit", apiCallHistory ? -1 : 0);
        int contactsLimit = GetInt(dict, "contacts_limit", apiContacts ? -1 : 0);
        
        // Pro features
        bool messaging = GetBool(dict, "messaging", false);
        // When messaging is on and no interval is sent, the interval becomes 30; when messaging is
        // off, it becomes 0.
        int messagingPollingInterval = GetInt(dict, "messaging_polling_interval", messaging ? 30 : 0);

        // The result is not built from a preset, so each missing key takes the Get helper's
        // default. PackageSlug is null when "package" is absent, unlike the property default
        // "free".
        return new LicenseFeatures
        {
            MaxSipAccounts = GetInt(dict, "max_sip_accounts", 1),
            Transports = GetStringList(dict, "transports", new() { "UDP" }),
            CustomPort = GetBool(dict, "custom_port", false),
            Srtp = GetBool(dict, "srtp", false),
            CallHistory = apiCallHistory,
            Contacts = apiContacts,
            Ringtones = GetBool(dict, "ringtones", false),
            Webhooks = GetBool(dict, "webhooks", false),
            LabelMapping = GetBool(dict, "label_mapping", false),
            Blf = apiBlf,
            DialRules = apiDialRules,
            Ami = apiAmi,
            Crm = apiCrm,
            MaxBlf = maxBlf,
            MaxDialRules = maxDialRules,
            MaxIntegrations = maxIntegrations,
            CallHistoryLimit = callHistoryLimit,
            ContactsLimit = contactsLimit,
            PbxMode = pbxMode,
            FeatureCodes = featureCodes,
            Messaging = messaging,
            MessagingPollingInterval = messagingPollingInterval,
            Recording = GetBool(dict, "recording", false),
            CommandHooks = GetBool(dict, "command_hooks", false),
            CliApi = GetBool(dict, "cli_api", false),
            PortKnocking = GetBool(dict, "port_knocking", false),
            PackageSlug = GetString(dict, "package", null)
        };
    }

    // --- Helper methods ---

    /// <summary>
    /// Robust bool parse - accepts bool, JsonElement(true/false), absent→default.
    /// </summary>
    private static bool GetBool(Dictionary<string, object> dict, string key, bool defaultValue = false)
    {
        // Accepts a CLR bool or a JsonElement of kind True or False. Anything else, such as the
        // string "true" or the number 1, yields the default.
        if (dict.TryGetValue(key, out var val))
        {
            if (val is bool b) return b;
            if (val is JsonElement je && je.ValueKind == JsonValueKind.True) return true;
            if (val is JsonElement je2 && je2.ValueKind == JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    /// <summary>
    /// A long or double is cast directly, so a double of 2.9 becomes 2. A JsonElement counts only
    /// when TryGetInt32 succeeds, so 2.5 inside a JsonElement falls to the default.
    /// </summary>
    private static int GetInt(Dictionary<string, object> dict, string key, int defaultValue = 0)
    {
        if (dict.TryGetValue(key, out var val))
        {
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is double d) return (int)d;
            if (val is JsonElement je && je.TryGetInt32(out var iv)) return iv;
        }
        return defaultValue;
    }

    /// <summary>
    /// A value that is not a string, such as a number, returns the default instead of its ToString
    /// text.
    /// </summary>
    private static string? GetString(Dictionary<string, object> dict, string key, string? defaultValue = null)
    {
        if (dict.TryGetValue(key, out var val))
        {
            if (val is string s) return s;
            if (val is JsonElement je && je.ValueKind == JsonValueKind.String) return je.GetString();
        }
        return defaultValue;
    }

    private static List<string> GetStringList(Dictionary<string, object> dict, string key, List<string> defaultValue)
    {
        // A null value gives the default. In the List<object> branch, null and empty entries are
        // dropped; in the JsonElement branch, null elements become empty strings and are kept, and
        // a non-string element makes GetString throw.
        if (!dict.TryGetValue(key, out var val) || val == null)
            return defaultValue;
        if (val is List<string> list) return list;
        if (val is List<object> objList)
            return objList.Select(o => o?.ToString() ?? "").Where(s => s.Length > 0).ToList();
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
            return je.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
        return defaultValue;
    }

    // --- Formatting helpers for UI ---

    /// <summary>
    /// Public helper for formatted limit text.
    /// </summary>
    public static string LimitText(int limit) => limit switch
    {
        -1 => "Unlimited",
        0 => "Disabled",
        _ => $"Max {limit}"
    };
}
