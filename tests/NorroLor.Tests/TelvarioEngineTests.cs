using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Telvario;
using Xunit;
using static Telvario.Telvario;

namespace NorroLor.Tests;

/// <summary>
/// The binding's public calls over the telvario_ffi stand-in, one test a purpose.
/// </summary>
public sealed class TelvarioEngineTests : IDisposable
{
    // The engine's call states, by number.
    private const uint Calling = 1, Incoming = 2, Early = 3, Confirmed = 4, Disconnected = 5;
    private readonly List<nint> _texts = [];
    private readonly ulong _stack = StackCreate(TelvarioStackConfig.Sized());
    private bool _destroyed;

    public void Dispose()
    {
        if (!_destroyed)
            StackDestroy(_stack);
        _texts.ForEach(Marshal.FreeCoTaskMem);
    }

    [Fact]
    public void VersionAndCapabilitiesComeFromTheEngine()
    {
        var version = AbiVersion();
        var capabilities = Capabilities();

        Assert.Equal((AbiVersionMajor, AbiVersionMinor), (version.Major, version.Minor));
        Assert.Equal(CodecCount(), capabilities.CodecCount);
        Assert.NotEqual(0u, capabilities.Features & FeatureDtmf);
        Assert.Equal(new[] { "PCMU", "PCMA", "G722", "opus" }, Enumerable.Range(0, (int)CodecCount()).Select(i => CodecName(CodecAt((nuint)i).Codec)));
    }

    [Fact]
    public void PollHandsEachEventOutOnce()
    {
        var account = AddAccount();
        AccountRegister(_stack, account, 1000);

        var first = Poll(1000);
        var second = Poll(1001);

        var only = Assert.Single(first);
        Assert.Equal((nuint)Marshal.SizeOf<TelvarioEvent>(), only.Size);
        Assert.Equal((_stack, TelvarioEventKind.Registration, "registration"), (only.Stack, only.Kind, EventKindName((uint)only.Kind)));
        Assert.Empty(second);
    }

    [Fact]
    public void RegistrationReportsTheAccountRegisteredWith200()
    {
        var account = AddAccount();

        AccountRegister(_stack, account, 1000);
        var registered = Assert.Single(Poll(1000));
        var state = AccountRegistrationState(_stack, account);
        AccountUnregister(_stack, account, 2000);

        Assert.Equal(account, registered.Account);
        Assert.Equal((uint)TelvarioRegistrationState.Registered, registered.Payload.Registration.State);
        Assert.Equal(200u, registered.Payload.Registration.StatusCode);
        Assert.Equal((uint)TelvarioRegistrationState.Registered, state);
        Assert.Equal((uint)TelvarioRegistrationState.Unregistered, AccountRegistrationState(_stack, account));
    }

    [Fact]
    public void PlacedCallRingsIsAnsweredAndEndsOnHangup()
    {
        var call = PlaceAnsweredCall(out var progress);
        // Event texts live until the next poll.
        var remote = Read(progress[2].Payload.Call.RemoteUri, progress[2].Payload.Call.RemoteUriLen);

        CallHangup(_stack, call, 2000);
        var ended = Assert.Single(Poll(2000));

        Assert.Equal(new[] { (Calling, 0u), (Early, 180u), (Confirmed, 200u) }, progress.Select(e => (e.Payload.Call.State, e.Payload.Call.StatusCode)));
        Assert.All(progress, e => Assert.Equal(call, e.Call));
        Assert.Equal("sip:1001@example.invalid", remote);
        Assert.Equal((Disconnected, 200u, "Normal call clearing"),
            (ended.Payload.Call.State, ended.Payload.Call.EndSip, Read(ended.Payload.Call.EndText, ended.Payload.Call.EndTextLen)));
    }

