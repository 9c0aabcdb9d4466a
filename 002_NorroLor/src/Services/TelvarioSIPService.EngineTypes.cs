using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using NorroLor.Models;
using Telvario;

namespace NorroLor.Services;

/// <summary>
/// SIP service over Telvario.
/// </summary>
public sealed partial class TelvarioSIPService : SIPService
{
    private sealed partial record AccountRoute
    {
    }

    // Binding inputs, resolved once per registration round and held in the pending
    // round until the binding round-trip completes.
    private sealed record PendingAccount(
        SIPAccount Account,
        int Port,
        string RegistrarAddress,
        string ServerIp,
        string[] Peers,
        int Token);

    // One extension watch on the shared subscription stack, with its last known state.
    private sealed record BlfSubscription(
        TelvarioSubscription Subscription,
        TelvarioSIPService.EngineStack Stack,
        Guid AccountId)
    {
        /// <summary>
        /// Null until a state has been recorded.
        /// </summary>
        public BLFStatus? Presence { get; set; }
    }

    // Media statistics of one stream at a point in time.
    private sealed record StreamSnapshot(
        ulong RxPkt,
        ulong RxLoss,
        ulong TxPkt,
        double JitterMs,
        double RttMs,
        int JitterAvgMs,
        int JitterMaxMs,
        ulong Discard,
        int BufferDelayMs,
        int BufferTargetMs);

    // Running average and maximum of jitter samples.
    private sealed class JitterSamples
    {
        private double _sum;
        private int _count;
        private double _maximum;

        public void Add(double jitterMs)
        {
            _sum += jitterMs;
            _count++;
            _maximum = Math.Max(_maximum, jitterMs);
        }

        /// <summary>
        /// Guards the divide on no samples. Example: samples 10, 15 and 21 give 46 / 3 = 15.33,
        /// reported as 15. Math.Round rounds halves to even, so 12.5 reports 12.
        /// </summary>
        public int AverageMs => _count <= 0 ? 0 : (int)Math.Round(_sum / _count);

        /// <summary>
        /// _maximum starts at 0, so this reads 0 before any sample and never goes below 0.
        /// </summary>
        public int MaxMs => (int)Math.Round(_maximum);
    }

    private sealed class EngineStack
    {
        private bool _disposed;

        // Guarded: Retire/Dispose arrive from whatever worker finalizes an
        // activity, and Telvario's stack functions are not safe to race their
        // own teardown.
        private readonly object _gate = new();

        private long _handle;


        /// <summary>
        /// Starts as no link rather than null.
        /// </summary>
        public NetworkSnapshot? Network { get; set; } = new NetworkSnapshot(TelvarioLink.None, null, null);

        public EngineStack(TelvarioStack stack, string key)
        {
            Stack = stack;
            Key = key;
        }

        public TelvarioStack Stack { get; }

        public string Key { get; }

        public bool Retired { get; private set; }

        // Handle of the bound event loop.
        // Interlocked: written by the engine's worker, read by the service
        // thread rebinding subscriptions (store tearing on two halves of the handle).
        public ulong Handle
        {
            // unchecked keeps the bit pattern, so handles above long.MaxValue round-trip through
            // the signed field.
            get => unchecked((ulong)Interlocked.Read(ref _handle));
            set => Interlocked.Exchange(ref _handle, unchecked((long)value));
        }

        // Retirement marks this activity's bookkeeping done; the native stack
        // survives and is disposed on service Dispose.
        public void Retire()
        {
            Retired = true;
        }

        // Runs the work under the gate unless the stack is already disposed,
        // so Dispose can never free the stack out from under a late touch.
        public void Run(Action work)
        {
            lock (_gate)
            {
                // Work handed in after Dispose is silently dropped, not run or queued.
                if (!_disposed) work();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // Runs outside the gate. The flag is already set, so no new Run work starts. Any Run
            // in progress held the gate and finished before the flag was taken. A repeated Dispose
            // returns early, so the stack is disposed at most once.
            Stack.Dispose();
        }
    }

    // A registered account bound to its engine.
    private sealed class EngineAccount
    {
        private volatile bool _awaitingUnregister;


        public EngineAccount(
            Guid accountId,
            Telvario.Account account,
            EngineStack stack,
            string username,
            string domain,
            int port,
            string serverIp,
            string aor)
        {
            AccountId = accountId;
            Account = account;
            Stack = stack;
            Username = username;
            Domain = domain;
            Port = port;
            ServerIp = serverIp;
            Aor = aor;
        }

        public Guid AccountId { get; }

        public Telvario.Account Account { get; }

        public EngineStack Stack { get; }

        public string Username { get; }

        public string Domain { get; }

        public int Port { get; }

        public string ServerIp { get; }

        public string Aor { get; }

        public ulong Handle { get; set; }

        public Telvario.TelvarioSubscription? Mwi { get; set; }

        // Anti-loop: once an account's SUBSCRIBE is rejected, never retry it.
        public bool MwiGivenUp { get; set; }

        // Set right before a Dispose-initiated unregister.
        public bool AwaitingUnregister
        {
            get => _awaitingUnregister;
            set => _awaitingUnregister = value;
        }
    }

    // A call bound to its engine.
    private sealed class EngineCall
    {
        private readonly LogService _log;

        private long _handle;

        private volatile bool _hangupRequested;

        private readonly object _gate = new();

        private Task _tail = Task.CompletedTask;

        // Calls a takeover re-pointed away from.
        private readonly List<Telvario.Call> _previous = [];

        // Memory of SIP Call-IDs held by this call.
        public HashSet<string> SipCallIds { get; } = [];

