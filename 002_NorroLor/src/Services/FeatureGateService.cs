/*
 * Answers what the current license package permits. It reads every limit and flag from the
 * LicenseFeatures object held in Features and, for accounts, the account list in SettingsService.
 * Assigning Features raises its own change notification and then one for each derived property
 * listed in OnAllChanged, so bound views refresh their enabled states together. For BLF, dial
 * rules and integrations, a limit of -1 means no cap, and the Can-add-more methods compare the
 * caller's current count against the limit. Tier is kept separately and feeds only the IsPro,
 * IsEnterprise and IsFree checks.
 */
using System.Collections.Generic;
using NorroLor.Helpers;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Manages feature access based on the current license tier.
/// Limits are driven by the package in LicenseFeatures.
/// No hardcoded limit numbers; all are read from LicenseFeatures.
/// </summary>
public class FeatureGateService : ObservableObject
{
    private readonly LogService _log;
    private LicenseTier _tier;
    private readonly SettingsService _settings;
    /// <summary>
    /// Starts at the Free package so every gate has a value before any license is applied.
    /// </summary>
    private LicenseFeatures _features = LicenseFeatures.Free;

    public LicenseFeatures Features
    {
        get => _features;
        // OnAllChanged runs on every assignment, even when SetProperty sees the same value, so the
        // derived properties are re-announced each time Features is set.
        set { SetProperty(ref _features, value); OnAllChanged(); }
    }

    public LicenseTier Tier
    {
        get => _tier;
        // Setting Tier raises only the Tier notification; IsPro, IsEnterprise and IsFree are
        // re-announced when Features is assigned, not here.
        set => SetProperty(ref _tier, value);
    }

    public FeatureGateService(LogService log, SettingsService settings)
    {
        _log = log;
        _settings = settings;
    }

    public int MaxSipAccounts => Features.MaxSipAccounts;

    /// <summary>
    /// Can the user add another SIP account without exceeding max_sip_accounts?
    /// </summary>
    public bool CanAddMoreAccounts => _settings.Accounts.Count < Features.MaxSipAccounts;

    /// <summary>
    /// Transport support is a membership test on the package's transport names, so the strings must
    /// match exactly, because List.Contains is case-sensitive for strings.
    /// </summary>
    public bool CanUseTLS => Features.Transports.Contains("TLS");
    public bool CanUseTCP => Features.Transports.Contains("TCP");
    public List<string> AllowedTransports => Features.Transports;
    public bool CanEditPort => Features.CustomPort;
    public bool CanUseSRTP => Features.Srtp;
    public bool CanEditSRTP => Features.Srtp;

    // === BLF ===
    public bool CanUseBLF => Features.BlfEnabled;
    public int MaxBLF => Features.BlfLimit;

    /// <summary>
    /// A disabled BLF feature refuses whatever the limit, -1 allows any count, and otherwise the
    /// count must be strictly below the limit: with a limit of 10, a caller holding 9 entries may
    /// add one, but one holding 10 may not.
    /// </summary>
    public bool CanAddMoreBLF(int currentCount)
    {
        if (!CanUseBLF) return false;
        if (Features.BlfLimit == -1) return true;
        return currentCount < Features.BlfLimit;
    }

    public string BlfLimitText => LicenseFeatures.LimitText(Features.BlfLimit);

    // === Dial Rules ===
    public bool CanUseDialRules => Features.DialRulesEnabled;
    public int MaxDialRules => Features.DialRulesLimit;

    /// <summary>
    /// Same rule as CanAddMoreBLF, applied to dial rules: false when disabled, true for -1,
    /// otherwise currentCount &lt; limit.
    /// </summary>
    public bool CanAddMoreDialRules(int currentCount)
    {
        if (!CanUseDialRules) return false;
        if (Features.DialRulesLimit == -1) return true;
        return currentCount < Features.DialRulesLimit;
    }

    public string DialRulesLimitText => LicenseFeatures.LimitText(Features.DialRulesLimit);

    // === Integrations ===
    public bool CanUseCRM => Features.IntegrationsEnabled;
    public int MaxIntegrations => Features.IntegrationsLimit;

    /// <summary>
    /// Gated by the integrations flag that is exposed as CanUseCRM; the limit check then follows
    /// the BLF pattern, with -1 as unlimited.
    /// </summary>
    public bool CanAddMoreIntegrations(int currentCount)
    {
        if (!CanUseCRM) return false;
        if (Features.IntegrationsLimit == -1) return true;
        return currentCount < Features.IntegrationsLimit;
    }

    public string IntegrationsLimitText => LicenseFeatures.LimitText(Features.IntegrationsLimit);

    // === PBX Control ===
    public bool CanUseAMI => Features.PbxAllowsAMI || Features.PbxAllowsAgent;
    /// <summary>
    /// CanUseAMI above is true when either PBX path is allowed, while these two report each path on
    /// its own.
    /// </summary>
    public bool CanUseAMIDirect => Features.PbxAllowsAMI;
    public bool CanUseAgent => Features.PbxAllowsAgent;
    public string PbxMode => Features.PbxMode;

    // === Features ===
    public bool CanUseFeatureCodes => Features.FeatureCodes;