    [Fact]
    public void LiveCallHoldsSendsDigitsAndIsTransferred()
    {
        var call = PlaceAnsweredCall(out _);

        CallHold(_stack, call, 1300);
        var held = Assert.Single(Poll(1300));
        CallResume(_stack, call, 1400);
        var resumed = Assert.Single(Poll(1400));
        CallSendDtmf(_stack, call, "1234#", 0, 100, 1500);
        var badDigit = Assert.Throws<TelvarioException>(() => CallSendDtmf(_stack, call, "12x", 0, 100, 1500));
        CallTransfer(_stack, call, "sip:200@example.invalid", 1600);
        var transfer = Poll(1600);

        Assert.Equal((TelvarioEventKind.CallMedia, 1u), (held.Kind, held.Payload.Call.HeldHere));
        Assert.Equal(0u, resumed.Payload.Call.HeldHere);
        Assert.Equal((TelvarioStatus.InvalidArgument, "'x' is not a DTMF digit"), (badDigit.Status, badDigit.Message));
        Assert.Equal(new[] { TelvarioEventKind.TransferStatus, TelvarioEventKind.CallState }, transfer.Select(e => e.Kind));
        Assert.Equal("sip:200@example.invalid", Read(transfer[0].Payload.Transfer.Target, transfer[0].Payload.Transfer.TargetLen));
        Assert.Equal(Disconnected, transfer[1].Payload.Call.State);
    }

    [Fact]
    public void PresenceSubscriptionReportsTheWatchedEntity()
    {
        var account = AddAccount();
        var config = TelvarioSubscribeConfig.Sized();
        (config.Target, config.TargetLen) = Text("sip:bob@example.invalid");
        (config.Package, config.PackageLen) = Text("presence");

        var subscription = AccountSubscribe(_stack, account, config, 1000);
        var events = Poll(1000);
        var presence = events[^1].Payload.Presence;
        var entity = Read(presence.Entity, presence.EntityLen);
        SubscriptionEnd(_stack, subscription, 2000);
        var ended = Assert.Single(Poll(2000));

        Assert.Equal(new[] { TelvarioEventKind.SubscriptionState, TelvarioEventKind.PresenceStateChanged }, events.Select(e => e.Kind));
        Assert.Equal(subscription, presence.Subscription);
        Assert.Equal("sip:bob@example.invalid", entity);
        Assert.Equal(subscription, ended.Payload.Subscription.Subscription);
        Assert.NotEqual(events[0].Payload.Subscription.State, ended.Payload.Subscription.State);
    }

    [Fact]
    public void AudioDevicesAreListedWithTheirNames()
    {
        var buffer = new sbyte[256];

        var count = AudioDeviceCount(_stack);
        var (device, nameLen) = AudioDeviceAt(_stack, 0, buffer);
        var tooSmall = Assert.Throws<TelvarioException>(() => AudioDeviceAt(_stack, 0, new sbyte[4]));

        Assert.Equal(1u, (uint)count);
        Assert.Equal("Stand-in audio device", Encoding.UTF8.GetString((byte[])(Array)buffer, 0, (int)nameLen - 1));
        Assert.True(device.InputChannels > 0 && device.OutputChannels > 0 && device.Present == 1);
        Assert.Equal(TelvarioStatus.BufferTooSmall, tooSmall.Status);
    }

    [Fact]
    public void HeaderLookupFindsEachHeaderOfOneNameAndRefusesAMissingOne()
    {
        var message = Encoding.UTF8.GetBytes(
            "INVITE sip:1001@example.invalid SIP/2.0\r\n" +
            "Via: SIP/2.0/UDP 10.0.0.1;branch=z9hG4bK1\r\n" +
            "via:  SIP/2.0/UDP 10.0.0.2;branch=z9hG4bK2 \r\n" +
            "Call-ID: abc@10.0.0.1\r\n" +
            "\r\n" +
            "Via: not a header\r\n");

        var second = MessageHeader(message, "VIA", 1);
        var missing = Assert.Throws<TelvarioException>(() => MessageHeader(message, "Contact", 0));

        Assert.Equal(2u, (uint)MessageHeaderCount(message, "Via"));
        Assert.Equal("SIP/2.0/UDP 10.0.0.2;branch=z9hG4bK2", Encoding.UTF8.GetString(message, (int)second.Offset, (int)second.Length));
        Assert.Equal(0u, (uint)MessageHeaderCount(message, "Contact"));
        Assert.Equal(TelvarioStatus.NotFound, missing.Status);
    }

