/*
 * Checks caller-ID lookup through ContactsService against three sources: contacts added, edited
 * and removed by hand, rows imported from a semicolon-separated file, and a remote phonebook
 * served by a local stub in JSON, XML or CSV form. Each check uses fresh random national numbers
 * so saved contacts from other runs cannot answer. A second ContactsService is created to show
 * that changes are persisted to storage and not only held in memory.
 */
using NorroLor.Services;
using NorroLor.Stubs.Servers;
using Xunit;

namespace NorroLor.Tests;

/// Local address book, CSV import and remote phonebook through ContactsService (caller-ID lookup).
[Collection("AppData")]
public class ContactsPhonebookTests
{
    private static readonly LogService Log = new();

    /// A national number no other test or saved contact is likely to hold.
    private static string NewNumber() => "07" + Random.Shared.Next(10_000_000, 99_999_999);

    [Fact]
    public void AddEditDelete_CallerIdFollowsEachChange()
    {
        var cs = new ContactsService(Log);
        var number = NewNumber();
        // The same contact must be found by its national form and by its international form, for
        // example 0712345678 and +40712345678.
        var forms = new[] { number, "+4" + number };
        var entry = new LocalContactEntry { Name = "Ana Pop", PhoneNumbers = { number } };
        cs.AddContact(entry);
        try
        {
            Assert.All(forms, n => Assert.Equal("Ana Pop", cs.LookupContact(n)?.Name));

            cs.UpdateContact(new LocalContactEntry { Id = entry.Id, Name = "Ana Ionescu", PhoneNumbers = { number } });
            Assert.All(forms, n => Assert.Equal("Ana Ionescu", cs.LookupContact(n)?.Name));
            // A new instance reloads from storage, so this proves the edit was saved.
            Assert.Equal("Ana Ionescu", new ContactsService(Log).LookupContact(number)?.Name);
        }
        finally { cs.RemoveContact(entry.Id); }

        Assert.All(forms, n => Assert.Null(cs.LookupContact(n)));
        Assert.Null(new ContactsService(Log).LookupContact(number));
    }

    [Fact]
    public void CsvImport_AddsEachRowWithItsColumns()
    {
        var cs = new ContactsService(Log);
        var (a, b) = (NewNumber(), NewNumber());
        var file = Path.GetTempFileName();
        // The header row names the columns. The quoted company keeps its inner semicolon as text
        // instead of starting a new column.
        File.WriteAllLines(file, new[] { "Company;Name;Phone", $"Acme;Ana Pop;{a}", $"\"Ion; Dan SRL\";Dan Ion;{b}" });
        try
        {
            // Only the two data rows count. The header is not imported.
            Assert.Equal(2, cs.ImportFromCsv(file));
            var ana = cs.LookupContact(a);
            var dan = cs.LookupContact(b);
            Assert.Equal(("Ana Pop", "Acme"), (ana?.Name, ana?.Company));
            Assert.Equal(("Dan Ion", "Ion; Dan SRL"), (dan?.Name, dan?.Company));
            cs.RemoveContact(ana!.Id);
            cs.RemoveContact(dan!.Id);
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("json")]
    [InlineData("xml")]
    [InlineData("csv")]
    public async Task RemotePhonebook_EachFormatGivesCallerId(string format)
    {
        using var server = new PhonebookServer();
        var number = NewNumber();
        // Stored as "+40 " followed by the number without its leading 0, yet found below by the
        // national form. Lookup therefore matches across formatting and prefix.
        server.Add("Remote Ana", "+40 " + number[1..], "Acme");
        server.Add("Remote Dan", NewNumber());
        var cs = new ContactsService(Log) { RemotePhonebookURL = server.Url + "/phonebook." + format };

        await cs.FetchRemotePhonebookAsync();

        Assert.Equal(2, cs.RemoteContactCount);
        Assert.Equal("Remote Ana", cs.LookupContact(number)?.Name);
    }
}
