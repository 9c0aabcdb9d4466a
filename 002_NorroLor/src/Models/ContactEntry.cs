namespace NorroLor.Models;

/// <summary>
/// One row of the contacts list, built from a ContactsService.ContactResult.
/// </summary>
public class ContactEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? Email { get; set; }
    public string? Company { get; set; }
}
