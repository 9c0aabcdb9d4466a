namespace NorroLor.Services;

/// <summary>
/// Kind of failure carried by a SIPException.
/// </summary>
public enum SIPErrorType
{
    NotInitialized,
    RegistrationFailed,
    CallFailed,
    NoActiveCall,
    TransferFailed
}