    [Fact]
    public void AnnouncedCallsAreAnsweredRejectedOrRedirected()
    {
        var account = AddAccount();
        var (_, answered) = AccountAnnounce(_stack, account, "sip:bob@example.invalid", 1000);
        var (_, rejected) = AccountAnnounce(_stack, account, "sip:carol@example.invalid", 1000);
        var (_, redirected) = AccountAnnounceCall(_stack, account, "sip:dave@example.invalid", "abc@10.0.0.9", 1000);

        CallRing(_stack, answered, [], 1000);
        CallAnswer(_stack, answered, [], 1100);
        CallReject(_stack, rejected, 486, 1100);
        CallRedirect(_stack, redirected, 302, "<sip:voicemail@example.invalid>", "", 1100);
        var events = Poll(1100);
        var ended = events.Where(e => e.Payload.Call.State == Disconnected).ToList();
        var response = Encoding.UTF8.GetBytes(Read(ended[1].Message, ended[1].MessageLen));
        var contact = MessageHeader(response, "Contact", 0);

        Assert.Equal(new[] { Incoming, Early, Confirmed }, events.Where(e => e.Call == answered).Select(e => e.Payload.Call.State));
        Assert.Equal(Confirmed, CallState(_stack, answered));
        Assert.Equal(new[] { (rejected, 486u, "Busy Here"), (redirected, 302u, "Moved Temporarily") },
            ended.Select(e => (e.Call, e.Payload.Call.EndSip, Read(e.Payload.Call.EndText, e.Payload.Call.EndTextLen))));
        Assert.Equal("<sip:voicemail@example.invalid>", Encoding.UTF8.GetString(response, (int)contact.Offset, (int)contact.Length));
        Assert.Equal(TelvarioStatus.InvalidState, Assert.Throws<TelvarioException>(() => CallReject(_stack, answered, 486, 1200)).Status);
        Assert.Equal(TelvarioStatus.InvalidHandle, Assert.Throws<TelvarioException>(() => CallState(_stack, rejected)).Status);
    }

    [Fact]
    public void TransfersAreRefusedAcceptedOrMadeThroughAConsultation()
    {
        var call = PlaceAnsweredCall(out _);
        var other = PlaceAnsweredCall(out _, "sip:1002@example.invalid");

        CallRejectTransfer(_stack, other, 603, 1300);
        var placed = CallAcceptTransfer(_stack, other, CallTo("sip:400@example.invalid"), [], 1300);
        var consultation = CallConsult(_stack, call, CallTo("sip:300@example.invalid"), [], 1300);
        var referred = Poll(1300).Where(e => e.Kind == TelvarioEventKind.TransferStatus).Select(e => (e.Payload.Transfer.StatusCode, Read(e.Payload.Transfer.Target, e.Payload.Transfer.TargetLen))).ToList();
        Poll(1500);
        var held = CallHoldState(_stack, call);
        CallTransferTo(_stack, call, consultation, 1600);
        var attended = Poll(1600);

        Assert.Equal(new[] { (603u, ""), (200u, "sip:400@example.invalid") }, referred);
        Assert.Equal((Confirmed, 1u), (CallState(_stack, placed), held.LocalHold));
        Assert.Equal((1u, "sip:300@example.invalid"), (attended[0].Payload.Transfer.Attended, Read(attended[0].Payload.Transfer.Target, attended[0].Payload.Transfer.TargetLen)));
        Assert.Equal(new[] { (call, consultation), (consultation, call) }, attended.Skip(1).Select(e => (e.Call, e.Payload.Call.Other)));
        Assert.Equal(TelvarioStatus.InvalidHandle, Assert.Throws<TelvarioException>(() => CallState(_stack, other)).Status);
    }

