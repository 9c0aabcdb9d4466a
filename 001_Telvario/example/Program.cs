using System.Runtime.InteropServices;
using System.Text;
using Telvario;
using static Telvario.Telvario;

// Places one call through the binding: checks the engine's ABI, registers an account, calls the
// number given on the command line, prints the events until the call is answered, hangs up and
// prints the events of its end.
//   dotnet run --project 001_Telvario/example -- 1001
string number = args.Length > 0 ? args[0] : "1001";
// The engine's call states, by number.
string[] callStates = ["null", "calling", "incoming", "early", "confirmed", "disconnected"];
var texts = new List<nint>();

// Using the binding runs AbiCheck(1, 12) first; a mismatched engine throws here.
var abi = AbiVersion();
Console.WriteLine($"engine ABI {abi.Major}.{abi.Minor}.{abi.Patch}");

var stack = StackCreate(TelvarioStackConfig.Sized());
var accountConfig = TelvarioAccountConfig.Sized();
(accountConfig.Aor, accountConfig.AorLen) = Text("sip:alice@example.invalid");
var account = AccountAdd(stack, accountConfig, []);
AccountRegister(stack, account, Now());

var callConfig = TelvarioCallConfig.Sized();
(callConfig.Target, callConfig.TargetLen) = Text($"sip:{number}@example.invalid");
var call = CallPlace(stack, account, callConfig, [], Now());

uint state = 0;
while (state != 4 && state != 5)
{
    state = PrintEvents() ?? state;
    Thread.Sleep(20);
}
if (state == 4)
{
    CallHangup(stack, call, Now());
    PrintEvents();
}
StackDestroy(stack);
texts.ForEach(Marshal.FreeCoTaskMem);

static ulong Now() => (ulong)Environment.TickCount64;

// Text crosses as pointer + byte length; the memory stays until the end of the example.
(nint, nuint) Text(string value)
{
    var pointer = Marshal.StringToCoTaskMemUTF8(value);
    texts.Add(pointer);
    return (pointer, (nuint)Encoding.UTF8.GetByteCount(value));
}

// Prints one poll's events and returns the last state the placed call reported in them.
uint? PrintEvents()
{
    uint? callState = null;
    var result = StackPoll(stack, Now());
    for (var i = 0; i < (int)result.EventsLen; i++)
    {
        var e = Marshal.PtrToStructure<TelvarioEvent>(result.Events + i * Marshal.SizeOf<TelvarioEvent>());
        var detail = e.Kind switch
        {
            TelvarioEventKind.Registration =>
                $"account {e.Account} {(TelvarioRegistrationState)e.Payload.Registration.State}, status {e.Payload.Registration.StatusCode}",
            TelvarioEventKind.CallState =>
                $"call {e.Call} to {Marshal.PtrToStringUTF8(e.Payload.Call.RemoteUri, (int)e.Payload.Call.RemoteUriLen)} " +
                $"{callStates.ElementAtOrDefault((int)e.Payload.Call.State)}, status {e.Payload.Call.StatusCode}",
            _ => "",
        };
        Console.WriteLine($"{EventKindName((uint)e.Kind)}: {detail}");
        if (e.Kind == TelvarioEventKind.CallState && e.Call == call)
            callState = e.Payload.Call.State;
    }
    return callState;
}
