using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace NorroLor.ViewModels;

/// <summary>
/// One box, two destinations, chosen from what the user typed.
///
/// The box recognises whether it was handed a provisioning code or a licence key
/// and sends it down that path: a key goes through <see cref="LicenseService.ActivateAsync"/>
/// and the seat-eviction dialog, a code through <see cref="ProvisionConsumeService.ConnectWithCodeAsync"/>,
/// held under the consume lock.
/// </summary>
public class ActivationBoxViewModel : ObservableObject
{
    private readonly LicenseService _license;
    private readonly LogService _log;

    public ActivationBoxViewModel(LicenseService license, LogService log)
    {
        _license = license;
        _log = log;
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, CanActivate);
    }

    /// <summary>
    /// Raised with <c>"licensed"</c> after a key is accepted, or <c>"connected"</c>
    /// after a code is used, so the host screen can close only what it should.
    /// </summary>
    public event EventHandler<string>? Activated;

    private string _input = "";
    /// <summary>What is typed into the box — a provisioning code or a licence key.</summary>
    public string Input
    {
        get => _input;
        set
        {
            // Only a real change clears the previous result and re-evaluates the caption, so
            // re-setting the same text keeps a shown message.
            if (!SetProperty(ref _input, value)) return;
            ResultText = null;
            OnPropertyChanged(nameof(RecognitionText));
            OnPropertyChanged(nameof(RecognitionBrush));
        }
    }

    private bool _isWorking;
    public bool IsWorking
    {
        get => _isWorking;
        private set => SetProperty(ref _isWorking, value);
    }

    /// <summary>
    /// Shared static brushes used from every instance; they are created once and never mutated.
    /// </summary>
    private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(52, 199, 89));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(255, 59, 48));
    private static readonly Brush HintBrush = new SolidColorBrush(Color.FromRgb(142, 142, 147));

    private string? _resultText;
    private bool _resultIsError;
    public string? ResultText
    {
        get => _resultText;
        private set => SetProperty(ref _resultText, value);
    }
    public Brush ResultBrush => _resultIsError ? ErrorBrush : OkBrush;

    /// <summary>
    /// What the text under the box says the input is.
    /// </summary>
    public string RecognitionText => Kind() switch
    {
        InputKind.Empty => "The code from your administrator, or your licence key",
        InputKind.Code => "✓ Code from your administrator — type it exactly as you received it",
        InputKind.LicenceKey => "✓ Licence key",
        _ => "Like 120-X7K2Q9 (code) or BP-XXXX-XXXX-XXXX-XXXX (licence key)",
    };
    public Brush RecognitionBrush => Kind() is InputKind.Code or InputKind.LicenceKey ? OkBrush : HintBrush;

    public AsyncRelayCommand ActivateCommand { get; }

    /// <summary>What the string resolves to, in the same order Activate tries them.</summary>
    private enum InputKind { Empty, Code, LicenceKey, Unknown }

    /// <summary>
    /// Also re-evaluated by the command, so the button stays disabled for empty or unrecognised
    /// input and while a request runs.
    /// </summary>
    private bool CanActivate() => !IsWorking && Kind() is InputKind.Code or InputKind.LicenceKey;

    /// <summary>The same test <see cref="ActivateAsync"/> makes, so the caption can never disagree with the click.</summary>
    private InputKind Kind() => Classify(Input, out _);

    /// <summary>
    /// Decides which destination the string belongs to, and returns the licence
    /// key already normalised when that is what it is — so activation is handed
    /// the exact string the server checks, not the string as typed.
    /// </summary>
    private static InputKind Classify(string text, out string? licenceKey)
    {
        licenceKey = null;
        var value = text.Trim();
        if (value.Length == 0) return InputKind.Empty;

        // Letters and digits only, so whatever separators a paste brought along
        // fall away before the shape is judged.
        var compact = new string(value.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // 18 compact characters are "BP" plus four groups of four, e.g. "bp 1234 abcd efgh 5678"
        // becomes BP-1234-ABCD-EFGH-5678.
        if (compact.Length == 18
            && compact.StartsWith("BP"))
        {
            var body = compact[2..];
            var candidate = $"BP-{body[..4]}-{body[4..8]}-{body[8..12]}-{body[12..]}";
            // A string with the right length and prefix that fails the key format falls through to
            // the code test instead of being rejected.
            if (LicenseService.IsValidKeyFormat(candidate))
            {
                licenceKey = candidate;
                return InputKind.LicenceKey;
            }
        }

        // The code test gets the trimmed text, not the compacted one, so separators inside a code
        // still count.
        return ProvisionConsumeService.LooksLikeCode(value) ? InputKind.Code : InputKind.Unknown;
    }

    private async Task ActivateAsync()
    {
        var typed = Input;
        // Re-classified at click time rather than trusting the caption, since Input may have
        // changed since the last refresh.
        var kind = Classify(typed, out var key);
        if (IsWorking || kind is InputKind.Empty or InputKind.Unknown) return;

        IsWorking = true;
        ResultText = null;
        try
        {
            // The normalised key is sent, not the typed text; anything else that passed
            // classification is a code.
            if (kind == InputKind.LicenceKey && key != null)
                await ActivateKeyAsync(key);
            else
                await ConnectWithCodeAsync(typed);
        }
        catch (Exception ex)
        {
            _log.Error($"[Activation] Failed: {ex}");
            Show("Something went wrong. Try again.", error: true);
        }
        finally
        {
            IsWorking = false;
        }
    }

    private async Task ActivateKeyAsync(string key)
    {
        await _license.ActivateAsync(key);

        // Activation can report success for a different key already held; only a matching key
        // counts, and the seat dialog is offered only when the server listed seats to free.
        if ((!_license.IsActivated || _license.LicenseKey != key)
            && _license.ShowEvictDialog && _license.EvictCandidates.Count > 0)
            await ChooseSeatAsync();

        if (_license.IsActivated && _license.LicenseKey == key)
        {
            // Clearing Input also clears ResultText through its setter, so the success message
            // must be shown after this.
            Input = "";
            Show($"Licence active: {_license.PackageDisplayName}. Now add your SIP account in Settings → Accounts.",
                error: false);
            Activated?.Invoke(this, "licensed");
        }
        else
        {
            Show(_license.ActivationError ?? "The licence key was not accepted.", error: true);
        }
    }

    /// <summary>
    /// Full seat → let the user choose, then retry. Cancelling leaves
    /// nothing freed.
    /// </summary>
    private async Task ChooseSeatAsync()
    {
        // Without a running application there is no UI thread to host the dialog, so eviction is
        // neither offered nor cancelled.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        // The dialog is built on the UI thread whichever thread this continuation resumes on;
        // owning it to the active window keeps it in front.
        var chosen = await dispatcher.InvokeAsync(() =>
        {
            var dlg = new Views.Dialogs.EvictCandidatesDialog(_license.EvictCandidates)
            {
                Owner = Application.Current?.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive)
                        ?? Application.Current?.MainWindow,
            };
            return dlg.ShowDialog() == true ? dlg.SelectedCandidate : null;
        }).Task;

        if (chosen != null) await _license.EvictAndRetryActivationAsync(chosen);
        else _license.CancelEviction();
    }

    /// <summary>
    /// Provisioning code → exchange it, write the endpoint, store the credentials.
    /// Held under <see cref="PendingProvisionToken.ConsumeLock"/> — two racing
    /// exchanges on one code burn it.
    /// </summary>
    private async Task ConnectWithCodeAsync(string code)
    {
        var consume = App.GetService<ProvisionConsumeService>();
        if (consume == null) return;
        // Waits at most 30 seconds for another exchange to finish rather than queueing behind it
        // indefinitely.
        if (!await PendingProvisionToken.ConsumeLock.WaitAsync(TimeSpan.FromSeconds(30)))
        {
            Show("Another connection is in progress. Try again in a moment.", error: true);
            return;
        }
        ConsumeResult result;
        try
        {
            result = await consume.ConnectWithCodeAsync(code);
        }
        finally
        {
            // Released before the result is handled, so UI updates and the Activated handlers
            // never run while the lock is held.
            PendingProvisionToken.ConsumeLock.Release();
        }
        _log.Info($"[Code] Result: outcome={result.Outcome}, message={result.Message ?? "(none)"}, extension={result.Extension ?? "(none)"}");

        if (result.Outcome == ConsumeOutcome.Success)
        {
            Input = "";
            Show($"Connected: extension {result.Extension}.", error: false);
            Activated?.Invoke(this, "connected");
        }
        else
        {
            Show(result.Message ?? "The code could not be used.", error: true);
        }
    }

    private void Show(string text, bool error)
    {
        // The colour flag is set before the text, and ResultBrush is raised by hand because it has
        // no setter of its own.
        _resultIsError = error;
        ResultText = text;
        OnPropertyChanged(nameof(ResultBrush));
    }
}