    [Fact]
    public void MediaPlaysWhatItReceivesSendsWhatItCapturesAndRecordsIt()
    {
        var call = PlaceAnsweredCall(out _);
        var media = CallMedia(_stack, call);
        var path = Path.Combine(Path.GetTempPath(), $"telvario-{Guid.NewGuid():N}.wav");
        var (played, packet, text) = (new short[160], Packet(), Packet());

        MediaRecordStart(media, path);
        var arrival = MediaReceive(media, Bytes(Frame(1000)), "127.0.0.1:4000", 1300);
        var (count, source) = MediaPlayback(media, played);
        MediaCapture(media, 1320, Frame(700), ref packet);
        MediaSendText(media, "hello");
        MediaPollText(media, 1330, ref text);
        MediaRecordStop(media);
        var recorded = MediaRecordState(media);
        var stats = MediaStatistics(media, 1400);
        CallChangeCodecs(_stack, call, "opus", 1400);

        Assert.Equal((1u, 160u, 1u), (arrival, (uint)count, source));
        Assert.All(played, sample => Assert.Equal(1000, sample));
        Assert.Equal((320u, "127.0.0.1:4000"), ((uint)packet.Len, Read(packet.Destination, packet.DestinationLen)));
        Assert.Equal("hello", Read(text.Data, text.Len));
        Assert.Equal((0u, 20ul), (recorded.Active, recorded.RecordedMs));
        Assert.Equal(44 + 160 * 2, new FileInfo(path).Length);
        Assert.Equal((1ul, 1ul), (stats.PacketsReceived, stats.PacketsSent));
        Assert.Equal("opus", CodecName(MediaCodecCandidateAt(media, 0).Codec));
        File.Delete(path);
    }

    [Fact]
    public void LocalConferenceMixesItsMembersAndNamesTheTalker()
    {
        var (a, b) = (PlaceAnsweredCall(out _), PlaceAnsweredCall(out _, "sip:1002@example.invalid"));
        var conference = LocalConferenceCreate(_stack, TelvarioLocalConferenceConfig.Sized());
        var (speaker, toA, toB) = (new short[160], Packet(), Packet());

        LocalConferenceAdd(conference, a);
        LocalConferenceAdd(conference, b);
        MediaReceive(CallMedia(_stack, a), Bytes(Frame(2000)), "127.0.0.1:4000", 1300);
        LocalConferenceSetMuted(conference, b, 1, 1);
        var written = LocalConferenceTick(conference, 1300, Frame(100), speaker);
        var talker = LocalConferenceTalkerAt(conference, 0);
        var first = LocalConferencePollTransmit(conference, ref toA);
        var second = LocalConferencePollTransmit(conference, ref toB);
        LocalConferenceRemove(conference, b);

        Assert.Equal((160u, (short)2000, a), ((uint)written, speaker[0], talker));
        Assert.Equal((a, b), (first, second));
        Assert.Equal(100, Marshal.ReadInt16(toA.Data));
        Assert.Equal(0, Marshal.ReadInt16(toB.Data));
        Assert.Equal(1u, (uint)LocalConferenceInfo(conference).Members);
        Assert.Equal(TelvarioStatus.NotFound, Assert.Throws<TelvarioException>(() => LocalConferenceSetGain(conference, b, 0, 50)).Status);
    }

    [Fact]
    public void TransportAndNatInputIsTakenAndCounted()
    {
        byte[] stun = [0, 1, 0, 0, 0x21, 0x12, 0xA4, 0x42, .. new byte[12]];
        var transmit = TelvarioTransmit.Sized();

        var accepted = StackTransportBind(_stack, 1, 1, "127.0.0.1:5060", "127.0.0.1:5080", 1000);
        StackReceiveDatagram(_stack, 0, "OPTIONS sip:a SIP/2.0\r\n\r\n"u8.ToArray(), "127.0.0.1:5080", "127.0.0.1:5060", 1000);
        StackReceiveStream(_stack, 1, [1, 2, 3], 1000);
        StackReceiveStun(_stack, stun, "127.0.0.1:3478", "127.0.0.1:5060", 1000);
        StackNatMap(_stack, "127.0.0.1:5060", 1000);
        StackTurnConnected(_stack, "127.0.0.1:40000", 1000);
        StackTurnReceive(_stack, "127.0.0.1:40000", [9], 1000);
        StackPollStun(_stack, ref transmit);
        StackStreamClosed(_stack, 1, 1100);
        var closed = Assert.Throws<TelvarioException>(() => StackReceiveStream(_stack, 1, [4], 1100));
        var notStun = Assert.Throws<TelvarioException>(() => StackReceiveStun(_stack, [1, 2, 3], "127.0.0.1:3478", "127.0.0.1:5060", 1100));
        var counters = JsonDocument.Parse(Text(StackDiagnosticsJson, 4096)).RootElement.GetProperty("counters");

        Assert.Equal(1u, accepted);
        Assert.Equal((1, 25, 1, 3, 1, 1), (counters.GetProperty("datagrams").GetInt32(), counters.GetProperty("datagram_bytes").GetInt32(),
            counters.GetProperty("stream_chunks").GetInt32(), counters.GetProperty("stream_bytes").GetInt32(),
            counters.GetProperty("stun").GetInt32(), counters.GetProperty("turn").GetInt32()));
        Assert.Equal(0u, (uint)transmit.Len);
        Assert.Contains("nat mapping: 127.0.0.1:5060", Text(StackStateText, 4096));
        Assert.Equal((TelvarioStatus.InvalidState, TelvarioStatus.InvalidArgument), (closed.Status, notStun.Status));
    }

