using System.IO;

namespace NorroLor.Services;

/// <summary>
/// The provisioning token waiting to be consumed, kept in
/// %APPDATA%\NorroLor\pending_provision.token so it survives a lost pipe handoff or a restart.
/// The file holds the token on its first line and the request id on its second; the request id
/// is made once per token, so every retry of the same token sends the same id.
/// </summary>
public static class PendingProvisionToken
{
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor", "pending_provision.token");

    /// <summary>
    /// The one lock every consume holds, from a link or from a code: two exchanges racing on one
    /// token burn it.
    /// </summary>
    public static readonly SemaphoreSlim ConsumeLock = new(1, 1);

    public sealed record Pending(string Token, string RequestId);

    /// <summary>
    /// Written in place rather than by rename: the watcher in App listens for Created/Changed only.
    /// </summary>
    public static void Write(string token)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, token.Trim() + "\n" + Guid.NewGuid().ToString("N") + "\n");
    }

    public static bool Exists() => File.Exists(Path);

    /// <summary>Null when there is no file or it holds no token.</summary>
    public static Pending? TryRead()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var lines = File.ReadAllLines(Path);
            var token = lines.Length > 0 ? lines[0].Trim() : "";
            if (token.Length == 0) return null;
            var requestId = lines.Length > 1 && lines[1].Trim().Length > 0 ? lines[1].Trim() : Guid.NewGuid().ToString("N");
            return new Pending(token, requestId);
        }
        catch (IOException)
        {
            // Still being written by another trigger; the next event reads it.
            return null;
        }
    }

    public static void Delete()
    {
        try { File.Delete(Path); }
        catch (IOException) { }
    }
}
