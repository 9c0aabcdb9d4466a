using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// A CRM or helpdesk connection (HubSpot, Odoo, Custom API, …) held by IntegrationService.
/// </summary>
public interface IIntegration
{
    IntegrationConfig Config { get; }
    Task ConnectAsync();
    void Disconnect();
    Task<bool> TestConnectionAsync();
    Task<IntegrationData?> LookupContactAsync(string phoneNumber);
    Task LogCallAsync(string phoneNumber, string direction, int duration, string notes);
    Task<string?> CreateTicketAsync(string phoneNumber, string subject, string description);
}

/// <summary>
/// Kind of failure carried by an IntegrationException; ToMessage gives its text.
/// </summary>
public enum IntegrationErrorType
{
    InvalidURL,
    InvalidResponse,
    HttpError,
    AuthenticationFailed,
    NotConnected,
    NotImplemented,
    ActionFailed,
    SessionExpired
}