    [Fact]
    public void NetworkLossLeavesAccountsRetryingAndANewNetworkRecoversThem()
    {
        var account = AddAccount();
        AccountRegister(_stack, account, 1000);
        var call = PlaceAnsweredCall(out _);

        StackInterfaceLost(_stack, 1300);
        var lost = Assert.Single(Poll(1300));
        var recovery = StackNetworkChanged(_stack, 0, "", "", 0, 2, "127.0.0.2:5060", "wlan0", 1, 1400);
        var back = Poll(1400);

        Assert.Equal((account, (uint)TelvarioRegistrationState.Retrying, (uint)TelvarioRegistrationFailure.Transport),
            (lost.Account, lost.Payload.Registration.State, lost.Payload.Registration.Failure));
        Assert.Equal(0x3u, recovery);
        Assert.Equal(new[] { (TelvarioEventKind.Registration, account, 0ul), (TelvarioEventKind.CallMedia, back[1].Account, call) },
            back.Select(e => (e.Kind, e.Account, e.Call)));
        Assert.Equal((uint)TelvarioRegistrationState.Registered, AccountRegistrationState(_stack, account));
        Assert.Contains("network: up, link 2, address 127.0.0.2:5060, interface wlan0", Text(StackStateText, 4096));
    }

    [Fact]
    public void PublishedPresenceAndMessagesReachTheWatchingAccount()
    {
        var (alice, bob) = (AddAccount(), AddAccount("sip:bob@example.invalid"));
        var watch = TelvarioSubscribeConfig.Sized();
        (watch.Target, watch.TargetLen) = Text("sip:alice@example.invalid");
        var subscription = AccountSubscribe(_stack, bob, watch, 1000);
        Poll(1000);
        var presence = TelvarioPresence.Sized();
        (presence.Basic, presence.Activity) = (0, 2);
        (presence.Note, presence.NoteLen) = Text("in a meeting");

        AccountPublishPresence(_stack, alice, presence, 1100);
        var id = AccountMessage(_stack, alice, "sip:bob@example.invalid", "text/plain", "hi bob"u8.ToArray(), 1100);
        var events = Poll(1100);
        var (published, message) = (events[0].Payload.Presence, events[1].Payload.Message);

        Assert.Equal(new[] { (TelvarioEventKind.PresenceStateChanged, bob), (TelvarioEventKind.Message, bob) }, events.Select(e => (e.Kind, e.Account)));
        Assert.Equal((subscription, 0u, 2u, "in a meeting"), (published.Subscription, published.Basic, published.Activity, Read(published.Note, published.NoteLen)));
        Assert.Equal((id, 200u, "sip:alice@example.invalid", "text/plain", "hi bob"), (message.Id, message.StatusCode,
            Read(message.From, message.FromLen), Read(message.ContentType, message.ContentTypeLen), Read(message.Body, message.BodyLen)));
    }

