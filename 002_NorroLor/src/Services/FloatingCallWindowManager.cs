/*
 * Opens one floating popup window per live call or clicked history row and keeps the windows in a
 * dictionary. Live calls are keyed by call Id and history rows by "history-" plus the entry Id.
 * The constructor subscribes to the SIP service's incoming-call and call-state events, and both
 * lead to ShowPopupForCall. Every open, close and close-all step is queued onto the WPF
 * dispatcher, so those changes to the dictionary happen on the UI thread in queue order. Incoming
 * call and CRM data reach the right popups by normalized phone number through UpdateCallData and
 * UpdateCRMData. Shutdown unsubscribes from the SIP events and then closes every popup.
 */
using System.Linq;
using System.Windows;
using NorroLor.Models;
using NorroLor.ViewModels;
using NorroLor.Views;

namespace NorroLor.Services;

public class FloatingCallWindowManager
{
    private readonly SIPService _sipService;
    private readonly SettingsService _settingsService;
    private readonly LogService _log;
    private readonly LabelMappingService _labelMapping;
    private readonly FeatureGateService _featureGate;
    private readonly ContactsService _contacts;

    /// <summary>
    /// Nothing in this class removes an entry when a window closes on its own. Entries leave only
    /// through ClosePopup or CloseAllPopups, which is why ShowPopupForHistory checks IsVisible.
    /// </summary>
    private readonly Dictionary<string, CallPopupWindow> _popupWindows = new();

    public FloatingCallWindowManager(SIPService sipService, SettingsService settingsService,
        LogService log, LabelMappingService labelMapping, FeatureGateService featureGate,
        ContactsService? contacts = null)
    {
        _sipService = sipService;
        _settingsService = settingsService;
        _log = log;
        _labelMapping = labelMapping;
        _featureGate = featureGate;
        // May be null; it is handed to each popup view model unchanged.
        _contacts = contacts;

        _sipService.OnIncomingCall += OnIncomingCallReceived;
        _sipService.OnCallStateChanged += OnCallStateChanged;
    }

    public void ShowPopupForCall(ActiveCall call)
    {
        var settings = _settingsService.CallPopupSettings;

        // These gates run on the caller's thread before anything is queued. A popup is skipped
        // entirely when disabled, and per direction by ShowOnIncoming and ShowOnOutgoing.
        if (!settings.Enabled)
            return;

        if (call.Direction == CallDirection.Incoming && !settings.ShowOnIncoming)
            return;

        if (call.Direction == CallDirection.Outgoing && !settings.ShowOnOutgoing)
            return;

        // With no current Application nothing happens. Otherwise the work is queued and this
        // method returns before the window exists.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // A second event for the same call, such as Dialing and then EarlyMedia on one
                // outgoing call, lands here and only brings the existing popup forward.
                if (_popupWindows.TryGetValue(call.Id, out var existing))
                {
                    existing.Activate();
                    return;
                }

                var vm = new CallPopupViewModel(_sipService, _settingsService, _log, _labelMapping, _featureGate, _contacts);
                vm.InitializeFromCall(call);

                // Both handlers capture call.Id, so each close targets this popup's own key.
                vm.CloseRequested += (_, _) => ClosePopup(call.Id);
                vm.SendMessageRequested += (_, _) =>
                {
                    try
                    {
                        var main = App.GetService<MainViewModel>();
                        main?.OpenMessageForPhone(vm.PhoneNumber);
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[CallPopupMgr] SendMessageRequested handler failed: {ex.Message}");
                    }
                    // The popup closes whether or not opening the message view succeeded.
                    ClosePopup(call.Id);
                };

                var window = new CallPopupWindow(vm);
                // Positioning happens before Show so the chosen location applies when the window
                // first appears.
                PositionWindow(window, settings.Position);
                window.Show();
                window.Activate();
                window.Topmost = true;
                _popupWindows[call.Id] = window;
                _log.Info($"[CallPopupMgr] Opened popup for call {call.Id} at ({window.Left},{window.Top})");

                // Trigger CRM lookup proactively so the popup populates
                // with CRM data for this caller.
                var phoneForCrm = call.RemoteAddress;
                if (!string.IsNullOrWhiteSpace(phoneForCrm))
                {
                    try
                    {
                        var state = NorroLor.App.GetService<AppStateService>();
                        if (state != null)
                        {
                            var key = AppStateService.NormalizePhoneKey(phoneForCrm);
                            // The task is discarded, so only exceptions thrown before it returns
                            // reach the catch below.
                            _ = state.EnsureCRMLookupAsync(key, phoneForCrm);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[CallPopupMgr] CRM lookup trigger failed for {call.Id}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // If the failure comes before the dictionary assignment above, no entry is left
                // for this call.
                _log.Error($"[CallPopupMgr] ShowPopupForCall crashed for {call.Id}: {ex}");
            }
        });
    }

