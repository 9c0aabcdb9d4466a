/*
 * Defines the exception that integrations throw, which carries an IntegrationErrorType alongside
 * its message. An extension maps each error type to a default message, and the single-argument
 * constructor uses that text.
 */
namespace NorroLor.Services;

public class IntegrationException : Exception
{
    public IntegrationErrorType ErrorType { get; }

    public IntegrationException(IntegrationErrorType type)
        : base(type.ToMessage())
    {
        ErrorType = type;
    }

    public IntegrationException(IntegrationErrorType type, string message)
        : base(message)
    {
        ErrorType = type;
    }
}

public static class IntegrationErrorTypeExtensions
{
    /// <summary>
    /// Any value without its own arm yields "Unknown integration error".
    /// </summary>
    public static string ToMessage(this IntegrationErrorType type) => type switch
    {
        IntegrationErrorType.InvalidURL => "Invalid URL — must include http:// or https://",
        IntegrationErrorType.InvalidResponse => "Invalid response from server",
        IntegrationErrorType.HttpError => "HTTP error",
        IntegrationErrorType.AuthenticationFailed => "Authentication failed — check username/password",
        IntegrationErrorType.NotConnected => "Not connected",
        IntegrationErrorType.NotImplemented => "Not implemented",
        IntegrationErrorType.ActionFailed => "Action failed",
        IntegrationErrorType.SessionExpired => "Session expired",
        _ => "Unknown integration error"
    };
}