    // === Call History ===
    public bool CanUseCallHistory => Features.CallHistoryEnabled;
    public int CallHistoryLimit => Features.CallHistoryEffectiveLimit;
    public string CallHistoryLimitText => LicenseFeatures.LimitText(Features.CallHistoryEffectiveLimit);
    /// <summary>
    /// Returns 0 when call history is disabled, null when the effective limit is -1 (no cap), and
    /// otherwise the limit itself, so 50 stays 50.
    /// </summary>
    public int? CallHistoryDisplayLimit
    {
        get
        {
            if (!CanUseCallHistory) return 0;
            var limit = Features.CallHistoryEffectiveLimit;
            return limit == -1 ? null : limit;
        }
    }

    // === Contacts ===
    public bool CanUseContacts => Features.ContactsEnabled;
    public int ContactsLimit => Features.ContactsEffectiveLimit;
    public string ContactsLimitText => LicenseFeatures.LimitText(Features.ContactsEffectiveLimit);
    /// <summary>
    /// Mirrors CallHistoryDisplayLimit: 0 when contacts are off, null for an unlimited -1, and
    /// otherwise the effective limit.
    /// </summary>
    public int? ContactsDisplayLimit
    {
        get
        {
            if (!CanUseContacts) return 0;
            var limit = Features.ContactsEffectiveLimit;
            return limit == -1 ? null : limit;
        }
    }

    // === Ringtones ===
    public bool CanUseRingtones => Features.Ringtones;

    // === Webhooks ===
    public bool CanUseWebhooks => Features.Webhooks;

    // === Label Mapping ===
    public bool CanUseLabelMapping => Features.LabelMapping;

    // === Messaging ===
    public bool CanUseMessaging => Features.MessagingEnabled;
    /// <summary>
    /// Taken as is from the package; it is not gated on MessagingEnabled here.
    /// </summary>
    public int MessagingPollingInterval => Features.EffectivePollingInterval;

    // === Recording ===
    public bool CanUseRecording => Features.Recording;

    // === Command Lifecycle Hooks ===
    public bool CanUseCommandHooks => Features.CommandHooks;

    // === Command Line API ===
    public bool CanUseCommandLineAPI => Features.CliApi;

    // === Port Knocking ===
    public bool CanUsePortKnocking => Features.PortKnocking;

    // === MWI / Voicemail ===
    public bool CanUseMWI => true;

    // === Tier checks ===
    public bool IsPro => Tier == LicenseTier.PRO || Tier == LicenseTier.ENTERPRISE;
    /// <summary>
    /// IsPro just above also counts ENTERPRISE, so an enterprise tier is both IsPro and
    /// IsEnterprise.
    /// </summary>
    public bool IsEnterprise => Tier == LicenseTier.ENTERPRISE;
    public bool IsFree => Tier == LicenseTier.FREE;
    public string PackageSlug => Features.PackageSlug;

    // === Limit reached helpers ===
    public string LimitReachedMessage(string feature, int limit)
    {
        // Only formats text; the caller supplies the noun and the number, so ("BLF entries", 10)
        // yields "maximum of 10 BLF entries".
        return $"You've reached the maximum of {limit} {feature}. Upgrade your package for more.";
    }

    /// <summary>
    /// UDP is allowed on every package, TCP and TLS follow the package, and any other enum value is
    /// refused.
    /// </summary>
    public bool IsTransportAllowed(TransportType transport)
    {
        return transport switch
        {
            TransportType.UDP => true,
            TransportType.TCP => CanUseTCP,
            TransportType.TLS => CanUseTLS,
            _ => false,
        };
    }

    public List<TransportType> AvailableTransports()
    {
        // Builds the list in a fixed order of UDP, then TCP, then TLS, so it always holds at least
        // UDP.
        var transports = new List<TransportType> { TransportType.UDP };
        if (CanUseTCP) transports.Add(TransportType.TCP);
        if (CanUseTLS) transports.Add(TransportType.TLS);
        return transports;
    }

    /// <summary>
    /// Only the properties named here get notifications when Features changes, so any new derived
    /// property that bindings must refresh has to be added to this list.
    /// </summary>
    private void OnAllChanged()
    {
        OnPropertyChanged(nameof(CanAddMoreAccounts));
        OnPropertyChanged(nameof(CanUseTLS));
        OnPropertyChanged(nameof(CanUseTCP));
        OnPropertyChanged(nameof(CanEditPort));
        OnPropertyChanged(nameof(CanUseSRTP));
        OnPropertyChanged(nameof(CanUseBLF));
        OnPropertyChanged(nameof(MaxBLF));
        OnPropertyChanged(nameof(CanUseDialRules));
        OnPropertyChanged(nameof(MaxDialRules));
        OnPropertyChanged(nameof(MaxIntegrations));
        OnPropertyChanged(nameof(CanUseCRM));
        OnPropertyChanged(nameof(CanUseAMI));
        OnPropertyChanged(nameof(CanUseFeatureCodes));
        OnPropertyChanged(nameof(CanUseCallHistory));
        OnPropertyChanged(nameof(CanUseContacts));
        OnPropertyChanged(nameof(CanUseRingtones));
        OnPropertyChanged(nameof(CanUseWebhooks));
        OnPropertyChanged(nameof(CanUseLabelMapping));
        OnPropertyChanged(nameof(CanUseMessaging));
        OnPropertyChanged(nameof(CanUseRecording));
        OnPropertyChanged(nameof(CanUseCommandHooks));
        OnPropertyChanged(nameof(CanUseCommandLineAPI));
        OnPropertyChanged(nameof(CanUsePortKnocking));
        OnPropertyChanged(nameof(CanUseMWI));
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(IsEnterprise));
        OnPropertyChanged(nameof(IsFree));
    }
}