    public void ShowPopupForHistory(CallHistoryEntry entry)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // A row clicked again (a double click raises the click too) brings its open popup
            // forward, as ShowPopupForCall does; one closed by the window itself opens anew.
            var historyId = $"history-{entry.Id}";
            if (_popupWindows.TryGetValue(historyId, out var existing) && existing.IsVisible)
            {
                existing.Activate();
                return;
            }

            var vm = new CallPopupViewModel(_sipService, _settingsService, _log, _labelMapping, _featureGate, _contacts);
            vm.InitializeFromHistory(entry);

            vm.CloseRequested += (_, _) => ClosePopup(historyId);
            vm.SendMessageRequested += (_, _) =>
            {
                var main = App.GetService<MainViewModel>();
                main?.OpenMessageForPhone(vm.PhoneNumber);
                ClosePopup(historyId);
            };

            // History popups skip the enable and direction settings and the position setting; they
            // always open centered with their own title.
            var window = new CallPopupWindow(vm)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Title = "Call History"
            };
            window.Show();
            _popupWindows[historyId] = window;
        });
    }

    public void ClosePopup(string callId)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // An unknown key does nothing, so a repeated close is a no-op. The view model's
            // Cleanup runs before the window closes.
            if (_popupWindows.TryGetValue(callId, out var window))
            {
                (window.DataContext as CallPopupViewModel)?.Cleanup();
                window.Close();
                _popupWindows.Remove(callId);
                _log.Info($"[CallPopupMgr] Closed popup for call {callId}");
            }
        });
    }

    public void CloseAllPopups()
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Iterates a snapshot of the entries, closing each window, then empties the dictionary
            // in one step.
            foreach (var kvp in _popupWindows.ToList())
            {
                (kvp.Value.DataContext as CallPopupViewModel)?.Cleanup();
                kvp.Value.Close();
            }
            _popupWindows.Clear();
        });
    }

    // Margin from the work-area edge
    private const double EdgeMargin = 20.0;

    private static void PositionWindow(Window window, PopupPosition position)
    {
        var workArea = SystemParameters.WorkArea;
        window.WindowStartupLocation = WindowStartupLocation.Manual;

        switch (position)
        {
            case PopupPosition.TopRight:
                // Uses the window's declared Width. For example, a work-area right edge of 1920
                // and a Width of 400 give Left = 1920 - 400 - 20 = 1500.
                window.Left = workArea.Right - window.Width - EdgeMargin;
                window.Top = workArea.Top + EdgeMargin;
                break;
            case PopupPosition.TopLeft:
                window.Left = workArea.Left + EdgeMargin;
                window.Top = workArea.Top + EdgeMargin;
                break;
            case PopupPosition.BottomRight:
                // Anchor bottom edge — subscribe to SizeChanged so the popup
                // grows upward when content expands its height.
                window.Left = workArea.Right - window.Width - EdgeMargin;
                // Top starts at the margin line, leaving the window below the work area. The
                // SizeChanged handler lifts it once a real height is known.
                window.Top = workArea.Bottom - EdgeMargin;
                AnchorBottomOnSizeChanged(window, workArea, EdgeMargin);
                break;
            case PopupPosition.BottomLeft:
                // Same for bottom-left.
                window.Left = workArea.Left + EdgeMargin;
                window.Top = workArea.Bottom - EdgeMargin;
                AnchorBottomOnSizeChanged(window, workArea, EdgeMargin);
                break;
            case PopupPosition.Center:
                // Center replaces the Manual startup location set above.
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                break;
        }
    }

    /// <summary>
    /// Subscribes to SizeChanged so the popup's bottom edge stays anchored
    /// at work-area bottom - margin regardless of how its height changes.
    /// </summary>
    private static void AnchorBottomOnSizeChanged(Window window, System.Windows.Rect workArea, double margin)
    {
        System.Windows.SizeChangedEventHandler handler = (_, e) =>
        {
            if (!e.HeightChanged) return;
            // With a work-area bottom of 1040, a margin of 20 and an ActualHeight of 300, Top
            // becomes 720. Changes to width alone are ignored.
            window.Top = workArea.Bottom - window.ActualHeight - margin;
        };
        window.SizeChanged += handler;
        window.Closed += (_, _) =>
        {
            window.SizeChanged -= handler;
        };
    }

    private void OnIncomingCallReceived(ActiveCall call)
    {
        ShowPopupForCall(call);
    }

    private void OnCallStateChanged(ActiveCall call)
    {
        if (call.Direction == CallDirection.Outgoing)
        {
            // Outgoing calls pop up at Dialing or EarlyMedia, and a second matching state only
            // reactivates the existing popup. Incoming calls arrive through OnIncomingCall
            // instead.
            if (call.State == CallState.Dialing || call.State == CallState.EarlyMedia)
            {
                ShowPopupForCall(call);
            }
        }
    }

    public CallInfo? GetPopupCallInfo(string callId)
    {
        if (_popupWindows.TryGetValue(callId, out var window) &&
            window.DataContext is CallPopupViewModel vm)
        {
            // Returns null when no popup has that key or its DataContext is not a
            // CallPopupViewModel.
            return vm.PBXCallInfo;
        }
        return null;
    }

    public void UpdateCallData(string phoneKey, AMICallInfo? amiInfo, int? totalWaitTime = null)
    {
        foreach (var kvp in _popupWindows)
        {
            if (kvp.Value.DataContext is CallPopupViewModel vm)
            {
                var key = NorroLor.Services.AppStateService.NormalizePhoneKey(vm.PhoneNumber);
                // phoneKey must already be in NormalizePhoneKey form. Every popup whose number
                // matches is updated, so a live popup and a history popup for the same number both
                // receive the data.
                if (key == phoneKey)
                {
                    vm.UpdateFromAMI(amiInfo, totalWaitTime);
                }
            }
        }
    }

    public void UpdateCRMData(string phoneKey, Dictionary<string, IntegrationData>? crmData)
    {
        foreach (var kvp in _popupWindows)
        {
            if (kvp.Value.DataContext is CallPopupViewModel vm)
            {
                var key = NorroLor.Services.AppStateService.NormalizePhoneKey(vm.PhoneNumber);
                if (key == phoneKey)
                {
                    // Matching works as in UpdateCallData, and a null crmData is passed to the
                    // view model as is.
                    vm.UpdateFromCRM(crmData);
                }
            }
        }
    }

    public void Shutdown()
    {
        // Unsubscribing first stops SIP events from queueing new popups before the close-all is
        // queued.
        _sipService.OnIncomingCall -= OnIncomingCallReceived;
        _sipService.OnCallStateChanged -= OnCallStateChanged;
        CloseAllPopups();
    }
}
