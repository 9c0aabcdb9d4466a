/*
 * Runs AMIService against an AmiServer on a loopback port in three cases. In the first, a login
 * succeeds and a played call must come through CurrentCallInfoChanged with its DID, IVR and queue,
 * then clear after hangup. In the second, a wrong secret must throw and leave the service logged
 * out and disconnected. In the third, a TLS server with a self-signed certificate made in the test
 * must be refused before any login.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.Stubs.Servers;
using Xunit;

namespace NorroLor.Tests;

/// AMI PBX data for the call popup through AMIService, against the local AMI replacement.
public class AmiPbxTests
{
    /// <summary>
    /// The password is a parameter so the failed-login test can send a secret the server does not
    /// hold.
    /// </summary>
    private static AMISettings Settings(AmiServer pbx, string secret) => new()
    {
        Enabled = true, Host = "127.0.0.1", Port = pbx.Port, Username = "norrolor", Password = secret, AutoReconnect = false
    };

    [Fact]
    public async Task Connect_PublishesDidIvrAndQueueOfIncomingCall()
    {
        using var pbx = new AmiServer("norrolor", "s3cret");
        using var ami = new AMIService(new LogService());
        await ami.ConnectAsync(Settings(pbx, "s3cret"));
        Assert.True(ami.IsLoggedIn);

        var published = new TaskCompletionSource<AMICallInfo>();
        // The event can also carry null, so only a non-null info completes the task; TrySetResult
        // keeps later publications from throwing on an already completed task.
        ami.CurrentCallInfoChanged += info => { if (info != null) published.TrySetResult(info); };
        var uniqueId = pbx.PlayCall("0721234567", "0215550100", ivrName: "Main Menu", ivrContext: "IVR-3", queue: "sales");

        var call = await published.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((uniqueId, "0721234567", CallDirection.Incoming), (call.UniqueId, call.CallerIdNum, call.Direction));
        Assert.Equal("0215550100", call.DidNumber);
        // The expected pair comes from the Newexten event: the name from its AppData and the path
        // from its Context.
        Assert.Equal(("Main Menu", "IVR-3"), (call.IvrName, call.IvrPath));
        Assert.Equal("sales", call.QueueName);

        pbx.Hangup(uniqueId);
        // Polls up to 50 times at 50 ms, about 2.5 seconds, for the Hangup event to clear the
        // current call.
        for (int i = 0; i < 50 && ami.CurrentCallInfo != null; i++) await Task.Delay(50);
        Assert.Null(ami.CurrentCallInfo);
    }

    [Fact]
    public async Task Login_WithWrongSecret_FailsAndStaysLoggedOut()
    {
        using var pbx = new AmiServer("norrolor", "s3cret");
        using var ami = new AMIService(new LogService());

        var ex = await Assert.ThrowsAsync<AMIException>(() => ami.ConnectAsync(Settings(pbx, "wrong")));

        Assert.Contains("Authentication failed", ex.Message);
        Assert.False(ami.IsLoggedIn);
        Assert.False(ami.IsConnected);
    }

    [Fact]
    public async Task Tls_ToAPbxWhoseCertificateIsNotTrusted_IsRefusedBeforeLogin()
    {
        using var key = RSA.Create(2048);
        // The certificate is valid from a day before to a day after now, so its dates do not cause
        // the refusal.
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var pbx = new AmiServer("norrolor", "s3cret", certificate);
        using var ami = new AMIService(new LogService());
        var settings = Settings(pbx, "s3cret");
        (settings.UseTLS, settings.TlsPort) = (true, pbx.Port);

        await Assert.ThrowsAsync<AuthenticationException>(() => ami.ConnectAsync(settings));

        Assert.False(ami.IsLoggedIn);
    }
}
