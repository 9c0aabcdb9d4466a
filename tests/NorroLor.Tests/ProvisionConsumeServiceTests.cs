using System.Net;
using System.Net.Sockets;
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

[Collection("AppData")]
public class ProvisionConsumeServiceTests
{
    private static (ProvisionConsumeService consume, LicenseService license) Create()
    {
        var log = new LogService();
        var encryption = new EncryptionService(log);
        var license = new LicenseService(log, encryption, new FeatureGateService(log, new SettingsService(log, encryption)));
        return (new ProvisionConsumeService(log, license), license);
    }

    [Theory]
    [InlineData(410, "TOKEN_EXPIRED", ConsumeOutcome.TokenExpired)]
    [InlineData(409, "TOKEN_ALREADY_USED", ConsumeOutcome.TokenAlreadyUsed)]
    [InlineData(404, "TOKEN_INVALID", ConsumeOutcome.TokenInvalid)]
    [InlineData(429, "RATE_LIMITED", ConsumeOutcome.RateLimited)]
    [InlineData(400, "TOKEN_EXPIRED", ConsumeOutcome.TokenExpired)]
    [InlineData(410, null, ConsumeOutcome.TokenExpired)]
    [InlineData(503, null, ConsumeOutcome.ServerError)]
    [InlineData(422, "MISSING_FIELD", ConsumeOutcome.BadRequest)]
    public async Task A_refused_link_token_maps_to_its_outcome_and_stays_pending(int status, string? code, ConsumeOutcome expected)
    {
        var reply = code is null ? "<html>down</html>" : $$"""{"code":"{{code}}","message":"refused: {{code}}"}""";
        using var server = new LocalHttpResponder(status, reply);
        LicenseService.ServerBaseURL = server.BaseUrl;
        var (consume, _) = Create();
        PendingProvisionToken.Write("tok-" + status);
        var pending = PendingProvisionToken.TryRead()!;

        var result = await consume.ConsumeAsync(pending.Token, pending.RequestId);

        Assert.Equal(expected, result.Outcome);
        Assert.False(string.IsNullOrEmpty(result.Message));
        Assert.Contains($"\"token\":\"tok-{status}\"", server.LastRequestBody);
        Assert.Contains($"\"request_id\":\"{pending.RequestId}\"", server.LastRequestBody);
        Assert.True(PendingProvisionToken.Exists());
        PendingProvisionToken.Delete();
    }

    [Fact]
    public async Task A_code_whose_licence_token_fails_the_local_checks_is_JwtRejected()
    {
        // A token of the right shape, signed by nobody: the local RS256 check must refuse it.
        const string forged = "eyJhbGciOiJSUzI1NiJ9.eyJ0aWVyIjoiRU5URVJQUklTRSJ9.c2lnbmF0dXJl";
        using var server = new LocalHttpResponder(200,
            $$"""{"license_key":"BP-ABCD-EFGH-JKLM-NPQR","token":"{{forged}}","package_name":"Enterprise","sip_extension":"120"}""");
        LicenseService.ServerBaseURL = server.BaseUrl;
        var (consume, license) = Create();
        var keyBefore = license.LicenseKey;

        var result = await consume.ConnectWithCodeAsync("120-X7K2Q9");

        Assert.Equal(ConsumeOutcome.JwtRejected, result.Outcome);
        Assert.Contains("\"code\":\"120-X7K2Q9\"", server.LastRequestBody);
        Assert.Equal(keyBefore, license.LicenseKey);
    }

    [Fact]
    public async Task An_unreachable_server_is_a_NetworkError()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        LicenseService.ServerBaseURL = $"http://127.0.0.1:{port}";

        var result = await Create().consume.ConnectWithCodeAsync("120-X7K2Q9");

        Assert.Equal(ConsumeOutcome.NetworkError, result.Outcome);
    }

    [Theory]
    [InlineData("120-X7K2Q9", true)]
    [InlineData("  4501-ABC123 ", true)]
    [InlineData("120-x7k2q9", false)]
    [InlineData("120X7K2Q9", false)]
    [InlineData("120-X7K2Q", false)]
    [InlineData("1234567-X7K2Q9", false)]
    [InlineData("BP-ABCD-EFGH-JKLM-NPQR", false)]
    [InlineData("", false)]
    public void Code_recognition_accepts_only_the_administrator_code_shape(string text, bool expected) =>
        Assert.Equal(expected, ProvisionConsumeService.LooksLikeCode(text));
}
