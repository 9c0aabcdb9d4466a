namespace NorroLor.Services;

/// <summary>
/// How a consume of a provisioning token or code ended (see <see cref="ProvisionConsumeService"/>).
/// </summary>
public enum ConsumeOutcome
{
    Success,
    TokenExpired,
    TokenAlreadyUsed,
    TokenInvalid,
    RateLimited,
    NetworkError,
    ServerError,
    BadRequest,
    JwtRejected,
}
