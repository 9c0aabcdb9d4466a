/*
 * Keeps this machine's license state and keeps it in step with a licensing HTTP API that
 * activates, verifies, heartbeats, evicts and deactivates license keys. The activate,
 * evict-candidates, evict, verify, heartbeat and deactivate calls go through ApiRequestAsync,
 * which returns a string-keyed dictionary or throws LicenseAPIError. HandleActivationSuccess,
 * ValidateJWTLocally and DowngradeToFree turn that data into the observable Tier, Features and
 * package properties, and the Tier and Features setters push each change into the feature gate.
 * SaveLocalData writes the token to the encrypted store and everything else to a JSON file, and
 * the constructor reads both back through LoadLocalData. StartupCheckAsync is the intended entry
 * point: it starts the keyless poll, checks the stored token, then verifies or fetches free
 * features, loads packages and starts the heartbeat and runtime timers for non-FREE tiers.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using NorroLor.Helpers;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Derives from ObservableObject so UI bindings receive change notifications through SetProperty.
/// Two setters also use its boolean result to decide whether to sync the feature gate.
/// </summary>
public class LicenseService : ObservableObject
{
    private readonly LogService _log;
    private readonly EncryptionService _encryption;
    /// <summary>
    /// Receives copies of Tier and Features from their setters, so feature gating follows whatever
    /// this service last applied.
    /// </summary>
    private readonly FeatureGateService _featureGate;

    // ── Observable state ──

    private LicenseTier _tier;
    /// <summary>
    /// The feature gate is updated only when SetProperty reports a real change, so assigning the
    /// same tier again does not touch the gate.
    /// </summary>
    public LicenseTier Tier
    {
        get => _tier;
        set
        {
            if (SetProperty(ref _tier, value))
                _featureGate.Tier = value;
        }
    }

    private string? _licenseKey;
    /// <summary>
    /// Whether this is empty decides the mode. A non-empty key enables verify and heartbeat, while
    /// null or empty lets the keyless free-features poll apply its payload.
    /// </summary>
    public string? LicenseKey
    {
        get => _licenseKey;
        set => SetProperty(ref _licenseKey, value);
    }

    private bool _isActivated;
    /// <summary>
    /// Set true on activation success or when a consumed license is applied, and set false on
    /// downgrade or clear. On load it is derived from the key and tier rather than read from disk.
    /// </summary>
    public bool IsActivated
    {
        get => _isActivated;
        set => SetProperty(ref _isActivated, value);
    }

    private DateTime? _expiresAt;
    public DateTime? ExpiresAt
    {
        get => _expiresAt;
        set => SetProperty(ref _expiresAt, value);
    }

    /// <summary>
    /// Starts at the built-in free feature set, so gating has a value before any stored or server
    /// data is applied.
    /// </summary>
    private LicenseFeatures _features = LicenseFeatures.Free;
    /// <summary>
    /// Like Tier, this pushes the new value into the feature gate only when it actually changed.
    /// </summary>
    public LicenseFeatures Features
    {
        get => _features;
        set
        {
            if (SetProperty(ref _features, value))
                _featureGate.Features = value;
        }
    }

    private string? _activationError;
    /// <summary>
    /// User-facing text for the last activation attempt. It is cleared when an attempt starts and
    /// on success, and filled from MapErrorMessage or a connection message on failure.
    /// </summary>
    public string? ActivationError
    {
        get => _activationError;
        set => SetProperty(ref _activationError, value);
    }

    private bool _isActivating;
    /// <summary>
    /// True only while ActivateAsync is between its format check and its finally block, so a format
    /// error never flips it.
    /// </summary>
    public bool IsActivating
    {
        get => _isActivating;
        set => SetProperty(ref _isActivating, value);
    }

    private string? _customerName;
    public string? CustomerName
    {
        get => _customerName;
        set => SetProperty(ref _customerName, value);
    }

    // ── Evict dialog state ──

    private bool _showEvictDialog;
    /// <summary>
    /// Opened when activation fails with NO_FREE_SLOTS and a candidate list is available. It is
    /// closed by CancelEviction or by a successful eviction.
    /// </summary>
    public bool ShowEvictDialog
    {
        get => _showEvictDialog;
        set => SetProperty(ref _showEvictDialog, value);
    }

    private List<EvictCandidate> _evictCandidates = new();
    /// <summary>
    /// Always replaced with a new list instead of being changed in place, so a binding sees a new
    /// instance and a change notification.
    /// </summary>
    public List<EvictCandidate> EvictCandidates
    {
        get => _evictCandidates;
        set => SetProperty(ref _evictCandidates, value);
    }

    private bool _isEvicting;
    /// <summary>
    /// True only during the evict request and the activation retry that follows it, because the
    /// reset sits in a finally block.
    /// </summary>
    public bool IsEvicting
    {
        get => _isEvicting;
        set => SetProperty(ref _isEvicting, value);
    }

    private string? _evictError;
    public string? EvictError
    {
        get => _evictError;
        set => SetProperty(ref _evictError, value);
    }

    // ── Auto-Provisioning state ──

    private bool _autoProvisioningEnabled;
    /// <summary>
    /// Read from the auto_provisioning flag inside the server's features map and persisted to the
    /// JSON file. It is false when the map lacks the flag.
    /// </summary>
    public bool AutoProvisioningEnabled
    {
        get => _autoProvisioningEnabled;
        set => SetProperty(ref _autoProvisioningEnabled, value);
    }

    private string? _provisioningWsUrl;
    /// <summary>
    /// Taken from provisioning_ws_url inside the same features map, so a features payload without
    /// it sets this back to null.
    /// </summary>
    public string? ProvisioningWsUrl
    {
        get => _provisioningWsUrl;
        set => SetProperty(ref _provisioningWsUrl, value);
    }

    // ── Packages & Feature Groups ──

    private List<LicensePackage> _availablePackages = new();
    /// <summary>
    /// Replaced as a whole list by FetchPackagesAsync after each full (non-304) response.
    /// </summary>
    public List<LicensePackage> AvailablePackages
    {
        get => _availablePackages;
        set => SetProperty(ref _availablePackages, value);
    }

    private bool _isLoadingPackages;
    /// <summary>
    /// Bound to a loading indicator. It is set before the packages request and reset in a finally
    /// block, so it also drops after a cache skip is ruled out and the request fails.
    /// </summary>
    public bool IsLoadingPackages
    {
        get => _isLoadingPackages;
        set => SetProperty(ref _isLoadingPackages, value);
    }

    private List<LicenseFeatureGroup> _availableFeatureGroups = new();
    /// <summary>
    /// Ordered by SortOrder before it is assigned, because FetchPackagesAsync sorts the parsed
    /// groups first.
    /// </summary>
    public List<LicenseFeatureGroup> AvailableFeatureGroups
    {
        get => _availableFeatureGroups;
        set => SetProperty(ref _availableFeatureGroups, value);
    }

    // ── Current Package (from server on activate/verify/heartbeat) ──

    private string? _currentPackageSlug;
    /// <summary>
    /// Set to "free" for keyless users and otherwise taken from server replies or token claims. A
    /// change reported by a heartbeat triggers a full re-verify.
    /// </summary>
    public string? CurrentPackageSlug
    {
        get => _currentPackageSlug;
        set => SetProperty(ref _currentPackageSlug, value);
    }

    private string? _currentPackageName;
    /// <summary>
    /// Server-supplied display name. PackageDisplayName prefers it over the enum name.
    /// </summary>
    public string? CurrentPackageName
    {
        get => _currentPackageName;
        set => SetProperty(ref _currentPackageName, value);
    }

    /// <summary>
    /// Display name shown in the UI header pill.
    /// Prefers server-provided name, falls back to enum display name.
    /// </summary>
    public string PackageDisplayName
    {
        get
        {
            // A name that is only whitespace counts as missing, so a blank server name still falls
            // back to the tier's display name.
            if (!string.IsNullOrWhiteSpace(CurrentPackageName))
                return CurrentPackageName;
            return Tier.GetDisplayName();
        }
    }

    // ── JWT ──

    private string? _jwtToken;

    // ── Machine ID ──

    private readonly string _machineId;

    // ── Timers ──

    private System.Timers.Timer? _heartbeatTimer;
    /// <summary>
    /// Both timers exist only while a non-FREE tier is active. StartTimers creates them and
    /// StopTimers disposes them and nulls them out.
    /// </summary>
    private System.Timers.Timer? _runtimeTimer;
    /// <summary>
    /// Counts app uptime in 60-second steps since the last acknowledged heartbeat. For example,
    /// three hours without a successful heartbeat adds 180 ticks of 60, which is 10800 seconds sent
    /// in the next heartbeat.
    /// </summary>
    private int _runtimeSeconds;

    // ── Timestamps ──

    private DateTime? _lastHeartbeat;
    /// <summary>
    /// Times of the last successful verify and heartbeat, set with DateTime.UtcNow and written as
    /// round-trip strings.
    /// </summary>
    private DateTime? _lastVerify;
    /// <summary>
    /// Stored without the surrounding quotes. It is wrapped in quotes again and sent as a weak
    /// If-None-Match on the next packages request.
    /// </summary>
    private string? _packagesETag;
    /// <summary>
    /// Kept in memory only, so each process start fetches packages once before the one-hour cache
    /// window applies.
    /// </summary>
    private DateTime? _lastPackagesFetch;

    // ── Keyless free-features polling ──

    private string? _freeFeaturesETag;
    /// <summary>
    /// Hourly poll that lets keyless users pick up changed free defaults. It runs no matter what
    /// the tier is, because the fetch itself returns early when a key is present.
    /// </summary>
    private System.Timers.Timer? _freeFeaturesTimer;

    // ── Server ──

    internal static string ServerBaseURL = "https://licensing.example";
    /// <summary>
    /// All intervals are in seconds. The timers multiply them by 1000, so 3600 becomes 3,600,000
    /// ms.
    /// </summary>
    private const double HeartbeatInterval = 3600; // 1 hour
    private const double RuntimeCounterInterval = 60; // 1 minute
    /// <summary>
    /// Applied as HttpClient.Timeout. A request that runs past it surfaces as
    /// TaskCanceledException, which ApiRequestAsync turns into the TIMEOUT code.
    /// </summary>
    private const double RequestTimeout = 10;
    private const double PackagesCacheInterval = 3600; // 1 hour
    private const double FreeFeaturesRefreshInterval = 3600; // 1 hour — keyless poll
    /// <summary>
    /// Plain JSON file under the user's ApplicationData\NorroLor folder. It holds everything except
    /// the token.
    /// </summary>
    private const string PersistenceFile = "license.json";

    // Encrypted store keys
    private const string SecureKey_JwtToken = "bp_jwt_token";
    private const string SecureKey_MachineId = "bp_machine_id";

    /// <summary>
    /// Accepts "BP-" followed by four groups of four characters drawn from A–H, J–N, P–Z and 2–9,
    /// so I, O, 0 and 1 never match. BP-ABCD-EF23-GH45-JK67 matches, while BP-ABCD-EF10-GH45-JK67
    /// fails on the 1 and the 0. Matching is case-sensitive and anchored at both ends.
    /// </summary>
    private static readonly Regex LicenseKeyPattern = new(
        @"^BP-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$",
        RegexOptions.Compiled);

    // RSA public key for JWT verification
    private const string RSAPublicKeyPEM = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAy3KbtnAOeF53pcGifXyT\nx9vBB7Sj+pel5AlOM5DCZ1JUV8rNY2zd44w+wX9VD9yBSeFitdljmpozhceoLlht\nj/2Qf4YjvsnRxgbAKE0CiMik4Wz+OZ3dbFkJ9YfnlcqbxxRKloyyI58i3UjkJuEd\nwlID61u+ZRVTbXrkiUMECUVNROCI/HX2pHHzfJhjwqmbJv/uVo+eL4Zk1dPaIP68\nRGcsToAb27z9in5ctDLYjZDEkoaG07Am6YIF7dBopoR76T0LumCMe/fZwE5et1px\nrwEiO1dV/W7LHuSNZEMg01mIPq9HQ6IwbIN8yVFwm6TgTuJ34fG8NQzC4FtCnVmX\n+QIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Shared by every instance and created on first use from the PEM constant. The lock object
    /// guards only that first creation.
    /// </summary>
    private static RSA? _rsaPublicKey;
    private static readonly object _rsaLock = new();

    /// <summary>
    /// Uses double-checked locking. The check outside the lock skips locking once the key exists,
    /// and the check inside makes sure only the first thread to get the lock imports the PEM.
    /// </summary>
    private static RSA GetRsaPublicKey()
    {
        if (_rsaPublicKey is not null)
            return _rsaPublicKey;

        lock (_rsaLock)
        {
            if (_rsaPublicKey is not null)
                return _rsaPublicKey;

            var rsa = RSA.Create();
            rsa.ImportFromPem(RSAPublicKeyPEM);
            _rsaPublicKey = rsa;
            return _rsaPublicKey;
        }
    }

    // ── Persistence data model ──

    private class LicensePersistenceData
    {
        /// <summary>
        /// These snake_case names define the layout of license.json. Renaming one means values
        /// already saved under the old name read back as null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("license_key")]
        public string? LicenseKey { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("tier")]
        public string? Tier { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("features")]
        public LicenseFeatures? Features { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("last_verify")]
        public string? LastVerify { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("last_heartbeat")]
        public string? LastHeartbeat { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("auto_provisioning")]
        public bool AutoProvisioning { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("provisioning_ws_url")]
        public string? ProvisioningWsUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("current_package_slug")]
        public string? CurrentPackageSlug { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("current_package_name")]
        public string? CurrentPackageName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("skipped_version")]
        public string? SkippedVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("customer_name")]
        public string? CustomerName { get; set; }
    }

    /// <summary>
    /// Raised only from DowngradeToFree. The argument is either the server's reason text or an
    /// error code such as EXPIRED. ClearLicenseData and ContinueAsFree do not raise it.
    /// </summary>
    public event EventHandler<string>? LicenseDowngraded;      // emits downgrade reason

    // Fired when a license key has been successfully activated or a consumed license applied.
    public event EventHandler? LicenseActivated;

    // ── Lifecycle ──

    public LicenseService(LogService log, EncryptionService encryption, FeatureGateService featureGate)
    {
        // The feature gate must be assigned before LoadLocalData runs, because the Tier and
        // Features setters write into it.
        _log = log;
        _encryption = encryption;
        _featureGate = featureGate;
        // Computed once and sent as machine_id in every request body. ValidateJWTLocally also
        // compares it with the token's machine_id claim.
        _machineId = MachineIdHelper.GetMachineId();

        // Local persistence path
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "NorroLor");
        // CreateDirectory does nothing when the folder already exists, so it is simply run on
        // every construction.
        Directory.CreateDirectory(dir);
        _persistencePath = Path.Combine(dir, PersistenceFile);

        // One client serves every request from this instance, with a 10-second timeout and a
        // default Accept header for JSON.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeout) };
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Runs last because it needs _persistencePath and, through the setters, _featureGate.
        // After construction the properties reflect the saved state before any network call.
        LoadLocalData();
    }

    private readonly HttpClient _httpClient;
    private readonly string _persistencePath;

    /// <summary>
    /// Called at app startup. Applies still-valid token instantly, then verifies
    /// with the server. Falls back to FREE if server rejects.
    /// </summary>
    public async Task StartupCheckAsync()
    {
        // The order matters. The poll starts first, the token applies cached state without
        // waiting, the server result then overrides it, and timers start last so they see the
        // final tier.
        _log.Info("[License] Startup check...");

        // Always start the keyless-features poll; FetchFreeFeaturesAsync skips itself
        // once a license key is in place.
        StartFreeFeaturesTimer();

        // 1. If we have a JWT, validate it locally first (instant)
        if (!string.IsNullOrEmpty(_jwtToken) && ValidateJWTLocally(_jwtToken))
        {
            // ValidateJWTLocally has already applied tier, features and package from the claims
            // when it returns true. The UI therefore shows the paid state before the network reply
            // arrives.
            _log.Info("[License] JWT valid locally — tier from token applied");
        }
        else if (!string.IsNullOrEmpty(_jwtToken))
        {
            _log.Warning("[License] JWT invalid/expired locally — will verify with server");
        }

        // 2. Always verify with server
        if (!string.IsNullOrEmpty(LicenseKey))
        {
            // The server result can upgrade, downgrade or, on a network failure with a valid
            // token, leave the token-derived state in place.
            await VerifyLicenseAsync();
        }
        else
        {
            _log.Info("[License] No license key — staying FREE");
            // The slug and name are filled only when empty, so a free package name saved from an
            // earlier server reply survives the restart.
            Tier = LicenseTier.FREE;
            if (string.IsNullOrEmpty(CurrentPackageSlug))
                CurrentPackageSlug = "free";
            if (string.IsNullOrEmpty(CurrentPackageName))
                CurrentPackageName = "Free";

            // Auto-apply server-shipped Free defaults without a license key.
            await FetchFreeFeaturesAsync();
        }

        // 3. Fetch packages
        await FetchPackagesAsync();

        // 4. Start timers
        StartTimers();
    }

    /// <summary>
    /// Activate a license key.
    /// </summary>
    public async Task ActivateAsync(string key)
    {
        // Checked locally before any network call. A malformed key never reaches the server and
        // leaves IsActivating untouched.
        if (!IsValidKeyFormat(key))
        {
            ActivationError = "Invalid license key format. Expected: BP-XXXX-XXXX-XXXX-XXXX";
            return;
        }

        // After this point every exit path runs the finally block that resets IsActivating.
        IsActivating = true;
        ActivationError = null;

        var body = new Dictionary<string, object?>
        {
            ["license_key"] = key,
            ["machine_id"] = _machineId,
            ["machine_name"] = Environment.MachineName,
            ["platform"] = "windows",
            ["app_version"] = VersionHelper.AppVersion
        };

        try
        {
            var response = await ApiRequestAsync("/api/license/activate", "POST", body);
            var status = GetJsonString(response, "status");

            // Both statuses count as success and go through the same state update.
            if (status is "activated" or "already_active")
            {
                // HandleActivationSuccess stores the key and token, applies tier and features,
                // persists them and restarts the timers before LicenseActivated fires, so handlers
                // see the finished state.
                HandleActivationSuccess(key, response);
                _log.Info($"[License] Activated: {Tier} (key: {MaskedLicenseKey})");
                LicenseActivated?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Only responses below HTTP 400 reach this branch, because ApiRequestAsync throws
                // for 400 and above. Any status other than the two above shows the server message
                // or a generic text.
                ActivationError = GetJsonString(response, "message") ?? "Unexpected server response";
            }
        }
        catch (LicenseAPIError ex) when (ex.Code == "NO_FREE_SLOTS")
        {
            // This filtered catch must come before the general LicenseAPIError catch; otherwise
            // NO_FREE_SLOTS would only show a message instead of opening the evict dialog.
            _log.Warning("[License] No free activation slots — showing evict dialog");
            HandleNoFreeSlots(key, ex);
        }
        catch (LicenseAPIError ex)
        {
            // Known codes get a fixed user message. Others, including TIMEOUT and NETWORK from
            // ApiRequestAsync, show the exception text.
            ActivationError = MapErrorMessage(ex.Code, ex.Message);
            _log.Warning("[License] Activation error: " + ex.Code + " — " + ex.Message);
        }
        catch (Exception ex)
        {
            // ApiRequestAsync already wraps timeouts and HttpRequestException, so this catch
            // handles any other exception thrown inside the try.
            ActivationError = "Connection error: " + ex.Message;
            _log.Error("[License] Activation exception: " + ex.Message);
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Handle NO_FREE_SLOTS error — populate evict candidates from error response or fallback.
    /// </summary>
    private void HandleNoFreeSlots(string key, LicenseAPIError error)
    {
        // When the error carries candidates, the dialog opens at once. Otherwise a follow-up
        // request is started without awaiting it, and the dialog opens only if that request
        // returns a candidate array.
        var candidates = error.EvictCandidates;
        if (candidates.Count > 0)
        {
            EvictCandidates = candidates;
            EvictError = null;
            ShowEvictDialog = true;
            // The key is stored although activation has not succeeded yet, because
            // EvictAndRetryActivationAsync reads LicenseKey instead of taking the key as a
            // parameter. A non-empty key also makes the keyless poll skip from now on.
            LicenseKey = key;
        }
        else
        {
            // The task is discarded because FetchEvictCandidatesAsync catches its own errors and
            // reports them through ActivationError.
            _ = FetchEvictCandidatesAsync(key);
        }
    }

    /// <summary>
    /// Fetch evictable activations from server when not included in error response.
    /// </summary>
    public async Task FetchEvictCandidatesAsync(string key)
    {
        // Sends the same key and machine id as activation, so the server can list this key's other
        // activations.
        var body = new Dictionary<string, object?>
        {
            ["license_key"] = key,
            ["machine_id"] = _machineId
        };

        try
        {
            var response = await ApiRequestAsync("/api/license/evict-candidates", "POST", body);
            var candidatesElement = GetJsonArray(response, "candidates");
            // A reply without a candidates array changes nothing and opens no dialog.
            if (candidatesElement != null)
            {
                // ParseEvictCandidates skips entries without an integer id or a machine_id, so the
                // dialog may show fewer devices than the server sent.
                EvictCandidates = ParseEvictCandidates((JsonElement)candidatesElement);
                EvictError = null;
                ShowEvictDialog = true;
                LicenseKey = key;
                _log.Info($"[License] Fetched {EvictCandidates.Count} evict candidates");
            }
        }
        catch (Exception ex)
        {
            ActivationError = "Failed to fetch device list: " + ex.Message;
            _log.Error("[License] Fetch evict candidates error: " + ex.Message);
        }
    }

    /// <summary>
    /// Evict a device activation and retry activation.
    /// </summary>
    public async Task EvictAndRetryActivationAsync(EvictCandidate candidate)
    {
        // Uses the key stored when the dialog opened. Without one the method logs and returns
        // before touching IsEvicting.
        if (LicenseKey is not { } key)
        {
            _log.Warning("[License] No license key for evict");
            return;
        }

        IsEvicting = true;
        EvictError = null;

        var body = new Dictionary<string, object?>
        {
            ["license_key"] = key,
            ["machine_id"] = _machineId,
            ["evict_activation_id"] = candidate.Id
        };

        try
        {
            var response = await ApiRequestAsync("/api/license/evict", "POST", body);
            var status = GetJsonString(response, "status");

            // On success the dialog is closed and emptied first, and then activation is retried
            // with the same key. If the server again reports NO_FREE_SLOTS, HandleNoFreeSlots
            // reopens the dialog.
            if (status is "evicted" or "ok")
            {
                _log.Info($"[License] Evicted device: {candidate.DisplayName}");
                ShowEvictDialog = false;
                EvictCandidates = new List<EvictCandidate>();
                // Errors from this retry land in ActivationError, not EvictError, because
                // ActivateAsync handles them itself.
                await ActivateAsync(key);
            }
            else
            {
                EvictError = GetJsonString(response, "message") ?? "Eviction failed";
            }
        }
        catch (LicenseAPIError ex)
        {
            EvictError = MapErrorMessage(ex.Code, ex.Message);
            _log.Error("[License] Evict error: " + ex.Code + " — " + ex.Message);
        }
        catch (Exception ex)
        {
            EvictError = "Connection error: " + ex.Message;
            _log.Error("[License] Evict exception: " + ex.Message);
        }
        finally
        {
            IsEvicting = false;
        }
    }

    /// <summary>
    /// Cancel the evict dialog without evicting.
    /// </summary>
    public void CancelEviction()
    {
        // Resets the three dialog properties. The list is replaced rather than cleared so bindings
        // receive a new instance.
        ShowEvictDialog = false;
        EvictCandidates = new List<EvictCandidate>();
        EvictError = null;
    }

    /// <summary>
    /// Verify the stored license with the server.
    /// If server returns non-activated, downgrade immediately to FREE.
    /// </summary>
    public async Task VerifyLicenseAsync()
    {
        // Without a stored key there is nothing to verify. The method returns without changing
        // state or the timers.
        if (LicenseKey is not { } key)
        {
            _log.Warning("[License] No license key to verify");
            return;
        }

        var body = new Dictionary<string, object?>
        {
            ["license_key"] = key,
            ["machine_id"] = _machineId,
            ["platform"] = "windows",
            ["app_version"] = VersionHelper.AppVersion
        };

        try
        {
            var response = await ApiRequestAsync("/api/license/verify", "POST", body);
            var status = GetJsonString(response, "status");

            // Only "activated" counts as success here, while ActivateAsync also accepts
            // "already_active".
            if (status == "activated")
            {
                // HandleActivationSuccess saves already. _lastVerify is set afterwards, so
                // SaveLocalData is called again to persist the timestamp.
                HandleActivationSuccess(key, response);
                _lastVerify = DateTime.UtcNow;
                SaveLocalData();
                _log.Info($"[License] Verified: {Tier}");
            }
            else if (status == "free")
            {
                // Server says keyless — key doesn't exist or no longer valid.
                // Apply server-shipped free features.
                LicenseFeatures? freeFeatures = null;
                // The features object is optional. When it is absent, DowngradeToFree falls back
                // to the built-in free set.
                var freeObj = GetJsonObject(response, "features");
                if (freeObj != null)
                    freeFeatures = LicenseFeatures.FromDictionary(ToDictionary(freeObj));

                var reason = GetJsonString(response, "reason") ?? "Server returned FREE status";
                DowngradeToFree(reason, freeFeatures);
            }
            else
            {
                // Any other status leaves the current tier, features and timers as they are.
                _log.Warning($"[License] Verify: unexpected status '{status}'");
            }
        }
        catch (LicenseAPIError ex)
        {
            // This catch also receives TIMEOUT and NETWORK, because ApiRequestAsync converts
            // transport failures into LicenseAPIError.
            _log.Warning("[License] Verify error: " + ex.Code + " — " + ex.Message);

            // If server says not activated or disabled — downgrade
            if (!string.IsNullOrEmpty(_jwtToken) && ValidateJWTLocally(_jwtToken))
            {
                // While the stored token passes local validation, every API error is ignored and
                // the claims are applied again. The downgrade below runs only once the token is
                // missing, expired, signed wrongly or bound to another machine.
                _log.Info("[License] Offline grace: JWT still valid, keeping current tier");
                return;
            }

            // Only these three codes downgrade. Others such as RATE_LIMITED, TIMEOUT or HTTP_500
            // keep the current state.
            if (ex.Code is "NOT_ACTIVATED" or "DISABLED" or "EXPIRED")
            {
                // Extract features from response body if present (e.g., DISABLED responses include features)
                LicenseFeatures? freeFeatures = null;
                // The features value can be a raw JsonElement object or an already converted
                // dictionary, so both shapes are accepted and ToDictionary normalises them.
                if (ex.ResponseBody != null && ex.ResponseBody.TryGetValue("features", out var featuresObj))
                {
                    if (featuresObj is JsonElement { ValueKind: JsonValueKind.Object } or Dictionary<string, object?>)
                        freeFeatures = LicenseFeatures.FromDictionary(ToDictionary(featuresObj));
                }
                // The error code itself becomes the downgrade reason handed to LicenseDowngraded
                // listeners.
                DowngradeToFree(ex.Code, freeFeatures);
            }
        }
        catch (Exception ex)
        {
            // Network error — offline grace period, keep current tier
            _log.Warning("[License] Verify network error: " + ex.Message);

            // A network failure never downgrades. A valid token only adds a log line and
            // re-applies its claims, and without one the current state stays as it is.
            if (!string.IsNullOrEmpty(_jwtToken) && ValidateJWTLocally(_jwtToken))
            {
                _log.Info("[License] Offline: JWT valid, keeping current tier");
            }
        }
    }

    /// <summary>
    /// Send heartbeat to server. Handles acknowledged vs downgrade responses.
    /// Also accumulates runtime seconds via the timer, then includes in next heartbeat.
    /// </summary>
    public async Task SendHeartbeatAsync()
    {
        // Also runs from the heartbeat timer. With no key it returns, leaving _runtimeSeconds to
        // keep growing.
        if (LicenseKey is not { } key)
        {
            _log.Warning("[License] No license key for heartbeat");
            return;
        }

        // The accumulated runtime is sent as an int count of seconds, for example 3600 after sixty
        // runtime ticks.
        var body = new Dictionary<string, object?>
        {
            ["license_key"] = key,
            ["machine_id"] = _machineId,
            ["platform"] = "windows",
            ["app_version"] = VersionHelper.AppVersion,
            ["runtime_seconds"] = _runtimeSeconds
        };

        try
        {
            var response = await ApiRequestAsync("/api/license/heartbeat", "POST", body);
            var status = GetJsonString(response, "status");

            // Either acknowledgement counts. Only this branch resets the runtime counter, so a
            // rejected or failed heartbeat carries the total into the next one.
            if (status is "ok" or "acknowledged")
            {
                _lastHeartbeat = DateTime.UtcNow;
                _runtimeSeconds = 0; // Reset accumulator after successful heartbeat

                // Update tier if server reports a change
                var serverTierStr = GetJsonString(response, "tier");
                // Enum.TryParse ignores case and also accepts numeric strings. A tier value it
                // cannot parse leaves Tier unchanged.
                if (serverTierStr != null && Enum.TryParse<LicenseTier>(serverTierStr, ignoreCase: true, out var serverTier))
                {
                    if (serverTier != Tier)
                    {
                        _log.Info($"[License] Tier changed via heartbeat: {Tier} → {serverTier}");
                        // The setter also pushes the new tier into the feature gate.
                        Tier = serverTier;
                    }
                }

                // Package change from server
                var serverPackageName = GetJsonString(response, "package_name");
                // The name is copied whenever present, with no comparison, and does not count as a
                // package change.
                if (serverPackageName != null)
                    CurrentPackageName = serverPackageName;

                var pkgChange = false;
                var serverPackage = GetJsonString(response, "package");
                // Only a different, non-null slug counts as a package change. A missing package
                // field keeps the current slug.
                if (serverPackage != null && serverPackage != CurrentPackageSlug)
                {
                    _log.Info($"[License] Package changed via heartbeat: {CurrentPackageSlug} → {serverPackage}");
                    CurrentPackageSlug = serverPackage;
                    pkgChange = true;
                }

                // Saved before any re-verify, so the new slug and heartbeat time persist even if
                // that verify fails.
                SaveLocalData();
                _log.Info($"[License] Heartbeat OK (package: {CurrentPackageSlug ?? "?"})");

                // If the package changed, re-verify to pull the full feature payload
                // for the new package.
                if (pkgChange)
                {
                    // Heartbeat replies carry no features, so a package change needs a full
                    // verify. For example, when the slug moves from "pro" to "team", the heartbeat
                    // stores "team" and verify then applies the features for "team".
                    await VerifyLicenseAsync();
                }
            }
            else if (status == "free")
            {
                // Server says keyless — apply server-shipped free features and downgrade.
                LicenseFeatures? freeFeatures = null;
                var freeObj = GetJsonObject(response, "features");
                if (freeObj != null)
                    freeFeatures = LicenseFeatures.FromDictionary(ToDictionary(freeObj));

                var reason = GetJsonString(response, "reason") ?? "Server returned FREE status";
                // DowngradeToFree stops both timers, so heartbeats end until a later activation or
                // verify restarts them.
                DowngradeToFree(reason, freeFeatures);
            }
        }
        catch (LicenseAPIError ex)
        {
            _log.Warning("[License] Heartbeat error: " + ex.Code + " — " + ex.Message);

            // Unlike verify, no local token check happens here, so these codes downgrade even
            // while a valid token is stored.
            if (ex.Code is "NOT_ACTIVATED" or "DISABLED" or "EXPIRED")
            {
                // Extract features from response body if present
                LicenseFeatures? freeFeatures = null;
                if (ex.ResponseBody != null && ex.ResponseBody.TryGetValue("features", out var featuresObj))
                {
                    if (featuresObj is JsonElement { ValueKind: JsonValueKind.Object } or Dictionary<string, object?>)
                        freeFeatures = LicenseFeatures.FromDictionary(ToDictionary(featuresObj));
                }
                DowngradeToFree(ex.Code, freeFeatures);
            }
        }
        catch (Exception ex)
        {
            // The runtime counter is not reset, so the next successful heartbeat reports the time
            // from both intervals.
            _log.Warning("[License] Heartbeat network error: " + ex.Message);
            // Network error — accumulate runtime and retry next interval
        }
    }

    /// <summary>
    /// Deactivate the current license on this device.
    /// </summary>
    public async Task<bool> DeactivateAsync()
    {
        // Returns false only when there is no key. Every other path clears the local license and
        // returns true, whether or not the server confirmed.
        if (LicenseKey is not { } key)
            return false;

        var body = new Dictionary<string, object?>
        {
            ["license_key"] = key,
            ["machine_id"] = _machineId
        };

        try
        {
            var response = await ApiRequestAsync("/api/license/deactivate", "POST", body);
            var status = GetJsonString(response, "status");

            if (status is "deactivated" or "free")
            {
                var freeFeaturesObj = GetJsonObject(response, "features");
                if (freeFeaturesObj != null)
                    Features = LicenseFeatures.FromDictionary(ToDictionary(freeFeaturesObj));

                _log.Info("[License] Deactivated successfully");
                // ClearLicenseData resets tier, features, key, token and timers and deletes the
                // persistence file.
                ClearLicenseData();
                return true;
            }
        }
        catch (Exception ex)
        {
            _log.Error("[License] Deactivate error: " + ex.Message);
        }

        // Clear locally on error anyway
        ClearLicenseData();
        return true;
    }

    /// <summary>
    /// Continue as FREE user (user chose not to provide a license key).
    /// </summary>
    public void ContinueAsFree()
    {
        // Unlike ClearLicenseData, this writes a free snapshot to disk instead of deleting the
        // file. Saving with a null token also removes the token from the encrypted store.
        Tier = LicenseTier.FREE;
        Features = LicenseFeatures.Free;
        IsActivated = false;
        LicenseKey = null;
        _jwtToken = null;
        CurrentPackageSlug = "free";
        CurrentPackageName = "Free";
        // Without a stored ETag, the next features request is unconditional, so the server sends a
        // full body instead of 304.
        _freeFeaturesETag = null; // re-poll fresh even if server returns a different ETag
        SaveLocalData();
        _log.Info("[License] User chose to continue as FREE");

        // Immediately pull server-defined Free-tier defaults.
        // Fire-and-forget — failures leave the persisted defaults in place.
        _ = FetchFreeFeaturesAsync();
    }

    /// <summary>
    /// Refresh keyless-user features from the server. No-op once a license key is in place.
    /// Uses ETag for efficiency — server returns 304 when nothing has changed.
    /// </summary>
    public async Task FetchFreeFeaturesAsync()
    {
        // A non-empty key makes this a no-op. That lets the hourly timer run for everyone while
        // only keyless users are affected.
        if (!string.IsNullOrEmpty(LicenseKey))
            return; // licensed users get features via /verify + heartbeat

        try
        {
            var url = ServerBaseURL + "/api/license/features";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The stored value is unquoted, so it is wrapped in quotes and marked weak. A stored
            // abc is sent as If-None-Match: W/"abc".
            if (!string.IsNullOrEmpty(_freeFeaturesETag))
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue($"\"{_freeFeaturesETag}\"", isWeak: true));

            // This sends the request directly instead of using ApiRequestAsync, because a 304 has
            // no body and ApiRequestAsync would fail to parse it as JSON.
            var httpResponse = await _httpClient.SendAsync(request);

            // A 304 keeps the current features and writes nothing to disk.
            if (httpResponse.StatusCode == HttpStatusCode.NotModified)
            {
                _log.Info("[License] Free features not modified (304)");
                return;
            }

            // Any other non-success status is logged and the current features stay in place.
            if (!httpResponse.IsSuccessStatusCode)
            {
                _log.Warning($"[License] Free features fetch failed: HTTP {(int)httpResponse.StatusCode}");
                return;
            }

            // Race guard: a key may have been activated while we were awaiting the response.
            // Drop the stale free payload so it can't overwrite the licensed view.
            if (!string.IsNullOrEmpty(LicenseKey))
                return;

            var responseText = await httpResponse.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseText);
            // The body must contain a "features" object. Any other shape is logged and applies
            // nothing.
            if (!doc.RootElement.TryGetProperty("features", out var featuresElement)
                || featuresElement.ValueKind != JsonValueKind.Object)
            {
                _log.Warning("[License] Free features: unexpected response shape");
                return;
            }

            // Update ETag if server returned one
            var etag = httpResponse.Headers.ETag?.Tag;
            if (etag != null)
                _freeFeaturesETag = etag.Trim('"');

            // Apply the flattened features map and metadata
            Tier = LicenseTier.FREE;
            Features = LicenseFeatures.FromDictionary(JsonElementToDictionary(featuresElement));
            // A missing or non-string package falls back to "free", and a missing package_name
            // falls back to "Free".
            CurrentPackageSlug = doc.RootElement.TryGetProperty("package", out var pkgSlug) && pkgSlug.ValueKind == JsonValueKind.String
                ? pkgSlug.GetString()
                : "free";
            CurrentPackageName = doc.RootElement.TryGetProperty("package_name", out var pkgName) && pkgName.ValueKind == JsonValueKind.String
                ? pkgName.GetString()
                : "Free";

            // Persisting means the next start shows the server's free defaults before this poll
            // runs again.
            SaveLocalData();
            _log.Info("[License] Free features refreshed from server (keyless)");
        }
        catch (Exception ex)
        {
            _log.Warning($"[License] Free features fetch error (keeping current): {ex.Message}");
            // Keep persisted defaults on transient failures
        }
    }

    /// <summary>
    /// Schedule the 1-hour poll for keyless users. Called once at startup;
    /// cheap no-op if the user has a license key (FetchFreeFeaturesAsync self-skips).
    /// </summary>
    private void StartFreeFeaturesTimer()
    {
        // Any previous timer is stopped and disposed, so calling this again never leaves two polls
        // running.
        _freeFeaturesTimer?.Stop();
        _freeFeaturesTimer?.Dispose();

        // The first fire comes one full interval after Start, because a timer does not fire at
        // once; StartupCheckAsync does the immediate fetch itself.
        _freeFeaturesTimer = new System.Timers.Timer(FreeFeaturesRefreshInterval * 1000);
        // Elapsed fires on a thread-pool thread, so the property changes this fetch causes are
        // raised on that thread. FetchFreeFeaturesAsync catches its own errors.
        _freeFeaturesTimer.Elapsed += async (_, _) => await FetchFreeFeaturesAsync();
        _freeFeaturesTimer.AutoReset = true;
        _freeFeaturesTimer.Start();
    }

    // ── Domain logic ──

    private void HandleActivationSuccess(string key, Dictionary<string, object?> response)
    {
        // Each later field is applied only when the reply contains it and it parses. Missing
        // fields keep their previous values, except the two provisioning fields, which are reset
        // whenever a features object is present.
        LicenseKey = key;

        // The token is replaced only when the reply contains one; otherwise the stored token
        // stays.
        if (GetJsonString(response, "token") is { } token)
            _jwtToken = token;

        if (GetJsonString(response, "tier") is { } tierStr
            && Enum.TryParse<LicenseTier>(tierStr, ignoreCase: true, out var tier))
            Tier = tier;

        // Offsets are folded into UTC, so a value ending in T12:00:00+02:00 becomes 10:00 UTC.
        if (GetJsonString(response, "expires_at") is { } expStr
            && DateTimeOffset.TryParse(expStr, out var exp))
            ExpiresAt = exp.UtcDateTime;

        // Accepts the features either as a JsonElement object or as a dictionary. The provisioning
        // settings are read from inside this map, not from the top level of the reply.
        if (GetJsonObject(response, "features") is { } featuresObj)
        {
            var featuresDict = ToDictionary(featuresObj);
            Features = LicenseFeatures.FromDictionary(featuresDict);

            AutoProvisioningEnabled = GetBoolFromDict(featuresDict, "auto_provisioning");
            // A present but null provisioning_ws_url gives null through the null-conditional
            // ToString.
            ProvisioningWsUrl = featuresDict.TryGetValue("provisioning_ws_url", out var wsUrl)
                ? wsUrl?.ToString()
                : null;
        }

        // Extract package slug from server response
        if (GetJsonString(response, "package") is { } packageSlug)
            CurrentPackageSlug = packageSlug;

        // Extract package name from server response
        if (GetJsonString(response, "package_name") is { } pkgName)
            CurrentPackageName = pkgName;

        // Extract customer_name if present
        if (GetJsonString(response, "customer_name") is { } custName)
            CustomerName = custName;

        // Persisted before the timers are restarted, so the saved file already reflects this
        // success.
        IsActivated = true;
        ActivationError = null;
        SaveLocalData();

        // Restart timers regardless of whether Tier actually changed.
        StartTimers();
    }

    /// <summary>
    /// Apply a license that was just consumed via the /api/license/consume endpoint.
    /// The JWT is validated locally and the resulting license state installed
    /// without an extra /activate round-trip.
    /// </summary>
    public void ApplyConsumedLicense(string key, string jwt, DateTime? expiresAt)
    {
        // Nothing is changed when validation fails, because ValidateJWTLocally applies tier,
        // features and package claims only after every check passes. A valid token therefore
        // supplies the tier.
        if (!ValidateJWTLocally(jwt))
            throw new InvalidOperationException(
                "Consumed license JWT failed local validation (signature / exp / machine_id).");

        LicenseKey = key;
        _jwtToken = jwt;
        // ExpiresAt is replaced only when the caller supplies a value; otherwise the previous
        // expiry stays.
        if (expiresAt is { } exp)
            ExpiresAt = exp;

        IsActivated = true;
        ActivationError = null;
        SaveLocalData();
        StartTimers();
        // The event fires after state, persistence and timers are in place, as in ActivateAsync.
        LicenseActivated?.Invoke(this, EventArgs.Empty);
        _log.Info($"[License] Applied consumed license: {Tier} (key: {MaskedLicenseKey})");
    }

    /// <summary>
    /// LicenseKey and the stored token are kept. The next StartupCheckAsync therefore verifies the
    /// same key again, and the locally valid token can restore the paid tier there.
    /// </summary>
    private void DowngradeToFree(string reason, LicenseFeatures? serverFeatures = null)
    {
        _log.Info("[License] Downgrading to FREE: " + reason);
        Tier = LicenseTier.FREE;
        // Server-provided free features take priority. Without them the built-in free set applies.
        Features = serverFeatures ?? LicenseFeatures.Free;
        CurrentPackageSlug = "free";
        CurrentPackageName = "Free";
        IsActivated = false;
        StopTimers();
        SaveLocalData();
        LicenseDowngraded?.Invoke(this, reason);
    }

    // ── Timer management ──

    private void StartTimers()
    {
        // Existing timers are always stopped first, so each call restarts the hourly heartbeat
        // countdown from zero.
        StopTimers();

        // The FREE tier gets no timers at all, so neither heartbeats nor runtime counting happen.
        if (Tier == LicenseTier.FREE)
        {
            _log.Info("[License] FREE tier — heartbeat timer not started");
            return;
        }

        // Heartbeat timer — every 1 hour
        _heartbeatTimer = new System.Timers.Timer(HeartbeatInterval * 1000);
        // An async void handler. SendHeartbeatAsync catches its own exceptions, so none escape
        // onto the timer thread.
        _heartbeatTimer.Elapsed += async (_, _) => await SendHeartbeatAsync();
        _heartbeatTimer.AutoReset = true;
        _heartbeatTimer.Start();

        // Runtime counter — every 1 minute
        // Accumulates app uptime since last heartbeat. Fed to that heartbeat then reset.
        _runtimeTimer = new System.Timers.Timer(RuntimeCounterInterval * 1000);
        // Adds 60 per tick. After one hour the counter holds 3540 or 3600, depending on whether
        // the 60th tick lands before the heartbeat.
        _runtimeTimer.Elapsed += (_, _) => _runtimeSeconds += (int)RuntimeCounterInterval;
        _runtimeTimer.AutoReset = true;
        _runtimeTimer.Start();

        _log.Info($"[License] Timers started (heartbeat={HeartbeatInterval}s, runtime counter={RuntimeCounterInterval}s)");
    }

    /// <summary>
    /// Fields are nulled after disposal, so repeated calls and later null-conditional calls do
    /// nothing.
    /// </summary>
    private void StopTimers()
    {
        _heartbeatTimer?.Stop();
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;

        _runtimeTimer?.Stop();
        _runtimeTimer?.Dispose();
        _runtimeTimer = null;
    }

    // ── JWT local verification ──

    private bool ValidateJWTLocally(string token)
    {
        // The checks run in order: three parts, RS256 signature, decodable payload, expiry, then
        // machine id. Claims are applied to Tier, Features and the package only after all of them
        // pass.
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            _log.Info($"[License] JWT: invalid structure (expected 3 parts, got {parts.Length})");
            return false;
        }

        // Verify RSA signature
        if (!VerifyJWTSignature(parts[0], parts[1], parts[2]))
        {
            _log.Warning("[License] JWT: RSA signature verification FAILED — token rejected");
            return false;
        }

        // The payload is decoded only after the signature check passes, so the claims below come
        // from data that matched the public key.
        Dictionary<string, object?>? payload;
        try
        {
            var payloadData = Base64UrlDecode(parts[1]);
            if (payloadData == null)
            {
                _log.Info("[License] JWT: failed to decode payload (base64)");
                return false;
            }

            // Deserializing into object values yields JsonElement instances, which is why every
            // claim below is pattern-matched as JsonElement.
            payload = JsonSerializer.Deserialize<Dictionary<string, object?>>(payloadData);
            if (payload == null)
            {
                _log.Info("[License] JWT: failed to parse payload JSON");
                return false;
            }
        }
        catch (Exception ex)
        {
            _log.Info($"[License] JWT: failed to decode payload: {ex.Message}");
            return false;
        }

        // Check expiry
        if (payload.TryGetValue("exp", out var expVal) && expVal is JsonElement el)
        {
            // A token with no exp claim, or a non-numeric one, passes this step and is not treated
            // as expired.
            if (el.TryGetDouble(out var exp))
            {
                // The cast truncates any fractional seconds before the Unix-seconds conversion to
                // UTC.
                var expDate = DateTimeOffset.FromUnixTimeSeconds((long)exp).UtcDateTime;
                if (expDate < DateTime.UtcNow)
                {
                    _log.Info($"[License] JWT: token expired at {expDate}");
                    return false;
                }
            }
        }

        // Check machine_id
        if (payload.TryGetValue("machine_id", out var payloadMachineIdVal) && payloadMachineIdVal is JsonElement machineIdEl)
        {
            // Only a string claim that differs from this machine's id rejects the token. A token
            // without machine_id is accepted.
            if (machineIdEl.GetString() is { } tokenMachineId && tokenMachineId != _machineId)
            {
                _log.Info("[License] JWT: machine_id mismatch");
                return false;
            }
        }

        // Extract tier
        if (payload.TryGetValue("tier", out var tierVal) && tierVal is JsonElement tierEl)
        {
            // A tier claim that does not parse leaves the current tier in place rather than
            // failing validation.
            if (tierEl.GetString() is { } tierStr
                && Enum.TryParse<LicenseTier>(tierStr, ignoreCase: true, out var tier))
                Tier = tier;
        }

        // Extract features from JWT claims
        if (payload.TryGetValue("features", out var featuresVal) && featuresVal is JsonElement featuresEl)
        {
            // Features are applied only from an object claim, converted into plain .NET values for
            // FromDictionary.
            if (featuresEl.ValueKind == JsonValueKind.Object)
                Features = LicenseFeatures.FromDictionary(JsonElementToDictionary(featuresEl));
        }

        // Extract package slug from JWT claims
        if (payload.TryGetValue("package", out var packageVal) && packageVal is JsonElement packageEl)
        {
            // Package claims are applied only when they are strings. A missing claim keeps the
            // current slug.
            if (packageEl.ValueKind == JsonValueKind.String)
                CurrentPackageSlug = packageEl.GetString();
        }

        // Extract package name from JWT claims
        if (payload.TryGetValue("package_name", out var packageNameVal) && packageNameVal is JsonElement packageNameEl)
        {
            if (packageNameEl.ValueKind == JsonValueKind.String)
                CurrentPackageName = packageNameEl.GetString();
        }

        _log.Info("[License] JWT: local validation passed");
        return true;
    }

    /// <summary>
    /// Verify RSA-SHA256 signature on a JWT token over the "header.payload" bytes.
    /// </summary>
    private bool VerifyJWTSignature(string headerB64, string payloadB64, string signatureB64)
    {
        // Any exception while checking the header or the signature ends as false, so the caller
        // sees a plain rejection.
        try
        {
            // Check algorithm in header
            var headerData = Base64UrlDecode(headerB64);
            if (headerData == null) return false;

            var header = JsonSerializer.Deserialize<Dictionary<string, object?>>(headerData);
            if (header == null) return false;

            // Only RS256 with exact, case-sensitive spelling passes, so "none", HS256 or "rs256"
            // are rejected before the key is used.
            if (!header.TryGetValue("alg", out var algVal) || algVal is not JsonElement algEl
                || algEl.GetString() is not { } alg || !string.Equals(alg, "RS256", StringComparison.Ordinal))
            {
                _log.Warning($"[License] JWT: unsupported alg '{(algVal as JsonElement?)?.GetString() ?? "null"}' — only RS256 accepted");
                return false;
            }

            // Decode signature
            var signatureData = Base64UrlDecode(signatureB64);
            if (signatureData == null) return false;

            // Data to verify: "header.payload" as ASCII bytes
            var dataToVerify = Encoding.ASCII.GetBytes(headerB64 + "." + payloadB64);

            // Verify RSA-SHA256 signature
            var rsa = GetRsaPublicKey();
            // RS256 means PKCS#1 v1.5 padding over a SHA-256 digest, checked against the embedded
            // public key.
            return rsa.VerifyData(dataToVerify, signatureData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex)
        {
            _log.Warning($"[License] JWT signature verification error: {ex.Message}");
            return false;
        }
    }

    // ── Base64url decode ──

    private static byte[]? Base64UrlDecode(string input)
    {
        // Base64url → standard base64 (replace url-safe characters, add padding)
        var standard = input.Replace('-', '+').Replace('_', '/');
        // The length modulo 4 decides the padding. A length of 22 gets "==" and 23 gets "=". A
        // length of 21 gets "===", which Convert.FromBase64String rejects, so the method returns
        // null.
        var pad = standard.Length % 4;
        if (pad > 0)
            standard += new string('=', 4 - pad);

        try
        {
            return Convert.FromBase64String(standard);
        }
        catch
        {
            // Every decoding failure becomes null, which callers treat as an invalid token.
            return null;
        }
    }

    // ── HTTP client ──

    private async Task<Dictionary<string, object?>> ApiRequestAsync(
        string endpoint,
        string method,
        Dictionary<string, object?>? body = null)
    {
        // Endpoints are paths appended to ServerBaseURL, and the method string becomes an
        // HttpMethod.
        var url = ServerBaseURL + endpoint;

        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (body is not null)
        {
            // The body dictionary is serialized with default options, so its keys go out exactly
            // as written, such as "license_key".
            var jsonContent = JsonSerializer.Serialize(body);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage httpResponse;
        try
        {
            // HttpClient reports its timeout as TaskCanceledException and connection failures as
            // HttpRequestException. Both become LicenseAPIError with status 0 and no body.
            httpResponse = await _httpClient.SendAsync(request);
        }
        catch (TaskCanceledException)
        {
            throw new LicenseAPIError("TIMEOUT", "Request timed out", 0, null);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseAPIError("NETWORK", "Network error: " + ex.Message, 0, null);
        }

        // The body is read for every status, so error replies can still supply code and message.
        var responseText = await httpResponse.Content.ReadAsStringAsync();
        Dictionary<string, object?>? parsed;
        try
        {
            // Non-JSON text or a JSON array cannot become a dictionary and throws, which is
            // reported as PARSE_ERROR with the HTTP status.
            parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(responseText);
        }
        catch
        {
            throw new LicenseAPIError("PARSE_ERROR", "Failed to parse response", (int)httpResponse.StatusCode, null);
        }

        // A literal JSON null deserializes to null and is reported as an empty response.
        if (parsed == null)
            throw new LicenseAPIError("PARSE_ERROR", "Empty response", (int)httpResponse.StatusCode, null);

        // Check if server returned an error object
        if ((int)httpResponse.StatusCode >= 400)
        {
            // For example, a 409 reply with {"code":"NO_FREE_SLOTS"} throws that code with the
            // parsed body attached, while a 500 without a code field becomes HTTP_500. Responses
            // below 400 are returned for the caller to inspect their status field.
            var code = GetJsonString(parsed, "code") ?? $"HTTP_{(int)httpResponse.StatusCode}";
            var message = GetJsonString(parsed, "message") ?? $"Server error ({(int)httpResponse.StatusCode})";
            throw new LicenseAPIError(code, message, (int)httpResponse.StatusCode, parsed);
        }

        return parsed;
    }

    // ── Packages API ──

    /// <summary>
    /// Fetch available packages & feature groups from the server.
    /// Uses ETag for efficiency — sends If-None-Match, server returns 304 if unchanged.
    /// </summary>
    public async Task FetchPackagesAsync(bool force = false)
    {
        // Skip if cache is fresh (within interval)
        if (!force && _lastPackagesFetch.HasValue)
        {
            // A fetch 40 minutes ago gives 2400 seconds, which is under 3600, so the call returns
            // without a request. Passing force skips this check.
            var elapsed = (DateTime.UtcNow - _lastPackagesFetch.Value).TotalSeconds;
            if (elapsed < PackagesCacheInterval)
            {
                _log.Info("[License] Packages cache still fresh, skipping fetch");
                return;
            }
        }

        IsLoadingPackages = true;
        try
        {
            var url = ServerBaseURL + "/api/license/packages";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Conditional GET: send ETag, get 304 if unchanged
            if (!string.IsNullOrEmpty(_packagesETag))
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue($"\"{_packagesETag}\"", isWeak: true));

            var httpResponse = await _httpClient.SendAsync(request);

            if (httpResponse.StatusCode == HttpStatusCode.NotModified)
            {
                // A 304 counts as fresh data, so the one-hour cache window restarts without
                // changing the lists.
                _lastPackagesFetch = DateTime.UtcNow;
                _log.Info("[License] Packages not modified (304), using cached list");
                return;
            }

            if (!httpResponse.IsSuccessStatusCode)
            {
                // A failed status leaves _lastPackagesFetch unchanged, so the next call tries
                // again instead of waiting out the cache window.
                _log.Warning($"[License] Packages fetch failed: HTTP {(int)httpResponse.StatusCode}");
                return;
            }

            // Update ETag from response
            var etag = httpResponse.Headers.ETag?.Tag;
            // The server's quotes are trimmed, so the value can be re-quoted when the conditional
            // request is built.
            if (etag != null)
                _packagesETag = etag.Trim('"');

            var responseText = await httpResponse.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(responseText);

            // Parse packages
            var packages = new List<LicensePackage>();
            // The list is read from a "packages" array first, then from a "data" array. If neither
            // is present, the packages list becomes empty.
            if (doc.RootElement.TryGetProperty("packages", out var pkgArray) && pkgArray.ValueKind == JsonValueKind.Array)
            {
                packages = ParsePackages(pkgArray);
            }
            else if (doc.RootElement.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Array)
            {
                packages = ParsePackages(dataElement);
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                packages = ParsePackages(doc.RootElement);
            }

            // The assignment happens even when the list is empty, so a response without packages
            // clears the previous list.
            AvailablePackages = packages;

            // Parse feature groups
            var featureGroups = new List<LicenseFeatureGroup>();
            if (doc.RootElement.TryGetProperty("feature_groups", out var fgArray) && fgArray.ValueKind == JsonValueKind.Array)
            {
                // Only object entries that LicenseFeatureGroup.FromDictionary accepts are kept.
                // Other entries are skipped silently.
                foreach (var groupEl in fgArray.EnumerateArray())
                {
                    if (groupEl.ValueKind == JsonValueKind.Object)
                    {
                        var groupDict = JsonElementToDictionary(groupEl);
                        var group = LicenseFeatureGroup.FromDictionary(groupDict);
                        if (group != null)
                            featureGroups.Add(group);
                    }
                }
                // Sorted in ascending SortOrder. List.Sort is not stable, so groups with equal
                // SortOrder may come out in any order.
                featureGroups.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            }

            AvailableFeatureGroups = featureGroups;

            // The cache timestamp is set only after a full response has been parsed and applied.
            _lastPackagesFetch = DateTime.UtcNow;
            _log.Info($"[License] Fetched {packages.Count} packages, {featureGroups.Count} feature groups");
        }
        catch (Exception ex)
        {
            _log.Warning($"[License] Packages fetch error: {ex.Message}");
        }
        finally
        {
            IsLoadingPackages = false;
        }
    }

    // ── Computed properties for Settings UI ──

    private static string MapErrorMessage(string code, string message)
    {
        // Unknown codes, including TIMEOUT, NETWORK and HTTP_nnn, fall through to the message the
        // server or ApiRequestAsync supplied.
        return code switch
        {
            "INVALID_KEY" => "Invalid license key. Check the key and try again.",
            "DISABLED" => "License has been disabled. Contact technical support.",
            "EXPIRED" => "License has expired. Contact us for renewal.",
            "MAX_ACTIVATIONS" => "Activation limit reached. Deactivate on another device or contact support.",
            "NO_FREE_SLOTS" => "No activation slots available. You can deactivate an inactive activation.",
            "RATE_LIMITED" => "Too many attempts. Wait 60 seconds and try again.",
            "NOT_ACTIVATED" => "License is not activated on this computer.",
            _ => message
        };
    }

    /// <summary>
    /// BP-ABCD-EF23-GH45-JK67 is shown as BP-****-****-GH45-JK67. The prefix is always written as
    /// "BP", and a key that does not split into five parts is returned as it is.
    /// </summary>
    public string MaskedLicenseKey
    {
        get
        {
            if (LicenseKey is not { } key)
                return "—";
            var parts = key.Split('-');
            if (parts.Length != 5)
                return key;
            return $"BP-****-****-{parts[3]}-{parts[4]}";
        }
    }

    /// <summary>
    /// Copyable license key — masked middle, exposing only the
    /// last two segments: ****-****-{seg3}-{seg4}.
    /// </summary>
    public string CopyableMaskedKey
    {
        // The same key gives ****-****-GH45-JK67. A key that does not split into five parts falls
        // back to MaskedLicenseKey.
        get
        {
            if (LicenseKey is not { } key)
                return "—";
            var parts = key.Split('-');
            if (parts.Length != 5)
                return MaskedLicenseKey;
            return $"****-****-{parts[3]}-{parts[4]}";
        }
    }

    /// <summary>
    /// A fixed en-US culture gives an English month name whatever the system locale is, in the form
    /// month name, day, comma, four-digit year.
    /// </summary>
    public string ExpirationText
    {
        get
        {
            if (ExpiresAt is not { } exp)
                return "No expiration";
            return exp.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-US"));
        }
    }

    /// <summary>
    /// With no expiry the license never counts as expired. Otherwise the stored value is compared
    /// with the current UTC time.
    /// </summary>
    public bool IsExpired
    {
        get
        {
            if (ExpiresAt is not { } exp)
                return false;
            return exp < DateTime.UtcNow;
        }
    }

    // ── Key format validation ──

    public static bool IsValidKeyFormat(string key)
    {
        // Matching is exact: lowercase letters or surrounding spaces make the key invalid.
        return LicenseKeyPattern.IsMatch(key);
    }

    // ── Persistence ──

    private void LoadLocalData()
    {
        // Load JWT token from the encrypted store
        var decrypted = _encryption.DecryptData(SecureKey_JwtToken);
        if (decrypted is not null)
            _jwtToken = Encoding.UTF8.GetString(decrypted);

        // Load non-sensitive license data from local file
        if (!File.Exists(_persistencePath))
        {
            _log.Info("[License] No saved license data — starting fresh");
            return;
        }

        try
        {
            var json = File.ReadAllText(_persistencePath);
            // Deserializes into the private persistence class, whose JSON property names set the
            // expected keys.
            var data = JsonSerializer.Deserialize<LicensePersistenceData>(json);
            if (data == null)
                return;

            // The key is restored as stored, without a format check.
            LicenseKey = data.LicenseKey;

            if (data.Tier is { } tierStr
                && Enum.TryParse<LicenseTier>(tierStr, ignoreCase: true, out var tier))
                Tier = tier;

            // Features deserialize straight into LicenseFeatures and go through the setter, so the
            // feature gate is updated too.
            if (data.Features is { } features)
                Features = features;

            if (data.ExpiresAt is { } expStr
                && DateTimeOffset.TryParse(expStr, out var exp))
                ExpiresAt = exp.UtcDateTime;

            if (data.LastVerify is { } verifyStr
                && DateTime.TryParse(verifyStr, out var verify))
                _lastVerify = verify;

            if (data.LastHeartbeat is { } hbStr
                && DateTime.TryParse(hbStr, out var hb))
                _lastHeartbeat = hb;

            AutoProvisioningEnabled = data.AutoProvisioning;
            ProvisioningWsUrl = data.ProvisioningWsUrl;
            CurrentPackageSlug = data.CurrentPackageSlug;
            CurrentPackageName = data.CurrentPackageName;
            CustomerName = data.CustomerName;

            // IsActivated is derived rather than read. A key saved alongside tier FREE, for
            // example after a downgrade, loads as not activated.
            IsActivated = !string.IsNullOrEmpty(LicenseKey) && Tier != LicenseTier.FREE;
            _log.Info($"[License] Loaded local data: tier={Tier}, key={MaskedLicenseKey}, activated={IsActivated}");
        }
        catch (Exception ex)
        {
            // A read or parse error is only logged. Fields assigned before the failure keep the
            // values they already received.
            _log.Error("[License] Failed to load local data: " + ex.Message);
        }
    }

    /// <summary>
    /// The token goes to the encrypted store, or is deleted there when empty, so the store never
    /// keeps a token that memory no longer has.
    /// </summary>
    private void SaveLocalData()
    {
        // Save JWT token via the encrypted store (sensitive)
        if (!string.IsNullOrEmpty(_jwtToken))
            _encryption.EncryptAndSave(Encoding.UTF8.GetBytes(_jwtToken), SecureKey_JwtToken);
        else
            _encryption.DeleteData(SecureKey_JwtToken);

        // Save non-sensitive license data to local file
        try
        {
            // Dates are written in round-trip "O" format, which LoadLocalData parses back.
            var data = new LicensePersistenceData
            {
                LicenseKey = LicenseKey,
                Tier = Tier.ToString(),
                Features = Features,
                ExpiresAt = ExpiresAt?.ToString("O"),
                LastVerify = _lastVerify?.ToString("O"),
                LastHeartbeat = _lastHeartbeat?.ToString("O"),
                AutoProvisioning = AutoProvisioningEnabled,
                ProvisioningWsUrl = ProvisioningWsUrl,
                CurrentPackageSlug = CurrentPackageSlug,
                CurrentPackageName = CurrentPackageName,
                CustomerName = CustomerName
            };

            // WhenWritingNull leaves null fields out of the file, and a missing field reads back
            // as null on load.
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
            // The whole file is rewritten on each call, with the current in-memory state as the
            // only source.
            File.WriteAllText(_persistencePath, json);
        }
        catch (Exception ex)
        {
            _log.Error("[License] Failed to save local data: " + ex.Message);
        }
    }

    /// <summary>
    /// Wipes all local license state.
    /// </summary>
    public void WipeLicenseLocal()
    {
        // A purely local reset. No server request is made, so the server's activation for this
        // machine remains.
        ClearLicenseData();
    }

    /// <summary>
    /// Leaves the slug and name null, so PackageDisplayName falls back to the tier's display name.
    /// No LicenseDowngraded event is raised.
    /// </summary>
    private void ClearLicenseData()
    {
        _log.Info("[License] Clearing all license data");
        Tier = LicenseTier.FREE;
        Features = LicenseFeatures.Free;
        IsActivated = false;
        LicenseKey = null;
        ExpiresAt = null;
        _jwtToken = null;
        CustomerName = null;
        AutoProvisioningEnabled = false;
        ProvisioningWsUrl = null;
        CurrentPackageSlug = null;
        CurrentPackageName = null;
        // Clearing the ETag forces the next keyless poll to download full free features again.
        _freeFeaturesETag = null; // re-poll fresh even if server returns a different ETag
        ActivationError = null;
        StopTimers();

        // Remove JWT from encrypted store
        _encryption.DeleteData(SecureKey_JwtToken);

        // Delete local persistence file
        try
        {
            if (File.Exists(_persistencePath))
                File.Delete(_persistencePath);
        }
        catch (Exception ex)
        {
            _log.Error("[License] Failed to delete persistence file: " + ex.Message);
        }
    }

    // ── JSON helpers ──

    private static string? GetJsonString(Dictionary<string, object?> dict, string key)
    {
        // Strings come back directly and string elements unwrapped. Other values use ToString, so
        // a JSON number 2 gives "2", which Enum.TryParse accepts for a tier.
        if (!dict.TryGetValue(key, out var val) || val is null)
            return null;
        return val as string ?? (val is JsonElement el && el.ValueKind == JsonValueKind.String ? el.GetString() : val.ToString());
    }

    private static object? GetJsonObject(Dictionary<string, object?> dict, string key)
    {
        // Returns the value only when it is a JSON object element or a dictionary. Arrays, strings
        // and numbers under the key count as absent.
        if (!dict.TryGetValue(key, out var val) || val is null)
            return null;
        if (val is JsonElement el && el.ValueKind == JsonValueKind.Object)
            return el;
        return val is Dictionary<string, object?> ? val : null;
    }

    private static JsonElement? GetJsonArray(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var val) || val is null)
            return null;
        // Only a JSON array element is returned, so any other kind gives null and callers skip the
        // array.
        return val is JsonElement el && el.ValueKind == JsonValueKind.Array ? el : null;
    }

    private static bool GetBoolFromDict(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var val) || val is null)
            return false;
        // Only real booleans count. A string "true" or the number 1 reads as false.
        return val switch
        {
            bool b => b,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            _ => false
        };
    }

    /// <summary>
    /// Convert a JsonElement object to a Dictionary, recursively converting
    /// nested values to plain .NET types for FromDictionary().
    /// </summary>
    private static Dictionary<string, object?> JsonElementToDictionary(JsonElement element)
    {
        // Numbers become int when they fit in 32 bits and double otherwise, so 5 gives int 5 while
        // 1.5 and 3000000000 give double. A non-object element returns an empty dictionary.
        var dict = new Dictionary<string, object?>();
        if (element.ValueKind != JsonValueKind.Object)
            return dict;

        foreach (var prop in element.EnumerateObject())
        {
            dict[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.TryGetInt32(out var i) ? (object)i : prop.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Array => ConvertJsonArray(prop.Value),
                JsonValueKind.Object => JsonElementToDictionary(prop.Value),
                _ => null
            };
        }
        return dict;
    }

    /// <summary>
    /// Applies the same value conversions as JsonElementToDictionary, recursing into nested arrays
    /// and objects.
    /// </summary>
    private static List<object?> ConvertJsonArray(JsonElement array)
    {
        var list = new List<object?>();
        foreach (var item in array.EnumerateArray())
        {
            list.Add(item.ValueKind switch
            {
                JsonValueKind.String => item.GetString(),
                JsonValueKind.Number => item.TryGetInt32(out var i) ? (object)i : item.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Object => JsonElementToDictionary(item),
                JsonValueKind.Array => ConvertJsonArray(item),
                _ => null
            });
        }
        return list;
    }

    /// <summary>
    /// An existing dictionary is returned as the same instance. Any other non-element value gives
    /// an empty dictionary, so FromDictionary sees no fields.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(object? obj)
    {
        if (obj is Dictionary<string, object?> dict)
            return dict;
        if (obj is JsonElement el)
            return JsonElementToDictionary(el);
        return new Dictionary<string, object?>();
    }

    // ── Parse helpers ──

    private static List<EvictCandidate> ParseEvictCandidates(JsonElement array)
    {
        // An entry is kept only if it is an object with an integer id and a machine_id property.
        // The other fields are optional and default to null.
        var list = new List<EvictCandidate>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var id)
                && item.TryGetProperty("machine_id", out var midEl))
            {
                list.Add(new EvictCandidate
                {
                    Id = id,
                    MachineId = midEl.GetString() ?? "",
                    MachineName = item.TryGetProperty("machine_name", out var mn) ? mn.GetString() : null,
                    Platform = item.TryGetProperty("platform", out var pl) ? pl.GetString() : null,
                    LastHeartbeatAt = item.TryGetProperty("last_heartbeat_at", out var lhb) ? lhb.GetString() : null,
                    LastIp = item.TryGetProperty("last_ip", out var lip) ? lip.GetString() : null
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Non-object entries, and entries that LicensePackage.FromDictionary returns null for, are
    /// skipped, so the list keeps the server's order minus rejected items.
    /// </summary>
    private static List<LicensePackage> ParsePackages(JsonElement array)
    {
        var list = new List<LicensePackage>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                var dict = JsonElementToDictionary(item);
                var pkg = LicensePackage.FromDictionary(dict);
                if (pkg != null)
                    list.Add(pkg);
            }
        }
        return list;
    }
}
