using System.Runtime.InteropServices;
using System.Text;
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
    private const uint Calling = 1, Early = 3, Confirmed = 4, Disconnected = 5;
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
    public void UnknownOrDestroyedHandlesThrowTheEngineStatusAndMessage()
    {
        var unknownCall = Assert.Throws<TelvarioException>(() => CallHangup(_stack, 424242, 1000));
        StackDestroy(_stack);
        _destroyed = true;
        var destroyed = Assert.Throws<TelvarioException>(() => StackPoll(_stack, 1000));

        Assert.Equal((TelvarioStatus.InvalidHandle, $"no call 424242 on stack {_stack}"), (unknownCall.Status, unknownCall.Message));
        Assert.Equal((TelvarioStatus.InvalidHandle, $"no stack {_stack}"), (destroyed.Status, destroyed.Message));
    }

    private ulong AddAccount()
    {
        var config = TelvarioAccountConfig.Sized();
        (config.Aor, config.AorLen) = Text("sip:alice@example.invalid");
        return AccountAdd(_stack, config, [("X-Test", "1")]);
    }

    /// <summary>Places a call at 1000 ms and polls until 1200 ms, when it has been answered.</summary>
    private ulong PlaceAnsweredCall(out List<TelvarioEvent> progress)
    {
        var account = AddAccount();
        var config = TelvarioCallConfig.Sized();
        (config.Target, config.TargetLen) = Text("sip:1001@example.invalid");
        var call = CallPlace(_stack, account, config, [], 1000);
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

    private static string Read(nint pointer, nuint length) => Marshal.PtrToStringUTF8(pointer, (int)length);
}
