/*
 * Keeps one TCP or TLS connection to a PBX manager interface. It sends header-style actions and
 * matches their replies by ActionID, and it turns the event stream into channel, queue and
 * current-call state. ConnectAsync opens the stream, starts ReceiveLoopAsync on a background task
 * and then logs in. The loop appends bytes to a shared buffer, ProcessBuffer cuts the buffer at
 * blank lines, and ParseMessage either completes the SendActionAsync that is waiting or routes the
 * event through HandleEvent. Variables cached per channel are folded into CurrentCallInfo 300 ms
 * after a channel appears, and a connect, login or receive failure schedules another ConnectAsync
 * when auto-reconnect is on.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Asterisk Manager Interface (AMI) client for FreePBX/Asterisk telephony.
/// Handles socket connection, authentication, event monitoring, and IVR/Queue detection.
/// </summary>
public sealed class AMIService : IDisposable
{
    private readonly LogService _log;
    /// <summary>
    /// Null until the first ConnectAsync; ScheduleReconnect and LoginAsync read it for the host,
    /// credentials and reconnect interval.
    /// </summary>
    private AMISettings? _settings;
    private TcpClient? _tcpClient;
    /// <summary>
    /// Either the raw network stream or the TLS wrapper around it; SendActionAsync writes to it and
    /// ReceiveLoopAsync reads from it, and CloseConnection sets it back to null.
    /// </summary>
    private Stream? _stream;
    /// <summary>
    /// Raised with Interlocked.Increment so that actions sent at the same moment from different
    /// threads still get distinct ActionIDs.
    /// </summary>
    private int _actionIdCounter;
    /// <summary>
    /// Cancels the delayed reconnect attempt; ScheduleReconnect replaces it on each call and
    /// DisconnectAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Cancels the receive loop that the current connection started.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    private bool _disposed;

    // Variable cache per channel — stores important variables as they arrive
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _variablesCache = new();
    
    // Important variables to watch for
    private static readonly HashSet<string> ImportantVars = new(StringComparer.OrdinalIgnoreCase)
    {
        "FROM_DID", "DID", "EXTEN", "CALLERID(num)",
        "INBOUND_ROUTE", "INBOUNDDESC", "FROM_DID_NAME",
        "ROUTENAME", "ROUTEDESC",
        "IVR_CONTEXT", "IVRCHOICE", "IVR_SELECTION", "IVR_NAME", "IVRDESC", "IVRNAME",
        "QUEUENAME", "QUEUE_NAME", "QUEUE", "QUEUESTATUS",
        "QUEUETIME", "QEHOLDTIME", "HOLDTIME", "QUEUEWAITTIME", "QUEUEPOSITION",
        "__DIRECTION", "SIPDOMAIN", "CDR(dst)", "DIALEDPEERNUMBER",
        "__PBX_APP", "__PBX_APP_DESC", "PBX_APP", "PBX_APP_DESC",
        "__INCOMING_DESTINATION", "INCOMING_DESTINATION"
    };
    
    // Buffer for incomplete messages
    private readonly StringBuilder _buffer = new();
    
    // Pending actions awaiting response
    private readonly ConcurrentDictionary<string, TaskCompletionSource<AMIResponse>> _pendingActions = new();
    /// <summary>
    /// Writes from concurrent SendActionAsync calls are serialized on this object, so the bytes of
    /// two actions never interleave on the stream.
    /// </summary>
    private readonly object _sendLock = new();

    /// <summary>
    /// Event source for call events (NewChannel, Hangup, QueueJoin, etc.)
    /// </summary>
    public event Action<AMICallEvent>? OnCallEvent;

    /// <summary>
    /// Fires when connection state changes
    /// </summary>
    public event Action? ConnectionStateChanged;

    /// <summary>
    /// Fires when current call info is updated
    /// </summary>
    public event Action<AMICallInfo?>? CurrentCallInfoChanged;

    /// <summary>
    /// Active channels indexed by UniqueId
    /// </summary>
    public ConcurrentDictionary<string, AMIChannel> ActiveChannels { get; } = new();

    /// <summary>
    /// Queue status cached from QueueStatus command
    /// </summary>
    public ConcurrentDictionary<string, AMIQueue> QueueStatus { get; } = new();

    /// <summary>
    /// Connection state
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Whether we're logged in to AMI
    /// </summary>
    public bool IsLoggedIn { get; private set; }

    /// <summary>
    /// Last connection error message
    /// </summary>
    public string? ConnectionError { get; private set; }

    /// <summary>
    /// Current active call info with IVR/Queue details
    /// </summary>
    public AMICallInfo? CurrentCallInfo { get; private set; }

    public AMIService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Connect to AMI and authenticate
    /// </summary>
    public async Task ConnectAsync(AMISettings settings)
    {
        // Stored before the Enabled check, so later reconnects and LoginAsync use the newest
        // settings.
        _settings = settings;
        
        // A disabled service returns here without touching the connection flags or scheduling a
        // reconnect.
        if (!settings.Enabled)
        {
            _log.Info("[AMI] AMI is disabled in settings");
            return;
        }

        _log.Info($"[AMI] Connecting to {settings.Host}:{settings.ActivePort}{(settings.UseTLS ? " (TLS)" : "")}...");
        
        try
        {
            _tcpClient = new TcpClient();
            
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The 5-second token limits only the TCP connect. When it fires, the
            // OperationCanceledException is handled below as a timeout.
            await _tcpClient.ConnectAsync(settings.Host, settings.ActivePort, connectCts.Token);
            
            var networkStream = _tcpClient.GetStream();
            
            // The SslStream is created with leaveInnerStreamOpen false, so disposing _stream in
            // CloseConnection also closes the network stream.
            if (settings.UseTLS)
            {
                // The PBX's certificate is checked as usual: a self-signed one must be trusted on this machine.
                var sslStream = new SslStream(networkStream, false);
                
                // The configured host is the target name, so the server certificate has to match
                // that name as written in the settings.
                await sslStream.AuthenticateAsClientAsync(settings.Host);
                _stream = sslStream;
            }
            else
            {
                _stream = networkStream;
            }

            // Set before login because SendActionAsync refuses to send unless IsConnected is true,
            // and the Login action goes through it.
            IsConnected = true;
            ConnectionError = null;
            ConnectionStateChanged?.Invoke();

            // Start receive loop
            _receiveCts = new CancellationTokenSource();
            // Started before LoginAsync because the login reply only arrives through this loop;
            // without it the login would wait until the 10-second action timeout.
            _ = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));

            // Login
            try
            {
                await LoginAsync();
            }
            catch (Exception loginEx)
            {
                // A failed login tears down the fresh connection: it stops the loop, closes the
                // stream, clears both flags, schedules a retry and rethrows to the caller.
                _log.Error("[AMI] Login failed, scheduling reconnect", loginEx);
                _receiveCts.Cancel();
                CloseConnection();
                IsConnected = false;
                IsLoggedIn = false;
                ConnectionStateChanged?.Invoke();
                ScheduleReconnect();
                throw;
            }

            _log.Info("[AMI] Connected and logged in");
        }
        catch (OperationCanceledException)
        {
            // Reached when the connect token fires. The flags are left as they are and the caller
            // receives AMIException.Timeout.
            ConnectionError = "Connection timeout";
            _log.Error("[AMI] Connection timeout");
            ScheduleReconnect();
            throw AMIException.Timeout;
        }
        catch (AMIException)
        {
            // AMI exceptions, such as a failed login that has already been cleaned up above, pass
            // through unchanged.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, for example a refused connection or a TLS handshake error, is
            // recorded in ConnectionError for display and then schedules a retry.
            IsConnected = false;
            ConnectionError = ex.Message;
            ConnectionStateChanged?.Invoke();
            _log.Error("[AMI] Connection failed", ex);
            ScheduleReconnect();
            throw;
        }
    }

    /// <summary>
    /// Disconnect from AMI
    /// </summary>
    public async Task DisconnectAsync()
    {
        // The reconnect is cancelled first so that a pending delay cannot reopen the connection
        // after this call; setting it to null lets a later ScheduleReconnect start afresh.
        _reconnectCts?.Cancel();
        _reconnectCts = null;

        // The loop is cancelled before the stream closes, so its failing read is taken as a
        // shutdown and not reported as a dropped connection.
        _receiveCts?.Cancel();
        _receiveCts = null;

        CloseConnection();

        IsConnected = false;
        IsLoggedIn = false;
        ConnectionStateChanged?.Invoke();
        
        // All the work above is synchronous; this await only satisfies the async signature.
        await Task.CompletedTask;
    }

    private void CloseConnection()
    {
        // Disposal errors are swallowed so that both fields are always set to null.
        try { _stream?.Dispose(); } catch { }
        try { _tcpClient?.Dispose(); } catch { }
        _stream = null;
        _tcpClient = null;
    }

    private void ScheduleReconnect()
    {
        // With no settings, or with AutoReconnect off, failures only leave the service
        // disconnected.
        if (_settings == null || !_settings.AutoReconnect)
            return;

        // A new schedule cancels any earlier delayed attempt before it creates its own token.
        _reconnectCts?.Cancel();
        _reconnectCts = new CancellationTokenSource();
        var ct = _reconnectCts.Token;
        // Read as seconds; for example, an interval of 10 waits 10 s before the next ConnectAsync.
        var interval = _settings.ReconnectInterval;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                
                if (ct.IsCancellationRequested)
                    return;

                _log.Info("[AMI] Attempting reconnect...");
                // If this attempt fails, ConnectAsync schedules the next one itself, so retries
                // continue one after another until an attempt succeeds or a disconnect cancels the
                // token.
                await ConnectAsync(_settings);
            }
            catch (OperationCanceledException)
            {
                // Expected on disconnect
            }
            catch (Exception ex)
            {
                _log.Error("[AMI] Reconnect failed", ex);
            }
        }, ct);
    }

    private async Task LoginAsync()
    {
        if (_settings == null)
            throw AMIException.NotConfigured;

        // Sends the credentials as a Login action and waits for its reply like any other action.
        var response = await SendActionAsync("Login", new Dictionary<string, string>
        {
            ["Username"] = _settings.Username,
            ["Secret"] = _settings.Password
        });

        // Any reply other than "Response: Success" is a failure; the reply's Message, or "Unknown
        // error", becomes the exception text.
        if (!response.Success)
        {
            throw AMIException.LoginFailed(response.Message ?? "Unknown error");
        }

        IsLoggedIn = true;
    }

    /// <summary>
    /// Send an AMI action and wait for response
    /// </summary>
    public async Task<AMIResponse> SendActionAsync(string action, Dictionary<string, string>? parameters = null)
    {
        // Checks only the connection and not IsLoggedIn, so the Login action itself can be sent.
        if (_stream == null || !IsConnected)
            throw AMIException.NotConnected;

        // A fixed prefix followed by the counter; the third action sent gets the suffix "-3".
        var actionId = $"alsatia-{Interlocked.Increment(ref _actionIdCounter)}";
        
        var actionBuilder = new StringBuilder();
        // The wire format is one "Key: Value" line per header, each ended by CRLF, with an empty
        // line closing the action.
        actionBuilder.Append($"Action: {action}\r\n");
        actionBuilder.Append($"ActionID: {actionId}\r\n");
        
        if (parameters != null)
        {
            foreach (var (key, value) in parameters)
            {
                // CR and LF are removed because a line break inside a value would start a new
                // header, and an empty line would end the action early. A null value is written as
                // an empty value.
                var safeValue = value?.Replace("\r", "").Replace("\n", "");
                actionBuilder.Append($"{key}: {safeValue}\r\n");
            }
        }
        
        actionBuilder.Append("\r\n");
        var actionStr = actionBuilder.ToString();

        // Continuations run asynchronously so the caller's code after the await does not run
        // inside TrySetResult on the receive loop and hold up the parsing of later messages.
        var tcs = new TaskCompletionSource<AMIResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that arrives at once still finds its waiter.
        _pendingActions[actionId] = tcs;

        // Send the action
        try
        {
            var bytes = Encoding.UTF8.GetBytes(actionStr);
            // The write is synchronous because a lock cannot contain an await.
            lock (_sendLock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }
        catch (Exception ex)
        {
            // On a write error the waiter is removed again and the error is wrapped in an
            // AMIException that names the action.
            _pendingActions.TryRemove(actionId, out _);
            throw new AMIException($"Failed to send action '{action}'", ex);
        }

        // Wait for response with timeout
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // After 10 s the waiter is removed and failed with Timeout. Because the reply path and the
        // timeout both use TryRemove, only the first of them completes the task.
        using var registration = timeoutCts.Token.Register(() =>
        {
            if (_pendingActions.TryRemove(actionId, out var pending))
            {
                pending.TrySetException(AMIException.Timeout);
            }
        });

        return await tcs.Task;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Each read takes at most 64 KiB; a longer message is joined from several reads in
        // _buffer.
        var readBuffer = new byte[65536];
        
        try
        {
            // The loop ends on cancellation, or when CloseConnection has set the stream to null.
            while (!ct.IsCancellationRequested && _stream != null)
            {
                int bytesRead;
                try
                {
                    bytesRead = await _stream.ReadAsync(readBuffer, 0, readBuffer.Length, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A read error that follows cancellation is part of a shutdown, so it is not
                    // logged as a failure.
                    if (ct.IsCancellationRequested)
                        return;
                    _log.Error("[AMI] Receive error, scheduling reconnect", ex);
                    // Other read errors mark the service disconnected and schedule a reconnect;
                    // the stream is left for the next ConnectAsync to replace.
                    IsConnected = false;
                    IsLoggedIn = false;
                    ConnectionStateChanged?.Invoke();
                    ScheduleReconnect();
                    return;
                }

                // A read of zero bytes means the server closed the connection.
                if (bytesRead == 0)
                {
                    _log.Info("[AMI] Connection closed by server, scheduling reconnect");
                    IsConnected = false;
                    IsLoggedIn = false;
                    ConnectionStateChanged?.Invoke();
                    ScheduleReconnect();
                    return;
                }

                var data = Encoding.UTF8.GetString(readBuffer, 0, bytesRead);
                // Text is added to the shared buffer, where it may finish a message that an
                // earlier read left incomplete.
                _buffer.Append(data);

                // Process complete messages (terminated by \r\n\r\n)
                ProcessBuffer();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on cancellation
        }
    }

    private void ProcessBuffer()
    {
        while (true)
        {
            // For example, with the buffer "Response: Success\r\nActionID: a-1\r\n\r\nEvent: Ne",
            // the first message is parsed and "Event: Ne" stays until the next read completes it.
            var content = _buffer.ToString();
            var messageEnd = content.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            
            if (messageEnd < 0)
                break;

            var message = content[..messageEnd];
            // Removes the message together with its four-character terminator.
            _buffer.Remove(0, messageEnd + 4);

            ParseMessage(message);
        }
    }

    private void ParseMessage(string message)
    {
        // Keys are compared without regard to case, so "Uniqueid" and "UniqueID" find the same
        // header. A repeated key keeps its last value.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var line in message.Split("\r\n"))
        {
            // The line is split at the first colon only, so values that contain colons, such as
            // "IVR: Main", stay whole. Lines without a colon, or that start with one, are skipped.
            var idx = line.IndexOf(':');
            if (idx > 0)
            {
                var key = line[..idx].Trim();
                var value = line[(idx + 1)..].Trim();
                headers[key] = value;
            }
        }

        // Check if it's a response to an action
        if (headers.TryGetValue("ActionID", out var actionId) &&
            _pendingActions.TryRemove(actionId, out var tcs))
        {
            // Success is true only for a Response header equal to "Success" in any case; "Error"
            // or a missing header gives false.
            var response = new AMIResponse
            {
                ActionId = actionId,
                Success = headers.TryGetValue("Response", out var resp) 
                    && resp.Equals("Success", StringComparison.OrdinalIgnoreCase),
                Message = headers.GetValueOrDefault("Message"),
                Headers = headers
            };
            
            tcs.TrySetResult(response);
            return;
        }

        // Handle event messages
        if (headers.TryGetValue("Event", out var eventType))
        {
            // A message whose ActionID has no waiter, such as a status event sent after its reply
            // was already matched, ends up here as an ordinary event.
            HandleEvent(eventType, headers);
        }
    }

    private void HandleEvent(string type, Dictionary<string, string> headers)
    {
        // Log all events related to calls and queues for debugging
        if (type is "VarSet" or "QueueCallerJoin" or "QueueCallerLeave" or 
            "QueueParams" or "QueueMember" or "QueueEntry" or "Newchannel" or
            "QueueStatusComplete" or "Newexten")
        {
            // Only header keys spelled exactly as listed are logged, because this "is" pattern
            // compares strings with case.
            _log.Debug($"[AMI] Event: {type} - {string.Join(", ", headers.Where(kv => kv.Key is "Variable" or "Value" or "Queue" or "Calls" or "CallerIDNum" or "Application" or "Channel" or "Context" or "AppData" or "Name" or "Max" or "Interface" or "Status" or "Paused" or "CallsTaken" or "MemberName").Select(kv => $"{kv.Key}={kv.Value}"))}");
        }
        
        switch (type)
        {
            case "Newchannel":
                HandleNewChannel(headers);
                break;
                
            case "Hangup":
                HandleHangup(headers);
                break;
                
            case "Newstate":
                HandleNewState(headers);
                break;
                
            case "VarSet":
                HandleVarSet(headers);
                break;
                
            // Detect IVR when execution reaches IVR context
            case "Newexten":
                HandleNewexten(headers);
                break;
                
            case "QueueCallerJoin":
                HandleQueueCallerJoin(headers);
                break;
                
            case "QueueCallerLeave":
                HandleQueueCallerLeave(headers);
                break;
                
            case "QueueParams":
                HandleQueueParams(headers);
                break;
                
            case "QueueMember":
                HandleQueueMember(headers);
                break;
                
            case "QueueEntry":
                HandleQueueEntry(headers);
                break;
                
            case "QueueStatusComplete":
                HandleQueueStatusComplete(headers);
                break;
                
            case "DialBegin":
                HandleDial(headers, isBegin: true);
                break;
                
            case "DialEnd":
                HandleDial(headers, isBegin: false);
                break;
                
            case "BridgeEnter":
            case "BridgeLeave":
                HandleBridge(headers);
                break;
                
            default:
                // Every event type not listed above is only logged by name.
                _log.Debug($"[AMI] Event: {type}");
                break;
        }
    }

    private void HandleNewChannel(Dictionary<string, string> headers)
    {
        // Events without both Channel and Uniqueid are ignored.
        if (!headers.TryGetValue("Channel", out var channel) ||
            !headers.TryGetValue("Uniqueid", out var uniqueId))
            return;

        var callerIdNum = headers.GetValueOrDefault("CallerIDNum");
        var callerIdName = headers.GetValueOrDefault("CallerIDName");
        
        _log.Info($"[AMI] NEW CHANNEL: Channel={channel} UniqueId={uniqueId} " +
                  $"CallerIDNum={callerIdNum ?? "nil"} CallerIDName={callerIdName ?? "nil"} " +
                  $"Exten={headers.GetValueOrDefault("Exten") ?? "nil"} " +
                  $"Context={headers.GetValueOrDefault("Context") ?? "nil"}");
        
        var ch = new AMIChannel
        {
            Channel = channel,
            UniqueId = uniqueId,
            CallerIdNum = callerIdNum,
            CallerIdName = callerIdName,
            ConnectedLineNum = headers.GetValueOrDefault("ConnectedLineNum"),
            ConnectedLineName = headers.GetValueOrDefault("ConnectedLineName"),
            State = headers.GetValueOrDefault("ChannelState") ?? "0",
            StateDesc = headers.GetValueOrDefault("ChannelStateDesc") ?? ""
        };

        // A repeated Newchannel with the same Uniqueid replaces the earlier entry.
        ActiveChannels[uniqueId] = ch;
        
        // Store DID from Exten if available
        if (headers.TryGetValue("Exten", out var exten) && 
            !string.IsNullOrEmpty(exten) && exten != "s")
        {
            // An Exten such as "2000" is cached as DID; an empty Exten or "s" is not. A DID sent
            // later in a VarSet overwrites this value.
            var varDict = _variablesCache.GetOrAdd(uniqueId, _ => new ConcurrentDictionary<string, string>());
            varDict["DID"] = exten;
            _log.Debug($"[AMI] Cached DID from Exten: {exten}");
        }

        // Publish call info after 300ms (to allow VarSet events to arrive)
        _log.Debug($"[AMI] Waiting 300ms for VarSet events...");
        // The task is not awaited. Every new channel ends in UpdateCurrentCallInfo, so the channel
        // that was created last becomes the current call.
        Task.Run(async () =>
        {
            await Task.Delay(300);
            _log.Debug($"[AMI] 300ms passed, publishing currentCallInfo");
            if (ActiveChannels.TryGetValue(uniqueId, out var updatedCh))
            {
                UpdateCurrentCallInfo(updatedCh);
            }
            else
            {
                // The channel hung up during the wait, so no call info is published for it.
                _log.Warning($"[AMI] Channel {uniqueId} no longer in ActiveChannels!");
            }
        });
    }

    private void HandleHangup(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Uniqueid", out var uniqueId))
            return;

        // The channel is removed, but its cached variables stay until the next
        // UpdateCurrentCallInfo clears the other channels.
        ActiveChannels.TryRemove(uniqueId, out _);
        
        if (CurrentCallInfo?.UniqueId == uniqueId)
        {
            CurrentCallInfo = null;
            CurrentCallInfoChanged?.Invoke(null);
        }

        // The event is raised for every hangup that has a Uniqueid, including those of channels
        // that were never tracked; Cause defaults to "0".
        OnCallEvent?.Invoke(new AMICallEvent.Hangup
        {
            UniqueId = uniqueId,
            Cause = headers.GetValueOrDefault("Cause") ?? "0"
        });
    }

    private void HandleNewState(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Uniqueid", out var uniqueId))
            return;

        // State updates for untracked channels are dropped.
        if (!ActiveChannels.TryGetValue(uniqueId, out var ch))
            return;

        // A missing header keeps the earlier value.
        ch.State = headers.GetValueOrDefault("ChannelState") ?? ch.State;
        ch.StateDesc = headers.GetValueOrDefault("ChannelStateDesc") ?? ch.StateDesc;

        ActiveChannels[uniqueId] = ch;
    }

    private void HandleVarSet(Dictionary<string, string> headers)
    {
        // Needs all three headers; a VarSet missing any of them is ignored.
        if (!headers.TryGetValue("Uniqueid", out var uniqueId) ||
            !headers.TryGetValue("Variable", out var variable) ||
            !headers.TryGetValue("Value", out var value))
            return;

        _log.Debug($"[AMI-VARSET] Variable={variable} Value={value} UniqueId={uniqueId}");

        // Store important variables in cache
        if (ImportantVars.Contains(variable))
        {
            var varDict = _variablesCache.GetOrAdd(uniqueId, _ => new ConcurrentDictionary<string, string>());
            varDict[variable] = value;
            _log.Debug($"[AMI] Cached {variable} = {value} for {uniqueId}");
        }

        // Update current call info if this is for the active call
        if (CurrentCallInfo != null && CurrentCallInfo.UniqueId == uniqueId)
        {
            ApplyVariableToCallInfo(variable, value, CurrentCallInfo);
            CurrentCallInfoChanged?.Invoke(CurrentCallInfo);
        }
    }
    
    private void HandleNewexten(Dictionary<string, string> headers)
    {
        // All four headers must be present; any other Newexten is ignored.
        if (!headers.TryGetValue("Uniqueid", out var uniqueId) ||
            !headers.TryGetValue("Context", out var context) ||
            !headers.TryGetValue("Application", out var application) ||
            !headers.TryGetValue("AppData", out var appData))
            return;

        // Detect IVR: NoOp with IVR: prefix in AppData
        if (application == "NoOp" && appData.StartsWith("IVR:"))
        {
            // For example, AppData "IVR: Main Menu" gives "Main Menu". Replace removes every
            // "IVR:" in the text, not only the prefix.
            var ivrName = appData.Replace("IVR:", "").Trim();
            // A context such as "IVR-3" is used as the IVR path; any other context gives none.
            var ivrId = context.StartsWith("IVR-") ? context : null;
            
            _log.Debug($"[AMI-Newexten] Extracted IVR Name: '{ivrName}' from NoOp in context: {context}");
            
            // Cache IVR name
            var varDict = _variablesCache.GetOrAdd(uniqueId, _ => new ConcurrentDictionary<string, string>());
            // Cached under names that ApplyVariableToCallInfo handles, so a call info published
            // later still picks up an IVR that was seen before publication.
            varDict["IVR_NAME_EXTRACTED"] = ivrName;
            if (ivrId != null)
                varDict["IVR_ID"] = ivrId;
            
            // Update current call info
            if (CurrentCallInfo != null && CurrentCallInfo.UniqueId == uniqueId)
            {
                CurrentCallInfo.IvrName = ivrName;
                if (ivrId != null)
                    CurrentCallInfo.IvrPath = ivrId;
                CurrentCallInfoChanged?.Invoke(CurrentCallInfo);
                _log.Debug($"[AMI] Updated currentCallInfo with IVR: {ivrName}");
            }
        }
    }

    private void HandleQueueCallerJoin(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Uniqueid", out var uniqueId) ||
            !headers.TryGetValue("Queue", out var queue) ||
            !headers.TryGetValue("Position", out var posStr))
            return;

        // A Position that cannot be parsed gives 0.
        int.TryParse(posStr, out var position);

        if (CurrentCallInfo != null && CurrentCallInfo.UniqueId == uniqueId)
        {
            CurrentCallInfo.QueueName = queue;
            CurrentCallInfo.QueuePosition = position;
            CurrentCallInfoChanged?.Invoke(CurrentCallInfo);
        }

        // The event is raised for any channel, not only the current call.
        OnCallEvent?.Invoke(new AMICallEvent.QueueJoin
        {
            UniqueId = uniqueId,
            Queue = queue,
            Position = position
        });
    }

    private void HandleQueueCallerLeave(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Uniqueid", out var uniqueId) ||
            !headers.TryGetValue("Queue", out var queue))
            return;

        // A missing or non-numeric HoldTime gives 0, because the null from GetValueOrDefault makes
        // TryParse fail.
        int.TryParse(headers.GetValueOrDefault("HoldTime"), out var waitTime);

        if (CurrentCallInfo != null && CurrentCallInfo.UniqueId == uniqueId)
        {
            CurrentCallInfo.QueueWaitTime = waitTime;
            CurrentCallInfoChanged?.Invoke(CurrentCallInfo);
        }

        OnCallEvent?.Invoke(new AMICallEvent.QueueLeave
        {
            UniqueId = uniqueId,
            Queue = queue,
            WaitTime = waitTime
        });
    }

    private void HandleQueueParams(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Queue", out var queueName))
            return;

        // The queue entry is created when this is the first event for the queue name.
        var queue = QueueStatus.GetOrAdd(queueName, _ => new AMIQueue { Name = queueName });
        
        // A missing or invalid Max or Calls gives 0.
        int.TryParse(headers.GetValueOrDefault("Max"), out var max);
        int.TryParse(headers.GetValueOrDefault("Calls"), out var calls);

        queue.MaxLen = max;
        queue.Callers = calls;
        // Members are cleared because the QueueMember events that follow list them all again;
        // without this, each status request would add duplicates.
        queue.Members.Clear();

        _log.Debug($"[AMI] QueueParams: {queueName} max={max} callers={calls}");
    }

    private void HandleQueueMember(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Queue", out var queueName))
            return;

        // MemberName is preferred to Name and StateInterface to Interface, and Paused is true only
        // for the value "1".
        var member = new AMIQueueMember
        {
            Name = headers.GetValueOrDefault("MemberName") ?? headers.GetValueOrDefault("Name") ?? "",
            Interface = headers.GetValueOrDefault("StateInterface") ?? headers.GetValueOrDefault("Interface") ?? "",
            Status = int.TryParse(headers.GetValueOrDefault("Status"), out var status) ? status : 0,
            Paused = headers.GetValueOrDefault("Paused") == "1",
            CallsTaken = int.TryParse(headers.GetValueOrDefault("CallsTaken"), out var taken) ? taken : 0
        };

        // A member whose queue has had no QueueParams yet is discarded.
        if (QueueStatus.TryGetValue(queueName, out var queue))
        {
            queue.Members.Add(member);
            _log.Debug($"[AMI] QueueMember: {queueName} member={member.Name} status={member.Status}");
        }
    }

    private void HandleQueueEntry(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Queue", out var queueName))
            return;

        if (QueueStatus.TryGetValue(queueName, out var queue))
        {
            int.TryParse(headers.GetValueOrDefault("Position"), out var position);
            // Callers only rises: with Calls 2 and an entry at position 3 it becomes 3, while an
            // entry at position 1 leaves it at 2.
            if (position > queue.Callers)
                queue.Callers = position;

            _log.Debug($"[AMI] QueueEntry: {queueName} position={position} caller={headers.GetValueOrDefault("CallerIDNum")}");
        }
    }

    /// <summary>
    /// Created by GetQueueStatusAsync; it completes with true on QueueStatusComplete or with false
    /// when the 5-second wait runs out.
    /// </summary>
    private TaskCompletionSource<bool>? _queueStatusTcs;

    private void HandleQueueStatusComplete(Dictionary<string, string> headers)
    {
        _log.Info($"[AMI] QueueStatusComplete — {QueueStatus.Count} queues loaded");
        // When no status request is waiting, the field is null and the event is only logged.
        _queueStatusTcs?.TrySetResult(true);
    }

    private void HandleDial(Dictionary<string, string> headers, bool isBegin)
    {
        if (!headers.TryGetValue("Uniqueid", out var uniqueId))
            return;

        // Only DialBegin records the DialString, and only on a tracked channel; DialEnd changes
        // nothing.
        if (isBegin && ActiveChannels.TryGetValue(uniqueId, out var ch))
        {
            ch.DialedNumber = headers.GetValueOrDefault("DialString");
            ActiveChannels[uniqueId] = ch;
        }
    }

    private void HandleBridge(Dictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Uniqueid", out var uniqueId))
            return;

        // Enter and leave are handled alike: BridgeId takes whatever BridgeUniqueid header the
        // event carries, or null.
        if (CurrentCallInfo != null && CurrentCallInfo.UniqueId == uniqueId)
        {
            CurrentCallInfo.BridgeId = headers.GetValueOrDefault("BridgeUniqueid");
            CurrentCallInfoChanged?.Invoke(CurrentCallInfo);
        }
    }

    private void ApplyVariableToCallInfo(string variable, string value, AMICallInfo info)
    {
        // Names are compared with case, and names that are not listed are ignored.
        switch (variable)
        {
            case "FROM_DID" or "DID":
                info.DidNumber = value;
                _log.Debug($"[AMI] Set DID: {value}");
                break;

            case "INBOUND_ROUTE" or "FROM_DID_NAME" or "INBOUNDDESC":
                info.InboundRouteLabel = value;
                _log.Debug($"[AMI] Set Inbound Route: {value}");
                break;

            case "IVR_SELECTION" or "IVR_CONTEXT" or "IVRCHOICE":
                // Build IVR path incrementally
                var currentPath = info.IvrPath ?? "";
                // The path grows by one step per value. For example, "ivr-1" followed by "2" gives
                // "ivr-1 → 2", while a value already contained in the text, such as "1", is not
                // appended.
                if (!currentPath.Contains(value))
                {
                    info.IvrPath = string.IsNullOrEmpty(currentPath) ? value : $"{currentPath} → {value}";
                }
                _log.Debug($"[AMI] IVR Path now: {info.IvrPath ?? ""} (added: {value})");
                break;

            case "IVR_NAME" or "IVRDESC" or "IVRNAME" or "IVR_NAME_EXTRACTED":
                info.IvrName = value;
                _log.Debug($"[AMI] Set IVR Name: '{value}' from variable '{variable}'");
                break;

            case "IVR_ID":
                // IVR_ID replaces the whole path instead of extending it.
                info.IvrPath = value;
                break;

            case "QUEUENAME" or "QUEUE_NAME" or "QUEUE":
                info.QueueName = value;
                _log.Debug($"[AMI] Set Queue: {value}");
                break;

            case "HOLDTIME" or "QUEUEWAITTIME" or "QUEUETIME" or "QEHOLDTIME":
                // Non-numeric values are ignored and the previous wait time is kept.
                if (int.TryParse(value, out var secs))
                {
                    info.QueueWaitTime = secs;
                    _log.Debug($"[AMI] Set Queue Wait Time: {secs}s");
                }
                break;

            case "QUEUEPOSITION":
                if (int.TryParse(value, out var pos))
                {
                    info.QueuePosition = pos;
                    _log.Debug($"[AMI] Set Queue Position: {pos}");
                }
                break;

            case "ROUTEDESC":
                // This writes the same field as INBOUND_ROUTE, so the last one applied wins.
                info.InboundRouteLabel = value;
                _log.Debug($"[AMI] Set Route Description: {value}");
                break;

            case "__PBX_APP" or "PBX_APP":
                info.PbxAppType = value;
                _log.Debug($"[AMI] Set PBX App Type: '{value}'");
                break;

            case "__PBX_APP_DESC" or "PBX_APP_DESC":
                // If it's a queue, label as queue description; otherwise set ivrName
                if (info.PbxAppType == "QUEUE")
                {
                    info.QueueDescription = value;
                    _log.Debug($"[AMI] Set Queue Description from __PBX_APP_DESC: '{value}'");
                }
                else
                {
                    info.IvrName = value;
                    _log.Debug($"[AMI] Set IVR Name from __PBX_APP_DESC: '{value}'");
                }
                break;

            case "__INCOMING_DESTINATION" or "INCOMING_DESTINATION":
                // Fallback: use the destination as DID if not already set
                if (string.IsNullOrEmpty(info.DidNumber))
                {
                    info.DidNumber = value;
                    _log.Debug($"[AMI] Set DID from INCOMING_DESTINATION: '{value}'");
                }
                break;
        }
    }

    private void UpdateCurrentCallInfo(AMIChannel channel)
    {
        CallDirection direction;
        
        // Direction comes from the channel text and the caller number. "PJSIP/1000-00000001" with
        // caller "1000" is Outgoing, the same channel with caller "0123456789" (longer than 6
        // characters) is Incoming, and any channel that is not SIP or PJSIP, such as "Local/…", is
        // Internal.
        if (channel.Channel.StartsWith("PJSIP/") || channel.Channel.StartsWith("SIP/"))
        {
            // SIP channel - determine direction from caller ID
            if (channel.Channel.Contains("-in-") || (channel.CallerIdNum?.Length ?? 0) > 6)
                direction = CallDirection.Incoming;
            else
                direction = CallDirection.Outgoing;
        }
        else
        {
            direction = CallDirection.Internal;
        }

        // A new object is built on each call, so handlers keep the instance they received while
        // later updates go to this one.
        var info = new AMICallInfo
        {
            UniqueId = channel.UniqueId,
            Channel = channel.Channel,
            CallerIdNum = channel.CallerIdNum,
            CallerIdName = channel.CallerIdName,
            Direction = direction
        };

        // Check variables cache for this channel
        if (_variablesCache.TryGetValue(channel.UniqueId, out var vars))
        {
            _log.Debug($"[AMI] Applying {vars.Count} cached variables to call info");
            // The cached variables are applied in the dictionary's enumeration order, which
            // matters for cases that depend on earlier values, such as __PBX_APP_DESC.
            foreach (var (key, value) in vars)
            {
                ApplyVariableToCallInfo(key, value, info);
            }
        }

        // Clean up old channels from cache
        foreach (var key in _variablesCache.Keys.ToList())
        {
            if (key != channel.UniqueId)
            {
                _variablesCache.TryRemove(key, out _);
                _log.Debug($"[AMI] Cleaned up old cache for {key}");
            }
        }

        // The previous current call, if any, is replaced without a separate notice.
        CurrentCallInfo = info;
        CurrentCallInfoChanged?.Invoke(info);
        
        _log.Info($"[AMI] Published currentCallInfo: DID={info.DidNumber ?? "nil"}, " +
                  $"IVR={info.IvrPath ?? "nil"}, Queue={info.QueueName ?? "nil"}");
        // Raised after CurrentCallInfoChanged, with the same instance.
        OnCallEvent?.Invoke(new AMICallEvent.NewCall { Info = info });
    }

    /// <summary>
    /// Originate a call from an extension
    /// </summary>
    public async Task OriginateAsync(string channel, string extension, string context = "from-internal", int priority = 1, string? callerId = null)
    {
        // Priority is sent as its decimal text, and CallerID is added only when one is given.
        var @params = new Dictionary<string, string>
        {
            ["Channel"] = channel,
            ["Exten"] = extension,
            ["Context"] = context,
            ["Priority"] = priority.ToString(),
            ["Async"] = "true"
        };
        
        if (callerId != null)
            @params["CallerID"] = callerId;

        var response = await SendActionAsync("Originate", @params);

        if (!response.Success)
        {
            // A rejected Originate throws with the server's message, or "Originate failed" when
            // there is none.
            throw AMIException.ActionFailed(response.Message ?? "Originate failed");
        }
    }

    /// <summary>
    /// Hangup a specific channel
    /// </summary>
    public async Task HangupChannelAsync(string channel)
    {
        var response = await SendActionAsync("Hangup", new Dictionary<string, string>
        {
            ["Channel"] = channel
        });

        if (!response.Success)
        {
            // A failure reply throws with the server's message, or "Hangup failed" when there is
            // none.
            throw AMIException.ActionFailed(response.Message ?? "Hangup failed");
        }
    }

    /// <summary>
    /// Get current queue status
    /// </summary>
    public async Task<List<AMIQueue>> GetQueueStatusAsync()
    {
        // The cache is cleared first, so queues that are missing from this reply disappear from
        // the result.
        QueueStatus.Clear();
        // Created before the request is sent, so a QueueStatusComplete that arrives quickly is not
        // missed.
        _queueStatusTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reply only acknowledges the request; the queue data arrives afterwards as
        // QueueParams, QueueMember and QueueEntry events.
        await SendActionAsync("QueueStatus");

        // Wait for QueueStatusComplete event or 5-second timeout as safety net
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        cts.Token.Register(() => _queueStatusTcs?.TrySetResult(false));
        // Whether the wait ended on the complete event or on the timeout, whatever has been
        // collected so far is returned.
        await _queueStatusTcs.Task;

        _log.Info($"[AMI] GetQueueStatusAsync returning {QueueStatus.Count} queues");
        // Returns a copied list, so later events do not change the collection the caller received.
        return [.. QueueStatus.Values];
    }

    /// <summary>
    /// Transfer a call
    /// </summary>
    public async Task RedirectAsync(string channel, string extension, string context = "from-internal", int priority = 1)
    {
        var response = await SendActionAsync("Redirect", new Dictionary<string, string>
        {
            ["Channel"] = channel,
            ["Exten"] = extension,
            ["Context"] = context,
            ["Priority"] = priority.ToString()
        });

        if (!response.Success)
        {
            // A failure reply throws with the server's message, or "Redirect failed" when there is
            // none.
            throw AMIException.ActionFailed(response.Message ?? "Redirect failed");
        }
    }

    public void Dispose()
    {
        // Further calls do nothing; the connection flags are not reset and ConnectionStateChanged
        // is not raised.
        if (_disposed) return;
        _disposed = true;

        _reconnectCts?.Cancel();
        _receiveCts?.Cancel();
        CloseConnection();

        // Waiting actions are cancelled, so their callers get a canceled task at once instead of
        // waiting for the timeout.
        foreach (var (key, tcs) in _pendingActions)
        {
            if (_pendingActions.TryRemove(key, out var pending))
                pending.TrySetCanceled();
        }
    }
}
