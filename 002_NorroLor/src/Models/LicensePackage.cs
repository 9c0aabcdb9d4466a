/*
 * Turns loosely typed dictionaries from the licensing API into package, feature group and feature
 * row objects used to build a features table. Each FromDictionary returns null for null input or a
 * missing required string, and the group parser skips rows that come back null. LicensePackage
 * keeps both a typed LicensePackageFeatures built by that class's own readers and the original
 * feature dictionary as RawFeatures. Nested data is read only as Dictionary<string, object> or
 * List<object>; other shapes fall back to defaults.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorroLor.Models;

/// <summary>
/// Package information from the licensing API.
/// Represents a license tier/plan with its features.
/// </summary>
public class LicensePackage
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public double? Price { get; set; }

    public double? PriceYearly { get; set; }

    /// <summary>
    /// EUR is also what the parser uses when "currency" is absent.
    /// </summary>
    public string Currency { get; set; } = "EUR";

    public bool IsPopular { get; set; }

    public int SortOrder { get; set; }

    public LicensePackageFeatures Features { get; set; } = new();

    /// <summary>
    /// Parse package from server JSON (Dictionary&lt;string, object&gt;).
    /// </summary>
    public static LicensePackage? FromDictionary(Dictionary<string, object> dict)
    {
        if (dict == null)
            return null;
        
        // "slug" is preferred over "id": {"slug":"pro","id":7} gives "pro", while {"id":7} gives
        // "7" through ToString.
        var id = dict.GetValueOrDefault("slug")?.ToString() ?? dict.GetValueOrDefault("id")?.ToString();
        var name = dict.GetValueOrDefault("name")?.ToString();
        
        if (id == null || name == null)
            return null;
        
        // "features" is tried first, then "feature". If neither is a Dictionary<string, object>,
        // an empty dictionary is used, which leaves Features at its defaults and RawFeatures
        // empty.
        var featuresDict = dict.GetValueOrDefault("features") as Dictionary<string, object> ?? dict.GetValueOrDefault("feature") as Dictionary<string, object> ?? new Dictionary<string, object>();
        
        // A price that is not int, long or double, such as the string "9.99", counts as missing
        // and falls to price_monthly. IsPopular is true only for a boxed bool true, and SortOrder
        // only for a boxed int, so a long sort order becomes 0.
        return new LicensePackage
        {
            Id = id,
            Name = name,
            Description = dict.GetValueOrDefault("description")?.ToString() ?? "",
            Price = Number(dict.GetValueOrDefault("price")) ?? Number(dict.GetValueOrDefault("price_monthly")),
            PriceYearly = Number(dict.GetValueOrDefault("price_yearly")),
            Currency = dict.GetValueOrDefault("currency")?.ToString() ?? "EUR",
            Features = LicensePackageFeatures.FromDictionary(featuresDict),
            RawFeatures = featuresDict,
            IsPopular = dict.GetValueOrDefault("is_popular") is bool ip && ip,
            SortOrder = dict.GetValueOrDefault("sort_order") is int so ? so : 0,
        };
    }

    /// <summary>
    /// A price as parsed JSON holds it: a whole number arrives as int or long, a fraction as double.
    /// </summary>
    private static double? Number(object? value) => value switch { double d => d, int i => i, long l => l, _ => null };

    /// <summary>
    /// Dynamic features dictionary from the API, used for rendering features table dynamically.
    /// </summary>
    public Dictionary<string, object> RawFeatures { get; set; } = new();
}

/// <summary>
/// Feature gate section from the API — used to dynamically build features table.
/// </summary>
public class LicenseFeatureGroup
{
    public string TitleRo { get; set; } = "";
    public string TitleEn { get; set; } = "";
    public List<LicenseFeatureRow> Rows { get; set; } = new();
    public int SortOrder { get; set; }

    /// <summary>
    /// Both titles are required. Rows are read only from a List&lt;object&gt;, and elements that
    /// are not dictionaries or that fail row parsing are skipped. sort_order is accepted as int or
    /// long; anything else gives 0.
    /// </summary>
    public static LicenseFeatureGroup? FromDictionary(Dictionary<string, object> dict)
    {
        if (dict == null)
            return null;
        
        var titleRo = dict.GetValueOrDefault("title_ro")?.ToString();
        var titleEn = dict.GetValueOrDefault("title_en")?.ToString();
        
        if (titleRo == null || titleEn == null)
            return null;
        
        var rows = new List<LicenseFeatureRow>();
        if (dict.GetValueOrDefault("rows") is List<object> rowsList)
        {
            foreach (var r in rowsList)
            {
                if (r is Dictionary<string, object> rowDict)
                {
                    var row = LicenseFeatureRow.FromDictionary(rowDict);
                    if (row != null)
                        rows.Add(row);
                }
            }
        }
        
        return new LicenseFeatureGroup
        {
            TitleRo = titleRo,
            TitleEn = titleEn,
            Rows = rows,
            SortOrder = dict.GetValueOrDefault("sort_order") is int so ? so : (dict.GetValueOrDefault("sort_order") is long sl ? (int)sl : 0),
        };
    }
}

/// <summary>
/// Individual feature row from a group — rendered dynamically in the features table.
/// </summary>
public class LicenseFeatureRow
{
    public string Key { get; set; } = "";
    public string LabelRo { get; set; } = "";
    public string LabelEn { get; set; } = "";
    public string? SuffixRo { get; set; }
    public string? SuffixEn { get; set; }
    /// <summary>
    /// Row type from the API schema; defaults to "text".
    /// </summary>
    public string Type { get; set; } = "text";

    public static LicenseFeatureRow? FromDictionary(Dictionary<string, object> dict)
    {
        if (dict == null)
            return null;
        
        // "type" is required here, so a row without it is dropped by the group parser instead of
        // taking the property default.
        var key = dict.GetValueOrDefault("key")?.ToString();
        var labelRo = dict.GetValueOrDefault("label_ro")?.ToString();
        var labelEn = dict.GetValueOrDefault("label_en")?.ToString();
        var type = dict.GetValueOrDefault("type")?.ToString();

        if (key == null || labelRo == null || labelEn == null || type == null)
            return null;

        return new LicenseFeatureRow
        {
            Key = key,
            LabelRo = labelRo,
            LabelEn = labelEn,
            SuffixRo = dict.GetValueOrDefault("suffix_ro")?.ToString(),
            SuffixEn = dict.GetValueOrDefault("suffix_en")?.ToString(),
            Type = type,
        };
    }
}

/// <summary>
/// Package-specific feature values from the API.
/// Contains both numeric limits and boolean flags.
/// </summary>
public class LicensePackageFeatures
{
    /// <summary>
    /// Several defaults differ from LicenseFeatures: CallHistory is false here, and MaxBlf and
    /// CallHistoryLimit start at 0.
    /// </summary>
    public int MaxSipAccounts { get; set; } = 1;
    public List<string> Transports { get; set; } = new() { "UDP" };
    public bool CustomPort { get; set; } = false;
    public bool Srtp { get; set; } = false;

    // Boolean flags
    public bool CallHistory { get; set; } = false;
    public bool Contacts { get; set; } = false;
    public bool Ringtones { get; set; } = false;
    public bool Webhooks { get; set; } = false;
    public bool LabelMapping { get; set; } = false;

    // Numeric limits
    public int MaxBlf { get; set; }
    public int MaxDialRules { get; set; }
    public int MaxIntegrations { get; set; }
    public int CallHistoryLimit { get; set; }
    public int ContactsLimit { get; set; }

    // PBX mode
    public string PbxMode { get; set; } = "disabled";
    public bool FeatureCodes { get; set; } = true;

    // Messaging
    public bool Messaging { get; set; } = false;
    public int MessagingPollingInterval { get; set; } = 0;

    public static LicensePackageFeatures FromDictionary(Dictionary<string, object> dict)
    {
        // Limits here do not derive from flags, so an absent max_blf is 0 even when "blf" is true,
        // and JsonElement values are not read. Transports accept List<string>, or List<object>
        // filtered to strings; otherwise they default to UDP alone.
        return new LicensePackageFeatures
        {
            MaxSipAccounts = ur(dict, "max_sip_accounts", 1),
            MaxBlf = ur(dict, "max_blf"),
            MaxDialRules = ur(dict, "max_dial_rules"),
            MaxIntegrations = ur(dict, "max_integrations"),
            CallHistoryLimit = ur(dict, "call_history_limit"),
            ContactsLimit = ur(dict, "contacts_limit"),
            Transports = dict.GetValueOrDefault("transports") is List<string> tp ? tp : 
                              dict.GetValueOrDefault("transports") is List<object> tpl ? tpl.Where(o => o is string).Select(o => (string)o!).ToList() : new() { "UDP" },
            CustomPort = ut(dict, "custom_port"),
            Srtp = ut(dict, "srtp"),
            CallHistory = ut(dict, "call_history"),
            Contacts = ut(dict, "contacts"),
            Ringtones = ut(dict, "ringtones"),
            Webhooks = ut(dict, "webhooks"),
            LabelMapping = ut(dict, "label_mapping"),
            PbxMode = dict.GetValueOrDefault("pbx_mode")?.ToString() ?? "disabled",
            FeatureCodes = ut(dict, "feature_codes", true),
            Messaging = ut(dict, "messaging"),
            MessagingPollingInterval = ur(dict, "messaging_polling_interval"),
        };
    }

    /// <summary>
    /// An int is returned as it is, while a long or double is cast, so 4.7 becomes 4. An absent key
    /// or any other type gives def.
    /// </summary>
    internal static int ur(Dictionary<string,object> d, string k, int def = 0) =>
        d.TryGetValue(k, out var v) ? (v is int i ? i : (v is long l ? (int)l : (v is double dd ? (int)dd : def))) : def;
    
    /// <summary>
    /// Only a boxed bool counts; the string "true" or the number 1 yields def.
    /// </summary>
    internal static bool ut(Dictionary<string,object> d, string k, bool def = false) =>
        d.TryGetValue(k, out var v) && v is bool b ? b : def;
}
