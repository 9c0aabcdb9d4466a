/*
 * Fills the integration contract for Salesforce without contacting any service. ConnectAsync and
 * LogCallAsync complete at once. TestConnectionAsync always reports false, so connection checks
 * see this integration as not connected. Lookups and ticket creation always return null, so
 * callers get no contact data and no ticket id.
 */
using System.Net.Http;
using System.Text.Json;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Salesforce integration.
/// </summary>
public class SalesforceIntegration : BaseHTTPIntegration
{
    public SalesforceIntegration(IntegrationConfig config, LogService log) : base(config, log)
    {
    }

    public override Task ConnectAsync()
    {
        return Task.CompletedTask;
    }

    public override void Disconnect()
    {
        // No-op
    }

    public override Task<bool> TestConnectionAsync()
    {
        // Returns false even right after ConnectAsync succeeds, because no connection state is
        // kept.
        return Task.FromResult(false);
    }

    public override Task<IntegrationData?> LookupContactAsync(string phoneNumber)
    {
        return Task.FromResult<IntegrationData?>(null);
    }

    public override Task LogCallAsync(string phoneNumber, string direction, int duration, string notes)
    {
        return Task.CompletedTask;
    }

    public override Task<string?> CreateTicketAsync(string phoneNumber, string subject, string description)
    {
        return Task.FromResult<string?>(null);
    }
}
