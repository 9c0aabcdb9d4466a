/*
 * Shows a Windows Forms tray icon for a WPF phone app whose colour and tooltip follow SIP call and
 * registration state. Initialize builds four coloured icons and the menu, then subscribes to SIP
 * and AMI events; each event queues UpdateIcon on the dispatcher. The context menu is rebuilt from
 * current state every time it opens. From it the user can answer, decline, hang up, mute, hold or
 * resume the first active call, open the main window or Settings, or quit. Dispose releases the
 * tray icon, the menu and the generated icons.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using Forms = System.Windows.Forms;

namespace NorroLor.Services;

/// <summary>
/// Owns the NotifyIcon, its context menu and the four generated icons until Dispose runs.
/// </summary>
public class TrayIconService : IDisposable
{
    private readonly LogService _log;
    private readonly SIPService _sip;
    private readonly SettingsService _settings;
    private readonly AMIService _ami;
    private Forms.NotifyIcon? _notifyIcon;
    private Forms.ContextMenuStrip? _contextMenu;
    /// <summary>
    /// WPF dispatcher that receives every queued UI update; falls back to the current thread's
    /// dispatcher when no WPF Application exists.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private bool _isDisposed;

    /// <summary>
    /// Status icons built once in Initialize, swapped by UpdateIcon and disposed in Dispose.
    /// </summary>
    private Icon? _iconGreen;
    private Icon? _iconOrange;
    private Icon? _iconRed;
    private Icon? _iconGray;

    /// <summary>
    /// Releases the raw icon handle that Bitmap.GetHicon creates in CreateColoredIcon.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public TrayIconService(LogService log, SIPService sip, SettingsService settings, AMIService ami)
    {
        _log = log;
        _sip = sip;
        _settings = settings;
        _ami = ami;
        _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    }

    public void Initialize()
    {
        // A second call returns early, so icons, the menu and event handlers are not created
        // twice.
        if (_notifyIcon != null)
            return;

        _log.Info("[Tray] Initializing system tray icon");

        _iconGreen  = CreateColoredIcon(Color.Green);
        _iconOrange = CreateColoredIcon(Color.Orange);
        _iconRed    = CreateColoredIcon(Color.Red);
        _iconGray   = CreateColoredIcon(Color.Gray);

        _contextMenu = new Forms.ContextMenuStrip();
        // The menu is rebuilt on every Opening, so it shows live call and account state instead of
        // a snapshot from setup time.
        _contextMenu.Opening += (_, _) => RebuildContextMenu();

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _iconGray,
            Text = "NorroLor",
            ContextMenuStrip = _contextMenu,
            Visible = true
        };

        _notifyIcon.DoubleClick += OnTrayDoubleClick;
        _notifyIcon.MouseClick += OnTrayMouseClick;

        _sip.OnCallStateChanged += _ => DispatchUpdate();
        _sip.OnIncomingCall += _ => DispatchUpdate();
        // Only changes to accounts, BLF or active calls affect the tray; other property changes
        // are ignored.
        _sip.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(_sip.AccountStatuses)
                or nameof(_sip.BlfStatuses) or nameof(_sip.ActiveCalls))
                DispatchUpdate();
        };
        _ami.ConnectionStateChanged += () => DispatchUpdate();

        UpdateIcon();

        _log.Info("[Tray] System tray icon initialized");
    }

    public void Shutdown()
    {
        _log.Info("[Tray] Shutting down system tray icon");
        // Shutdown logs and disposes; after it, Show, Hide and UpdateIcon do nothing because
        // _notifyIcon is null.
        Dispose();
    }

    public void Show()
    {
        if (_notifyIcon != null)
            _notifyIcon.Visible = true;
    }

    public void Hide()
    {
        if (_notifyIcon != null)
            _notifyIcon.Visible = false;
    }

    /// <summary>
    /// Picks the icon by priority: any active call is orange, else any account registered Ok is
    /// green, else accounts that exist but none are Ok is red, else gray. Example: three accounts,
    /// one Ok, no call gives green with tooltip "NorroLor — 1/3 accounts registered".
    /// </summary>
    private void UpdateIcon()
    {
        // Does nothing before Initialize or after Dispose.
        if (_notifyIcon == null)
            return;

        bool hasActiveCall = _sip.ActiveCalls.Count > 0;
        bool hasRegisteredAccount = _sip.AccountStatuses.Values.Any(s => s.State == RegistrationState.Ok);

        if (hasActiveCall)
        {
            _notifyIcon.Icon = _iconOrange;
            _notifyIcon.Text = $"NorroLor — {GetStatusText()}";
        }
        else if (hasRegisteredAccount)
        {
            _notifyIcon.Icon = _iconGreen;
            _notifyIcon.Text = $"NorroLor — {GetStatusText()}";
        }
        else if (_sip.AccountStatuses.Count > 0)
        {
            _notifyIcon.Icon = _iconRed;
            _notifyIcon.Text = $"NorroLor — {GetStatusText()}";
        }
        else
        {
            _notifyIcon.Icon = _iconGray;
            _notifyIcon.Text = "NorroLor — No accounts configured";
        }
    }

    /// <summary>
    /// Describes only the first active call when one exists; otherwise it summarises registrations.
    /// Example: Connected 75 seconds ago gives "In call — 01:15"; with no call and 2 of 2 accounts
    /// Ok it gives "All accounts registered".
    /// </summary>
    private string GetStatusText()
    {
        var activeCall = _sip.ActiveCalls.FirstOrDefault();
        if (activeCall != null)
        {
            return activeCall.State switch
            {
                CallState.Ringing or CallState.Incoming => "Incoming call...",
                CallState.Dialing => "Calling...",
                CallState.Connected => $"In call — {FormatDuration(activeCall.ConnectTime)}",
                CallState.Held => "On Hold",
                _ => "Active"
            };
        }

        // Counts accounts whose registration State is Ok against every entry in AccountStatuses,
        // including failed or in-progress ones.
        var registeredCount = _sip.AccountStatuses.Values.Count(s => s.State == RegistrationState.Ok);
        var total = _sip.AccountStatuses.Count;

        if (total == 0)
            return "No accounts configured";

        if (registeredCount == total)
            return "All accounts registered";

        if (registeredCount > 0)
            return $"{registeredCount}/{total} accounts registered";

        return "No accounts registered";
    }

    /// <summary>
    /// Builds the menu from scratch: header, status, call controls when a call exists, Open and
    /// Settings, up to five accounts, AMI when enabled, a BLF summary when entries exist, Quit and
    /// the version.
    /// </summary>
    private void RebuildContextMenu()
    {
        if (_contextMenu == null)
            return;

        // Clearing first stops items from piling up across openings.
        _contextMenu.Items.Clear();

        var statusEmoji = GetStatusEmoji();
        var headerItem = new Forms.ToolStripMenuItem($"{statusEmoji} NorroLor")
        {
            Enabled = false
        };
        // The header keeps its base font family and size, made bold.
        headerItem.Font = new Font(headerItem.Font, System.Drawing.FontStyle.Bold);
        _contextMenu.Items.Add(headerItem);

        var statusLine = new Forms.ToolStripMenuItem($"   {GetStatusText()}")
        {
            Enabled = false
        };
        _contextMenu.Items.Add(statusLine);

        _contextMenu.Items.Add(new Forms.ToolStripSeparator());

        // The click handlers below capture this call object, so they act on the call that was
        // first when the menu opened.
        var activeCall = _sip.ActiveCalls.FirstOrDefault();
        if (activeCall != null)
        {
            var directionIcon = activeCall.Direction == CallDirection.Incoming ? "📞↙" : "📞↗";
            var callLine = new Forms.ToolStripMenuItem($"{directionIcon} {activeCall.DisplayName}")
            {
                Enabled = false
            };
            _contextMenu.Items.Add(callLine);

            // The remote address gets its own line only when it differs from the display name, so
            // the same text is not shown twice.
            if (activeCall.RemoteAddress != activeCall.DisplayName)
            {
                var remoteLine = new Forms.ToolStripMenuItem($"    {activeCall.RemoteAddress}")
                {
                    Enabled = false
                };
                _contextMenu.Items.Add(remoteLine);
            }

            var durationLine = new Forms.ToolStripMenuItem($"    Duration: {FormatDuration(activeCall.ConnectTime)}")
            {
                Enabled = false
            };
            _contextMenu.Items.Add(durationLine);

            // Ringing or incoming calls offer Answer and Decline; connected or held calls offer
            // Hangup, Mute and Hold or Resume; any other state shows no controls.
            if (activeCall.State is CallState.Ringing or CallState.Incoming)
            {
                var answerItem = new Forms.ToolStripMenuItem("✅ Answer");
                answerItem.Click += (_, _) => _sip.AnswerCall(activeCall);
                _contextMenu.Items.Add(answerItem);

                var declineItem = new Forms.ToolStripMenuItem("❌ Decline");
                declineItem.Click += (_, _) => _sip.DeclineCall(activeCall);
                _contextMenu.Items.Add(declineItem);
            }
            else if (activeCall.State is CallState.Connected or CallState.Held)
            {
                var hangupItem = new Forms.ToolStripMenuItem("📕 Hangup");
                hangupItem.Click += (_, _) => _sip.Hangup(activeCall);
                _contextMenu.Items.Add(hangupItem);

                var muteItem = new Forms.ToolStripMenuItem(activeCall.IsMuted ? "🔇 Unmute" : "🎤 Mute");
                muteItem.Click += (_, _) => _sip.ToggleMute();
                _contextMenu.Items.Add(muteItem);

                if (activeCall.State == CallState.Held)
                {
                    var resumeItem = new Forms.ToolStripMenuItem("▶ Resume");
                    resumeItem.Click += (_, _) => _sip.Resume(activeCall);
                    _contextMenu.Items.Add(resumeItem);
                }
                else
                {
                    var holdItem = new Forms.ToolStripMenuItem("⏸ Hold");
                    holdItem.Click += (_, _) => _sip.Hold(activeCall);
                    _contextMenu.Items.Add(holdItem);
                }
            }

            _contextMenu.Items.Add(new Forms.ToolStripSeparator());
        }

        var openItem = new Forms.ToolStripMenuItem("Open Phone");
        openItem.Click += (_, _) => BringMainWindowToFront();
        _contextMenu.Items.Add(openItem);

        var settingsItem = new Forms.ToolStripMenuItem("Settings...");
        // If GetService returns null, only the window is brought forward and Settings does not
        // open.
        settingsItem.Click += (_, _) =>
        {
            BringMainWindowToFront();
            // Queued after the window is brought forward, so Settings opens over it.
            _dispatcher.BeginInvoke(new Action(() => App.GetService<ViewModels.MainViewModel>()?.OpenSettingsCommand.Execute(null)));
        };
        _contextMenu.Items.Add(settingsItem);

        _contextMenu.Items.Add(new Forms.ToolStripSeparator());

        var accountsHeader = new Forms.ToolStripMenuItem("ACCOUNTS")
        {
            Enabled = false
        };
        // Smaller font marks ACCOUNTS as a section label.
        accountsHeader.Font = new Font(accountsHeader.Font.FontFamily, 8f);
        _contextMenu.Items.Add(accountsHeader);

        var accounts = _settings.Accounts;
        // At most five accounts are listed, in settings order. Example: seven accounts gives five
        // lines plus "+2 more".
        var accountsToShow = accounts.Take(5).ToList();

        foreach (var account in accountsToShow)
        {
            var (icon, displayStatus) = GetAccountStatusDisplay(account);
            var accountItem = new Forms.ToolStripMenuItem($"{icon} {account.DisplayName} ({displayStatus})")
            {
                Enabled = false
            };
            _contextMenu.Items.Add(accountItem);
        }

        if (accounts.Count > 5)
        {
            var moreItem = new Forms.ToolStripMenuItem($"+{accounts.Count - 5} more")
            {
                Enabled = false
            };
            _contextMenu.Items.Add(moreItem);
        }

        _contextMenu.Items.Add(new Forms.ToolStripSeparator());

        if (_settings.AmiSettings.Enabled)
        {
            var amiIcon = _ami.IsConnected ? "🟢" : "🔴";
            var amiStatus = _ami.IsConnected ? "Connected" : "Disconnected";
            var amiItem = new Forms.ToolStripMenuItem($"AMI: {amiIcon} {amiStatus}")
            {
                Enabled = false
            };
            _contextMenu.Items.Add(amiItem);
            _contextMenu.Items.Add(new Forms.ToolStripSeparator());
        }

        if (_settings.BlfEntries.Count > 0)
        {
            // Extensions with no entry in BlfStatuses count as Unknown, which none of the three
            // counts include. Example: four entries with Available, Available, Busy and one
            // missing give "BLF: 🟢2 🔴1".
            var blfStatuses = _settings.BlfEntries
                .Select(e => _sip.BlfStatuses.TryGetValue(e.Extension, out var s) ? s : BLFStatus.Unknown)
                .ToList();

            var availableCount = blfStatuses.Count(s => s == BLFStatus.Available);
            var busyCount = blfStatuses.Count(s => s == BLFStatus.Busy);
            var ringingCount = blfStatuses.Count(s => s == BLFStatus.Ringing);

            var parts = new List<string>();
            if (availableCount > 0) parts.Add($"🟢{availableCount}");
            if (busyCount > 0) parts.Add($"🔴{busyCount}");
            if (ringingCount > 0) parts.Add($"🟠{ringingCount}");

            // When nothing is available, busy or ringing, the line says "No activity".
            var blfSummary = parts.Count > 0 ? string.Join(" ", parts) : "No activity";

            var blfItem = new Forms.ToolStripMenuItem($"BLF: {blfSummary}")
            {
                Enabled = false
            };
            _contextMenu.Items.Add(blfItem);
            _contextMenu.Items.Add(new Forms.ToolStripSeparator());
        }

        var quitItem = new Forms.ToolStripMenuItem("Quit NorroLor");
        quitItem.Click += (_, _) =>
        {
            _log.Info("[Tray] Quit requested from tray menu");
            // Shutdown is queued on the application dispatcher, so the menu click handler returns
            // before the app begins to close.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Windows.Application.Current.Shutdown();
            }));
        };
        _contextMenu.Items.Add(quitItem);

        var versionItem = new Forms.ToolStripMenuItem($"v{VersionHelper.AppVersion}")
        {
            Enabled = false
        };
        _contextMenu.Items.Add(versionItem);
    }

    private void OnTrayDoubleClick(object? sender, EventArgs e)
    {
        BringMainWindowToFront();
    }

    private void OnTrayMouseClick(object? sender, Forms.MouseEventArgs e)
    {
        // Only the left button opens the window; the right button is left to show the context
        // menu.
        if (e.Button == Forms.MouseButtons.Left)
        {
            BringMainWindowToFront();
        }
    }

    /// <summary>
    /// True only when the setting allows tray use and the icon exists and is visible, so it is
    /// false before Initialize, after Hide and after Dispose.
    /// </summary>
    public bool ShouldMinimizeToTray()
    {
        return _settings.UiSettings.ShowInSystemTray && _notifyIcon?.Visible == true;
    }

    /// <summary>
    /// Queues UpdateIcon at Background priority, so it runs on the dispatcher's thread whichever
    /// thread raised the event.
    /// </summary>
    private void DispatchUpdate()
    {
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateIcon));
    }

    /// <summary>
    /// Queued on the dispatcher so it can be called from tray events and menu clicks alike.
    /// </summary>
    private void BringMainWindowToFront()
    {
        _dispatcher.BeginInvoke(new Action(() =>
        {
            var mainWindow = System.Windows.Application.Current?.MainWindow;
            if (mainWindow != null)
            {
                mainWindow.Show();
                // Restores a minimized window before activating it.
                mainWindow.WindowState = WindowState.Normal;
                mainWindow.Activate();
                // Setting Topmost and clearing it lifts the window above other windows without
                // leaving it always on top.
                mainWindow.Topmost = true;
                mainWindow.Topmost = false;
                mainWindow.Focus();
            }
        }));
    }

    /// <summary>
    /// Follows the same priority order as UpdateIcon, so the menu header colour matches the tray
    /// icon.
    /// </summary>
    private string GetStatusEmoji()
    {
        var hasActiveCall = _sip.ActiveCalls.Count > 0;
        var hasRegisteredAccount = _sip.AccountStatuses.Values.Any(s => s.State == RegistrationState.Ok);

        if (hasActiveCall) return "🟠";
        if (hasRegisteredAccount) return "🟢";
        if (_sip.AccountStatuses.Count > 0) return "🔴";
        return "⚪";
    }

    /// <summary>
    /// An account with no status entry, or in any state other than Ok, Progress or Failed, is shown
    /// as "Disabled".
    /// </summary>
    private (string icon, string text) GetAccountStatusDisplay(SIPAccount account)
    {
        if (_sip.AccountStatuses.TryGetValue(account.Id, out var status))
        {
            return status.State switch
            {
                RegistrationState.Ok => ("🟢", "Registered"),
                RegistrationState.Progress => ("🟠", "Registering..."),
                RegistrationState.Failed => ("🔴", "Failed"),
                _ => ("⚪", "Disabled")
            };
        }
        return ("⚪", "Disabled");
    }

    /// <summary>
    /// Returns elapsed time since connect as MM:SS, or "00:00" when there is no connect time.
    /// Minutes do not roll into hours: 3725 seconds gives "62:05". A connect time in the future is
    /// clamped to zero rather than going negative.
    /// </summary>
    private static string FormatDuration(DateTime? connectTime)
    {
        if (!connectTime.HasValue)
            return "00:00";

        var duration = (int)(DateTime.Now - connectTime.Value).TotalSeconds;
        if (duration < 0) duration = 0;

        var minutes = duration / 60;
        var seconds = duration % 60;
        return $"{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// Draws a 16x16 icon: a coloured circle inset by one pixel, with two white dots joined by a
    /// white line on top. The bitmap, graphics and brushes are disposed on return; only the cloned
    /// icon survives.
    /// </summary>
    private static Icon CreateColoredIcon(Color color)
    {
        using var bitmap = new Bitmap(16, 16);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);

        using var brush = new SolidBrush(color);
        graphics.FillEllipse(brush, 1, 1, 14, 14);

        using var phoneBrush = new SolidBrush(Color.White);
        graphics.FillEllipse(phoneBrush, 4, 4, 3, 3);
        graphics.FillEllipse(phoneBrush, 9, 9, 3, 3);

        using var pen = new Pen(Color.White, 2f);
        graphics.DrawLine(pen, 5, 6, 10, 10);

        var hIcon = bitmap.GetHicon();
        // Icon.FromHandle does not own the handle, so the clone is kept and the raw handle from
        // GetHicon is released with DestroyIcon right after.
        var icon = Icon.FromHandle(hIcon);
        var clone = (Icon)icon.Clone();
        DestroyIcon(hIcon);
        return clone;
    }

    public void Dispose()
    {
        // The flag makes repeated calls, including the one from Shutdown, do nothing.
        if (_isDisposed)
            return;

        _isDisposed = true;

        if (_notifyIcon != null)
        {
            // Hiding before disposal takes the icon out of the tray area.
            _notifyIcon.Visible = false;
            _notifyIcon.DoubleClick -= OnTrayDoubleClick;
            _notifyIcon.MouseClick -= OnTrayMouseClick;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _contextMenu?.Dispose();
        _contextMenu = null;

        _iconGreen?.Dispose();
        _iconOrange?.Dispose();
        _iconRed?.Dispose();
        _iconGray?.Dispose();

        GC.SuppressFinalize(this);
    }
}
