namespace NorroLor.Models;

/// <summary>
/// Busy Lamp Field entry for monitoring an extension's status
/// </summary>
public class BLFEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Extension { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Null when the entry is not tied to a particular SIP account.
    /// </summary>
    public Guid? AccountId { get; set; }
}
