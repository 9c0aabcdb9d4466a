/*
 * Carries the outcome of a consume operation, with optional details.
 */
namespace NorroLor.Services;

public sealed class ConsumeResult
{
    public ConsumeOutcome Outcome { get; init; }
    public string? Extension { get; init; }
    public string? LicenseTierName { get; init; }
    public string? Message { get; init; }
}
