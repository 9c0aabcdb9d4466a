/*
 * Sends SMS and WhatsApp messages through SMSWapiService against a local gateway stub, then
 * fetches conversations and plan quota. It also checks LastError around the sending state and the
 * preferred SIM. Gateway sets the static base URL, so it must run before Client builds the service
 * chain of settings, feature gate, licence and usage stats. The stub is created with a 500 SMS and
 * 300 WhatsApp quota.
 */
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.Stubs.Servers;
using Xunit;

namespace NorroLor.Tests;

/// SMS / WhatsApp messages and plan quota through SMSWapiService, against the local SMSwapi replacement.
[Collection("AppData")]
public class MessagingSmsWapiTests
{
    [Theory]
    [InlineData(MessageChannel.SMS, "sms_send")]
    [InlineData(MessageChannel.WhatsApp, "wa_send")]
    public async Task Send_RefusesEmpty_StoresMessage_FetchesConversationAndQuota(MessageChannel channel, string usageKey)
    {
        using var server = Gateway();
        using var sms = Client(new SMSWapiSettings { ApiSecret = "api-secret", DefaultDeviceId = "dev-1", DefaultWhatsAppAccount = "wa-1" });
        var number = "07" + Random.Shared.Next(10_000_000, 99_999_999);
        // Picks the send method by channel so one theory covers both SMS and WhatsApp.
        Task<(bool success, int messageId, string? error)> Send(string text) => channel == MessageChannel.SMS
            ? sms.SendSMSAsync(number, text) : sms.SendWhatsAppAsync(number, text);

        // An empty message is refused before anything reaches the gateway. That is why the quota
        // below counts only one use.
        Assert.Equal((false, "Message cannot be empty."), ((await Send("")).success, (await Send("")).error));
        await sms.SendMessageTrackedAsync(channel, number, "Hello from NorroLor", "dev-1", 1, "wa-1");
        // The reply comes from the international form of the number, on the device for SMS or the
        // WhatsApp account otherwise.
        server.Receive("+4" + number, "Thanks, got it", channel == MessageChannel.SMS ? "dev-1" : "wa-1", channel == MessageChannel.WhatsApp);
        await sms.FetchAllMessagesAsync();

        // The outgoing 07 number and the incoming +407 number must land in one conversation, keyed
        // by the number without its leading 0.
        var conversation = Assert.Single(sms.Conversations, c => c.Phone == number[1..]);
        Assert.Equal(new[] { (SMSDirection.Received, "Thanks, got it"), (SMSDirection.Sent, "Hello from NorroLor") },
            conversation.Messages.Select(m => (m.Direction, m.Message)).OrderBy(m => m.Direction == SMSDirection.Sent));
        Assert.All(conversation.Messages, m => Assert.Equal(channel, m.Channel));

        Assert.True(await sms.FetchSubscriptionAsync());
        Assert.Equal("Business", sms.Subscription!.Name);
        var usage = Assert.Single(sms.Subscription.Usage, u => u.Name == usageKey);
        // Used is 1 from the single tracked send. Limit is the plan's quota for the channel.
        Assert.Equal((1, channel == MessageChannel.SMS ? 500 : 300), (usage.Used, usage.Limit));
    }

    [Fact]
    public async Task A_refused_send_sets_LastError_before_sending_ends_and_an_accepted_one_clears_it()
    {
        using var server = Gateway();
        // dev-gone is unknown to the stub, so the first send is refused.
        using var sms = Client(new SMSWapiSettings { ApiSecret = "api-secret", DefaultDeviceId = "dev-gone" });
        string? errorWhenSendingEnded = null;
        // Captures LastError at the moment IsSending turns false. This proves the error is already
        // set when sending ends.
        sms.IsSendingChanged += () => { if (!sms.IsSending) errorWhenSendingEnded = sms.LastError; };

        var (_, _, error) = await sms.SendSMSAsync("0712345678", "Hello");

        Assert.Equal("SMSWapi: Invalid device or SIM slot!", error);
        Assert.Equal(error, errorWhenSendingEnded);
        Assert.True((await sms.SendSMSAsync("0712345678", "Hello", deviceId: "dev-1")).success);
        // An accepted send clears the error left by the refused one.
        Assert.Null(sms.LastError);
    }

    [Fact]
    public async Task The_default_SIM_is_preferred_until_an_SMS_goes_out_on_another()
    {
        using var server = Gateway();
        using var sms = Client(new SMSWapiSettings { ApiSecret = "api-secret", DefaultDeviceId = "dev-1", DefaultSim = 2 });

        Assert.Equal(2, sms.PreferredSim());
        Assert.True((await sms.SendSMSAsync("0712345678", "Hello", sim: 1)).success);
        // Sending on SIM 1 makes it the preferred SIM over the configured default of 2.
        Assert.Equal(1, sms.PreferredSim());
    }

    private static SmsWapiServer Gateway()
    {
        var server = new SmsWapiServer("api-secret", "Business", smsLimit: 500, waLimit: 300);
        server.AddDevice("dev-1", "Office phone", "Google");
        server.AddWhatsAppAccount("wa-1", "+40700000001");
        SMSWapiService.BaseURL = server.ApiUrl;
        return server;
    }

    private static SMSWapiService Client(SMSWapiSettings config)
    {
        var log = new LogService();
        var enc = new EncryptionService(log);
        var settings = new SettingsService(log, enc);
        var gate = new FeatureGateService(log, settings);
        var sms = new SMSWapiService(log, settings, gate, new UsageStatsService(log, enc, new LicenseService(log, enc, gate)));
        sms.Configure(config);
        return sms;
    }
}