    [Fact]
    public void IsupBodyOfAMultipartMessageGivesItsTypeAndNumbers()
    {
        // An IAM: called 1234567 (odd), calling category 10, calling 5551234 presentation restricted.
        byte[] iam = [0x01, 0x00, 0x60, 0x01, 0x0A, 0x00, 0x02, 0x08, 0x06, 0x81, 0x10, 0x21, 0x43, 0x65, 0x07,
            0x0A, 0x06, 0x83, 0x15, 0x55, 0x15, 0x32, 0x04, 0x00];
        var head = Encoding.ASCII.GetBytes("INVITE sip:1234567@example.invalid SIP/2.0\r\nAccept: application/sdp, application/isup\r\n" +
            "Content-Type: multipart/mixed;boundary=b1\r\n\r\n--b1\r\nContent-Type: application/sdp\r\n\r\nv=0\r\n" +
            "--b1\r\nContent-Type: application/isup;version=itu-t92+\r\n\r\n");
        var message = (byte[])[.. head, .. iam, .. "\r\n--b1--\r\n"u8.ToArray()];
        var (called, calling) = (new sbyte[32], new sbyte[32]);

        var (offset, length) = MessageIsup(message);
        var body = message.AsSpan((int)offset, (int)length).ToArray();
        var isup = IsupRead(body);
        var calledLen = IsupNumber(body, 0, called);
        var callingLen = IsupNumber(body, 1, calling);
        var accept = MessageHeaderElement(message, "Accept", 1);

        Assert.Equal(iam, body);
        Assert.Equal((1u, 10u, 1u, 1u), (isup.MessageType, isup.CallingCategory, isup.HasCalling, isup.CallingPresentation));
        Assert.Equal(("1234567", "5551234"), (Utf8(called, calledLen), Utf8(calling, callingLen)));
        Assert.Equal((2u, "application/isup"), ((uint)MessageHeaderElementCount(message, "Accept"), Encoding.UTF8.GetString(message, (int)accept.Offset, (int)accept.Length)));
        Assert.Equal(TelvarioStatus.NotFound, Assert.Throws<TelvarioException>(() => IsupNumber(body, 2, called)).Status);
    }

    [Fact]
    public void GainAndMuteShapeWhatIsCapturedAndPlayed()
    {
        var call = PlaceAnsweredCall(out _);
        var media = CallMedia(_stack, call);
        var (packet, played) = (Packet(), new short[160]);

        AudioSetGain(_stack, 0, 50);
        AudioCallSetMuted(_stack, call, 1, 1);
        MediaCapture(media, 1300, Frame(1000), ref packet);
        MediaReceive(media, Bytes(Frame(1000)), "127.0.0.1:4000", 1300);
        MediaPlayback(media, played);

        Assert.Equal((50u, 100u, 1u, 0u), (AudioGain(_stack, 0), AudioCallGain(_stack, call, 0), AudioCallMuted(_stack, call, 1), AudioMuted(_stack, 1)));
        Assert.Equal(500, Marshal.ReadInt16(packet.Data));
        Assert.Equal((500u, 0u), (AudioLevel(_stack, 0), AudioCallLevel(_stack, call, 1)));
        Assert.All(played, sample => Assert.Equal(0, sample));
        Assert.Equal(TelvarioStatus.InvalidArgument, Assert.Throws<TelvarioException>(() => AudioSetMuted(_stack, 2, 1)).Status);
    }

    [Fact]
    public void CertificatesAreCheckedForTheirDomainAndValidityAndTheStackDescribesItself()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=pbx", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("sip.example.invalid");
        names.AddDnsName("*.pbx.example.invalid");
        request.CertificateExtensions.Add(names.Build());
        var (from, until) = (new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2034, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var der = request.CreateSelfSigned(from, until).RawData;
        var account = AddAccount();

        var pinned = AccountCheckCertificate(_stack, account, der, (ulong)until.AddDays(1).ToUnixTimeSeconds());
        var diagnostics = JsonDocument.Parse(Text(StackDiagnosticsJson, 4096)).RootElement;

        Assert.Equal(new[] { 1u, 2u, 0u, 0u }, new[] { CertificateCheckDomain(der, "SIP.example.invalid", 0, 0),
            CertificateCheckDomain(der, "a.pbx.example.invalid", 1, 0), CertificateCheckDomain(der, "a.pbx.example.invalid", 0, 1),
            CertificateCheckDomain(der, "other.example.invalid", 1, 1) });
        Assert.Equal(((ulong)from.ToUnixTimeSeconds(), (ulong)until.ToUnixTimeSeconds(), 1u), (pinned.NotBefore, pinned.NotAfter, pinned.Expired));
        Assert.Equal(1, diagnostics.GetProperty("accounts").GetInt32());
        Assert.Contains($"account {account} sip:alice@example.invalid: registration state 0", Text(StackStateText, 4096));
    }

