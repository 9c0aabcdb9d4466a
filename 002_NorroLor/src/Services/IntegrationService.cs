/*
 * Holds the connected external integrations, keyed by config Id, and fans each operation out to
 * all of them. InitializeIntegrationAsync builds an integration through CreateIntegration,
 * connects it, and records an IntegrationStatus on success or failure. Only connected integrations
 * join the active set used by lookups, call logging, ticket creation and custom events. Lookups
 * run in parallel and collect results by integration name. Logging and ticket creation go one
 * integration at a time, and each failure is logged and skipped.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// The connection outcome for one config. Error holds the exception message when connecting failed,
/// and nothing in this service sets LastSync.
/// </summary>
public class IntegrationStatus
{
    public Guid Id { get; set; }
    public bool Connected { get; set; }
    public string? Error { get; set; }
    public DateTime? LastSync { get; set; }

    public IntegrationStatus(Guid id, bool connected, string? error = null)
    {
        Id = id;
        Connected = connected;
        Error = error;
    }
}

public class IntegrationService
{
    /// <summary>
    /// Holds only integrations whose ConnectAsync completed. _integrationStatuses also keeps failed
    /// ones, so the two dictionaries can differ in keys.
    /// </summary>
    private readonly Dictionary<Guid, IIntegration> _activeIntegrations = new();
    private readonly Dictionary<Guid, IntegrationStatus> _integrationStatuses = new();
    private readonly LogService _log;
    private readonly SettingsService _settings;

    public IReadOnlyDictionary<Guid, IIntegration> ActiveIntegrations => _activeIntegrations;
    public IReadOnlyDictionary<Guid, IntegrationStatus> IntegrationStatuses => _integrationStatuses;

    public event Action<IntegrationData>? IntegrationDataReceived;
    public event Action<string, string>? IntegrationError;

    public IntegrationService(LogService log, SettingsService settings)
    {
        _log = log;
        _settings = settings;
    }

    // MARK: - Integration Lifecycle

    public async Task InitializeIntegrationAsync(IntegrationConfig config)
    {
        // Disabled and coming-soon configs are skipped without creating a status entry.
        if (!config.Enabled) return;
        if (config.Type.IsComingSoon()) return;

        // This call sits outside the try, so an unknown type throws to the caller instead of being
        // recorded as a failed status.
        var integration = CreateIntegration(config);

        try
        {
            await integration.ConnectAsync();
            // Initializing the same Id again overwrites both of its entries.
            _activeIntegrations[config.Id] = integration;
            _integrationStatuses[config.Id] = new IntegrationStatus(config.Id, true);
            _log.Info($"[IntegrationService] Integration connected: {config.Name}");
        }
        catch (Exception ex)
        {
            // A failed connect keeps the integration out of the active set. Listeners receive the
            // config name and the error message.
            _integrationStatuses[config.Id] = new IntegrationStatus(config.Id, false, ex.Message);
            _log.Error($"[IntegrationService] Integration failed: {config.Name} — {ex.Message}");
            IntegrationError?.Invoke(config.Name, ex.Message);
        }
    }

    public void ShutdownIntegration(Guid configId)
    {
        if (_activeIntegrations.TryGetValue(configId, out var integration))
        {
            integration.Disconnect();
            _activeIntegrations.Remove(configId);
        }
        // The status is removed even when no active integration existed, as after a failed
        // connect.
        _integrationStatuses.Remove(configId);
    }

    public void ShutdownAll()
    {
        foreach (var (_, integration) in _activeIntegrations)
            integration.Disconnect();
        _activeIntegrations.Clear();
        _integrationStatuses.Clear();
        _log.Info("[IntegrationService] All integrations shut down");
    }

    // MARK: - Lookup

    public async Task<Dictionary<string, IntegrationData>> LookupCallerAsync(string phoneNumber)
    {
        var results = new Dictionary<string, IntegrationData>();

        _log.Info($"[IntegrationService] lookupCaller called for: {phoneNumber}");
        _log.Info($"[IntegrationService] Active integrations: {_activeIntegrations.Count}");

        if (_activeIntegrations.Count == 0)
        {
            _log.Info("[IntegrationService] No active integrations configured");
            return results;
        }

        var tasks = new List<Task<(string Name, IntegrationData? Data)>>();

        foreach (var (_, integration) in _activeIntegrations)
        {
            _log.Info($"[IntegrationService] Querying {integration.Config.Name}...");
            // Each lookup runs on the thread pool and catches its own exceptions, so WhenAll below
            // never faults from a lookup and a failing integration contributes null.
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    var data = await integration.LookupContactAsync(phoneNumber);
                    _log.Info($"[IntegrationService] {integration.Config.Name} returned: {data?.CustomerName ?? "null"}");
                    return (integration.Config.Name, data);
                }
                catch (Exception ex)
                {
                    _log.Error($"[IntegrationService] {integration.Config.Name} error: {ex.Message}");
                    return (integration.Config.Name, (IntegrationData?)null);
                }
            }));
        }

        var completed = await Task.WhenAll(tasks);
        // Results arrive in task order, and integrations sharing a config Name overwrite each
        // other, with the later one winning. For example, with three integrations where one throws
        // and one returns null, results ends with one entry and IntegrationDataReceived fires
        // once, after all lookups finish.
        foreach (var (name, data) in completed)
        {
            if (data != null)
            {
                results[name] = data;
                IntegrationDataReceived?.Invoke(data);
            }
        }

        _log.Info($"[IntegrationService] Total results: {results.Count}");
        return results;
    }

    // MARK: - Call Logging

    public async Task LogCallAsync(string phoneNumber, string direction, int duration, string notes)
    {
        // Integrations are awaited one after another, and a failure in one does not stop the rest.
        foreach (var integration in _activeIntegrations.Values)
        {
            try
            {
                await integration.LogCallAsync(phoneNumber, direction, duration, notes);
            }
            catch (Exception ex)
            {
                _log.Error($"[IntegrationService] LogCall failed for {integration.Config.Name}: {ex.Message}");
            }
        }
    }

    public void PushCustomApiEvent(string eventName, ActiveCall call,
        int? durationSeconds = null, CallInfo? pbxInfo = null, string? accountExtension = null)
    {
        // Targets come from the enabled Custom configs in settings. Only those also present in the
        // active set are sent to.
        var customConfigs = _settings.Integrations
            .Where(c => c.Enabled && c.Type == IntegrationType.Custom)
            .ToList();
        if (customConfigs.Count == 0) return;

        var metadata = new Dictionary<string, object?>();
        // caller_name is omitted when the display name only repeats the remote address.
        if (!string.IsNullOrEmpty(call.DisplayName) && call.DisplayName != call.RemoteAddress)
            metadata["caller_name"] = call.DisplayName;
        if (!string.IsNullOrEmpty(accountExtension))
            metadata["account_extension"] = accountExtension;
        if (pbxInfo != null)
        {
            if (!string.IsNullOrEmpty(pbxInfo.DidNumber))       metadata["did_number"] = pbxInfo.DidNumber;
            if (!string.IsNullOrEmpty(pbxInfo.DidDescription))  metadata["did_label"] = pbxInfo.DidDescription;
            if (!string.IsNullOrEmpty(pbxInfo.QueueName))       metadata["queue_name"] = pbxInfo.QueueName;
            if (pbxInfo.TotalWaitTime.HasValue)                 metadata["queue_wait_seconds"] = pbxInfo.TotalWaitTime.Value;
            if (!string.IsNullOrEmpty(pbxInfo.IvrSelection))    metadata["ivr_path"] = pbxInfo.IvrSelection;
        }

        // Every direction other than Incoming is sent as "outgoing".
        var direction = call.Direction == CallDirection.Incoming ? "incoming" : "outgoing";

        foreach (var cfg in customConfigs)
        {
            if (!_activeIntegrations.TryGetValue(cfg.Id, out var ig)) continue;
            if (ig is CustomAPIIntegration customIg)
            {
                // Each send gets its own copy of the metadata. The task is discarded, so this
                // method returns without waiting for any send.
                _ = customIg.SendEventAsync(
                    eventName, call.RemoteAddress, direction,
                    durationSeconds, call.Id,
                    new Dictionary<string, object?>(metadata));
            }
        }
    }

    // MARK: - Ticket Creation

    public async Task<Dictionary<string, string>> CreateTicketAsync(string phoneNumber, string subject, string description)
    {
        var results = new Dictionary<string, string>();

        foreach (var (_, integration) in _activeIntegrations)
        {
            try
            {
                var ticketId = await integration.CreateTicketAsync(phoneNumber, subject, description);
                // A null ticket id is skipped, and results map each config Name to its ticket id.
                if (ticketId != null)
                    results[integration.Config.Name] = ticketId;
            }
            catch (Exception ex)
            {
                _log.Error($"[IntegrationService] CreateTicket failed for {integration.Config.Name}: {ex.Message}");
            }
        }

        return results;
    }

    // MARK: - Test Integration (before activating)

    public async Task<(bool Success, string Message)> TestIntegrationAsync(IntegrationConfig config)
    {
        // The test instance is never added to the active set and is disconnected on both the
        // success and failure paths. An unknown type throws here, outside the try.
        var testIntegration = CreateIntegration(config);
        try
        {
            await testIntegration.ConnectAsync();
            bool success = await testIntegration.TestConnectionAsync();
            testIntegration.Disconnect();
            return success
                ? (true, "Connection successful")
                : (false, "Connection test returned false");
        }
        catch (Exception ex)
        {
            testIntegration.Disconnect();
            return (false, ex.Message);
        }
    }

    // MARK: - Factory

    private IIntegration CreateIntegration(IntegrationConfig config)
    {
        // An unknown type throws IntegrationException with ActionFailed and a message naming the
        // type.
        return config.Type switch
        {
            IntegrationType.Odoo => new OdooIntegration(config, _log),
            IntegrationType.HubSpot => new HubSpotIntegration(config, _log),
            IntegrationType.Salesforce => new SalesforceIntegration(config, _log),
            IntegrationType.Zoho => new ZohoIntegration(config, _log),
            IntegrationType.Custom => new CustomAPIIntegration(config, _log),
            _ => throw new IntegrationException(IntegrationErrorType.ActionFailed, $"Unknown integration type: {config.Type}")
        };
    }
}