        public HashSet<ulong> Superseded { get; } = [];

        public EngineCall(EngineStack stack, Telvario.TelvarioEventArgs incomingEvent, LogService log)
        {
            Stack = stack;
            IncomingEvent = incomingEvent;
            _log = log;
        }

        public EngineStack Stack { get; }

        public Telvario.TelvarioEventArgs IncomingEvent { get; }

        public ulong TakeoverHandle { get; set; }

        public Telvario.Call? Call
        {
            get { lock (_gate) return _call; }
            set { lock (_gate) _call = value; }
        }
        private Telvario.Call? _call;

        // Interlocked: written by the engine's worker; hangup and the
        // service thread read it while callbacks already fire
        // (store tearing on two halves of the handle).
        public ulong Handle => unchecked((ulong)Interlocked.Read(ref _handle));

        // First learner sets the handle; later learners never move it.
        public bool TryLearnHandle(ulong handle)
            => Interlocked.CompareExchange(ref _handle, unchecked((long)handle), 0) == 0;

        // Handle of the replacement media leg of a held call.
        private long _replacement;

        // Interlocked: the message handler sets it while the service thread
        // claims it in Hangup (store tearing on two halves of the handle).
        public ulong ReplacementHandle
        {
            get => unchecked((ulong)Interlocked.Read(ref _replacement));
            set => Interlocked.Exchange(ref _replacement, unchecked((long)value));
        }

        public bool HangupRequested
        {
            get => _hangupRequested;
            set => _hangupRequested = value;
        }

        // Applies a hold-takeover atomically from the service's point of view:
        // the replacement call, the promoted handle, and the previous-call
        // list all change together.
        public void Supersede(Telvario.Call taken, ulong handle)
        {
            lock (_gate)
            {
                // Keep the previous call REFERENCED so every dialog this call
                // ever held can be closed later.
                if (_call is not null) _previous.Add(_call);
                _call = taken;
            }
            // Unconditional exchange: unlike TryLearnHandle, a takeover replaces a handle that was
            // already learned.
            Interlocked.Exchange(ref _handle, unchecked((long)handle));
        }

        // Serial queue for the worker thread.
        public void Enqueue(Action work)
        {
            lock (_gate)
            {
                // With TaskContinuationOptions.None each link runs after its predecessor whatever
                // its outcome. The catch keeps a link from faulting, so a failed operation neither
                // stops nor reorders later ones.
                _tail = _tail.ContinueWith(_ =>
                {
                    try { work(); }
                    catch (Exception ex) { _log.Error($"[SIP] Call operation failed: {ex.Message}"); }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        // Bounded: a corrupt continuation must never wedge shutdown.
        public void Drain(TimeSpan timeout)
        {
            Task snapshot;
            // Only work queued up to this snapshot is awaited. The Wait result is ignored, so a
            // timeout returns quietly.
            lock (_gate) snapshot = _tail;
            snapshot.Wait(timeout);
        }

        // Close every dialog this call ever held.
        public void CloseAll()
        {
            List<Telvario.Call> closed;
            lock (_gate)
            {
                // Copy and clear under the gate, then Close outside it. A second CloseAll finds
                // nothing to close. Earlier calls close first, the current one last.
                closed = new List<Telvario.Call>(_previous);
                if (_call is not null) closed.Add(_call);
                _previous.Clear();
                _call = null;
            }
            foreach (Telvario.Call dead in closed)
            {
                dead.Close();
            }
        }
    }

    // Inbound INVITE screening.
    private sealed partial class InviteScreenPolicy
    {

        private readonly LogService _log;


        private readonly object _lock = new();


        private HashSet<string> _extensions = new(StringComparer.Ordinal);


        private HashSet<string> _serverIps = new(StringComparer.Ordinal);

        public InviteScreenPolicy(LogService log) => _log = log;

        // Replace the sets wholesale; the screen thread only ever reads whole references.
        public void Update(HashSet<string> extensions, HashSet<string> serverIps)
        {
            lock (_lock)
            {
                // Stored by reference: the caller must not change these sets after handing them
                // over.
                _extensions = extensions;
                _serverIps = serverIps;
            }
        }


        public uint Screen(IntPtr request, IntPtr userData)
        {
            try
            {
                // No request to inspect: let it through, as the failure path does.
                if (request == IntPtr.Zero) return 200u;
                TelvarioScreenRequest data = Marshal.PtrToStructure<TelvarioScreenRequest>(request);
                // SourceLen is cast to int. A missing source reads as an empty string.
                string source = data.Source != IntPtr.Zero
                    ? (Marshal.PtrToStringUTF8(data.Source, (int)data.SourceLen) ?? "")
                    : "";
                // First request line only: "INVITE sip:x@host:5060 SIP/2.0"
                string firstLine = "";
                if (data.Message != IntPtr.Zero && data.MessageLen > 0)
                {
                    // Math.Min is taken in ulong before the int cast, so a huge MessageLen cannot
                    // wrap negative. At most 512 bytes are copied, e.g. a 1400-byte message copies
                    // 512.
                    byte[] span = new byte[(int)Math.Min((ulong)data.MessageLen, 512ul)];
                    Marshal.Copy(data.Message, span, 0, span.Length);
                    firstLine = FirstLine(span);
                }
                return Verdict(source, firstLine);
            }
            catch (Exception ex)
            {
                // Failing OPEN: a bad callback must never make a user's phone
                // reject real calls.
                _log.Error($"[ACL] Screening failed, INVITE let through: {ex.Message}");
                return 200u;
            }
        }
    }
}