    [Fact]
    public void UnknownOrDestroyedHandlesThrowTheEngineStatusAndMessage()
    {
        var media = CallMedia(_stack, PlaceAnsweredCall(out _));
        MediaRelease(media);
        var released = Assert.Throws<TelvarioException>(() => MediaStatistics(media, 1300));
        var unknownCall = Assert.Throws<TelvarioException>(() => CallHangup(_stack, 424242, 1000));
        StackDestroy(_stack);
        _destroyed = true;
        var destroyed = Assert.Throws<TelvarioException>(() => StackPoll(_stack, 1000));

        Assert.Equal((TelvarioStatus.InvalidHandle, $"no media {media}"), (released.Status, released.Message));
        Assert.Equal((TelvarioStatus.InvalidHandle, $"no call 424242 on stack {_stack}"), (unknownCall.Status, unknownCall.Message));
        Assert.Equal((TelvarioStatus.InvalidHandle, $"no stack {_stack}"), (destroyed.Status, destroyed.Message));
    }

    private ulong AddAccount(string aor = "sip:alice@example.invalid")
    {
        var config = TelvarioAccountConfig.Sized();
        (config.Aor, config.AorLen) = Text(aor);
        return AccountAdd(_stack, config, [("X-Test", "1")]);
    }

    private TelvarioCallConfig CallTo(string target)
    {
        var config = TelvarioCallConfig.Sized();
        (config.Target, config.TargetLen) = Text(target);
        return config;
    }

    /// <summary>Places a call at 1000 ms and polls until 1200 ms, when it has been answered.</summary>
    private ulong PlaceAnsweredCall(out List<TelvarioEvent> progress, string target = "sip:1001@example.invalid")
    {
        var call = CallPlace(_stack, AddAccount(), CallTo(target), [], 1000);
        progress = [.. Poll(1000), .. Poll(1100), .. Poll(1200)];
        return call;
    }

    private List<TelvarioEvent> Poll(ulong nowMs)
    {
        var result = StackPoll(_stack, nowMs);
        return Enumerable.Range(0, (int)result.EventsLen)
            .Select(i => Marshal.PtrToStructure<TelvarioEvent>(result.Events + i * Marshal.SizeOf<TelvarioEvent>()))
            .ToList();
    }

    private (nint, nuint) Text(string value)
    {
        var pointer = Marshal.StringToCoTaskMemUTF8(value);
        _texts.Add(pointer);
        return (pointer, (nuint)Encoding.UTF8.GetByteCount(value));
    }

    /// <summary>A packet record with native room for one payload and its destination.</summary>
    private TelvarioMediaPacket Packet()
    {
        var packet = TelvarioMediaPacket.Sized();
        (packet.Data, packet.Capacity) = (Marshal.AllocCoTaskMem(1500), 1500);
        (packet.Destination, packet.DestinationCapacity) = (Marshal.AllocCoTaskMem(64), 64);
        _texts.AddRange([packet.Data, packet.Destination]);
        return packet;
    }

    private string Text(Func<ulong, sbyte[], nuint> call, int capacity)
    {
        var buffer = new sbyte[capacity];
        return Utf8(buffer, call(_stack, buffer));
    }

    private static short[] Frame(short value) => Enumerable.Repeat(value, 160).ToArray();

    private static byte[] Bytes(short[] samples) => MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();

    /// <summary>Text the engine wrote with its terminator; needed counts both.</summary>
    private static string Utf8(sbyte[] buffer, nuint needed) => Encoding.UTF8.GetString((byte[])(Array)buffer, 0, (int)needed - 1);

    private static string Read(nint pointer, nuint length) => pointer == 0 ? "" : Marshal.PtrToStringUTF8(pointer, (int)length);
}
