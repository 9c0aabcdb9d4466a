// Stands in for a remote phonebook file server (the URL ContactsService.RemotePhonebookURL points at):
// renders the entries it holds as /phonebook.json (array of name/phone/company), /phonebook.xml
// (YealinkIPPhoneDirectory-style DirectoryEntry with Name and Telephone) or /phonebook.csv (name,phone,company).
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

namespace NorroLor.Stubs.Servers;

public sealed class PhonebookServer : LocalHttpServer
{
    private readonly List<(string Name, string Phone, string Company)> _entries = new();

    public void Add(string name, string phone, string company = "") { lock (_lock) _entries.Add((name, phone, company)); }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        switch (req.Url!.AbsolutePath)
        {
            case "/phonebook.json":
                ReplyText(res, 200, JsonSerializer.Serialize(_entries.Select(e => new { name = e.Name, phone = e.Phone, company = e.Company })), "application/json");
                break;
            case "/phonebook.xml":
                var xml = new XElement("YealinkIPPhoneDirectory", _entries.Select(e =>
                    new XElement("DirectoryEntry", new XElement("Name", e.Name), new XElement("Telephone", e.Phone))));
                ReplyText(res, 200, new XDocument(new XDeclaration("1.0", "utf-8", null), xml).ToString(), "text/xml");
                break;
            case "/phonebook.csv":
                ReplyText(res, 200, "name,phone,company\r\n" + string.Concat(_entries.Select(e => $"{e.Name},{e.Phone},{e.Company}\r\n")), "text/csv");
                break;
            default:
                ReplyText(res, 404, "not found", "text/plain");
                break;
        }
    }
}
