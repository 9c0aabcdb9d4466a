/*
 * WPF binding converters that turn model enums, account Ids, durations and timestamps into
 * brushes, glyphs and display strings for the views. Each Convert first narrows the incoming
 * object with a type pattern and falls back to a default when the bound value is null or of
 * another type, so an unset binding gives a neutral result instead of an exception. The two SIP
 * account converters look up the live registration table from SIPService through App.GetService on
 * every call. All ConvertBack methods throw except those of EqualityConverter and
 * DialRuleConditionLabelConverter, so the rest suit only one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using NorroLor.Models;

namespace NorroLor.Converters;

/// <summary>Maps CallState to a status-indicator brush.</summary>
public class CallStateToBrushConverter : IValueConverter
{
    /// <summary>
    /// A non-CallState value, including null, is treated as Idle. Idle has no arm of its own, so it
    /// gets the same fallback brush as Ended. A new SolidColorBrush is built on every call.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var state = value is CallState cs ? cs : CallState.Idle;
        return state switch
        {
            CallState.Connected                         => new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)),
            CallState.Ringing or CallState.Incoming     => new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF)),
            CallState.Dialing or CallState.Connecting   => new SolidColorBrush(Color.FromRgb(0xAF, 0x52, 0xDE)),
            CallState.Held                              => new SolidColorBrush(Color.FromRgb(0xFF, 0x95, 0x00)),
            CallState.Ended                             => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
            CallState.Error                             => new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30)),
            _                                           => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
        };
    }

    /// <summary>
    /// Throws, so a binding that uses this converter must not be TwoWay.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps RegistrationState to a status brush.</summary>
public class RegistrationStateToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than a RegistrationState becomes None and gets the fallback brush. Ok and
        // Failed reuse the same RGB values as Connected and Error in CallStateToBrushConverter.
        var state = value is RegistrationState rs ? rs : RegistrationState.None;
        return state switch
        {
            RegistrationState.Ok       => new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)),
            RegistrationState.Progress => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)),
            RegistrationState.Failed   => new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30)),
            _                          => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps CallDirection to a Unicode glyph: ↙ inbound, ↗ outbound, ↔ internal.</summary>
public class CallDirectionToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns "?" both for a non-CallDirection value and for a cast integer outside the three
        // named members, such as (CallDirection)7.
        if (value is not CallDirection dir) return "?";
        return dir switch
        {
            CallDirection.Incoming => "↙",
            CallDirection.Outgoing => "↗",
            CallDirection.Internal => "↔",
            _                      => "?",
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Maps CallDirection to an icon/foreground brush.
/// Pass false (bool) as parameter to get red for an unanswered incoming call instead of direction-based colour.
/// </summary>
public class CallDirectionToBrushConverter : IValueConverter
{
    /// <summary>
    /// These brushes are static and shared by every call and every instance, unlike the other
    /// converters here, which allocate a new brush each time.
    /// </summary>
    private static readonly SolidColorBrush Red    = new(Color.FromRgb(0xFF, 0x3B, 0x30));
    private static readonly SolidColorBrush Green  = new(Color.FromRgb(0x34, 0xC7, 0x59));
    private static readonly SolidColorBrush Blue   = new(Color.FromRgb(0x00, 0x7A, 0xFF));
    private static readonly SolidColorBrush Grey   = new(Color.FromRgb(0x8E, 0x8E, 0x93));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed bool parameter is honoured. A null or string ConverterParameter, including
        // the text "False" written in XAML, is not a bool and counts as answered.
        bool answered = parameter is bool b ? b : true;
        // A non-CallDirection value defaults to Outgoing, so it gets the Outgoing brush rather
        // than the fallback.
        var dir = value is CallDirection d ? d : CallDirection.Outgoing;

        // The missed-call override applies only to Incoming. With answered set to false, Outgoing
        // still maps to its usual brush and Internal to the fallback.
        if (!answered && dir == CallDirection.Incoming) return Red;

        return dir switch
        {
            CallDirection.Incoming => Green,
            CallDirection.Outgoing => Blue,
            _                      => Grey,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Resolves a SIP account's registration state by looking up the account Id (Guid)
/// in SIPService.AccountStatuses. Returns the brush for that state.
/// Multi-binding: values[0] = the account Id.
/// </summary>
public class SIPAccountIdToRegBrushConverter : IMultiValueConverter
{
    /// <summary>
    /// Only values[0] is read. Any other bindings in the MultiBinding still make WPF call Convert
    /// again whenever they change.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var state = ResolveState(values);
        return state switch
        {
            RegistrationState.Ok       => new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)),
            RegistrationState.Progress => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)),
            RegistrationState.Failed   => new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30)),
            _                          => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Turns the bound Guid into a RegistrationState through three guards. It returns None when
    /// values is empty or values[0] is not a Guid, when no SIPService is available, or when the Id
    /// has no entry in AccountStatuses. Because it is internal and static, other code in the
    /// assembly can call it without an instance.
    /// </summary>
    internal static RegistrationState ResolveState(object[] values)
    {
        if (values.Length < 1 || values[0] is not Guid id)
            return RegistrationState.None;

        var sip = App.GetService<NorroLor.Services.SIPService>();
        if (sip is null) return RegistrationState.None;

        if (!sip.AccountStatuses.TryGetValue(id, out var status))
            return RegistrationState.None;

        return status.State;
    }
}

/// <summary>
/// Resolves a SIP account's display text from SIPService.AccountStatuses by matching SIPAccount.Id.
/// Falls back to "Not registered" if the account isn't in the dictionary.
/// </summary>
public class SIPAccountIdToRegTextConverter : IMultiValueConverter
{
    /// <summary>
    /// Applies the same guards as ResolveState but returns "Not registered" on each failure path.
    /// An account missing from AccountStatuses therefore reads the same as one with no service
    /// available.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 1 || values[0] is not Guid id)
            return "Not registered";

        var sip = App.GetService<NorroLor.Services.SIPService>();
        if (sip is null) return "Not registered";

        if (!sip.AccountStatuses.TryGetValue(id, out var status))
            return "Not registered";

        var label = status.State.GetDisplayName();
        // Error detail is appended only in the Failed state and only when it has visible text. For
        // example, Failed with Error "408 Timeout" yields Failed's display name followed by " —
        // 408 Timeout", while Progress with an Error set shows just its name.
        if (status.State == RegistrationState.Failed && !string.IsNullOrWhiteSpace(status.Error))
            label += " — " + status.Error;
        return label;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps LicenseTier to an accent brush.</summary>
public class LicenseTierToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-LicenseTier value is treated as FREE, which shares its RGB value with the fallback
        // arm.
        var tier = value is LicenseTier t ? t : LicenseTier.FREE;
        return tier switch
        {
            LicenseTier.FREE       => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
            LicenseTier.PRO        => new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF)),
            LicenseTier.ENTERPRISE => new SolidColorBrush(Color.FromRgb(0xAF, 0x52, 0xDE)),
            _                      => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Maps MessageChannel to an accent brush.</summary>
public class MessageChannelToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-MessageChannel value defaults to SMS, so it gets the SMS brush rather than the
        // fallback.
        var channel = value is MessageChannel c ? c : MessageChannel.SMS;
        return channel switch
        {
            MessageChannel.SMS      => new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)),
            MessageChannel.WhatsApp => new SolidColorBrush(Color.FromRgb(0x00, 0x88, 0xCC)),
            _                       => new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Converts double/int seconds to "m:ss" or "h:mm:ss" format.</summary>
public class DurationToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Accepts double, int and TimeSpan. Any other type, such as long, float or null, becomes 0
        // and renders as "0:00".
        double seconds = value switch
        {
            double d                       => d,
            int i                          => i,
            TimeSpan span                  => span.TotalSeconds,
            _                              => 0,
        };

        // Zero and negative durations both collapse to "0:00".
        if (seconds <= 0) return "0:00";

        var ts = TimeSpan.FromSeconds(seconds);
        // The hours field appears only from one hour up and does not wrap at whole days, and below
        // an hour the minutes shown are total minutes. For example, 125 s gives "2:05", 3725 s
        // gives "1:02:05" and 90000 s gives "25:00:00". Fractional seconds are dropped because
        // only the whole Seconds component is shown.
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts a DateTime to a relative string: "HH:mm" if today, "Yesterday", day name if this week, otherwise "dd/MM".
/// </summary>
public class RelativeTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DateTime dt) return "";

        // ToLocalTime leaves a Local-kind value unchanged and treats an Unspecified-kind value as
        // UTC, so stored times need the correct Kind for the buckets below to be right.
        var local = dt.ToLocalTime();
        var today = DateTime.Today;

        // Checks run from newest to oldest and the first match wins. With today a Friday: a time
        // today gives "14:30", Thursday gives "Yesterday", the Saturday six days back gives its
        // short day name, and the previous Friday, seven days back, fails the > test and gives
        // "dd/MM".
        if (local.Date == today)
            return local.ToString("HH:mm");

        if (local.Date == today.AddDays(-1))
            return "Yesterday";

        // The format strings are applied without a provider, so the thread's current culture
        // chooses the day names, not the culture argument.
        if (local.Date > today.AddDays(-7))
            return local.ToString("ddd");

        return local.ToString("dd/MM");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Two-way converter: compares any value via ToString against ConverterParameter.
/// ConvertBack returns the parameter string typed as the target type.
/// </summary>
public class EqualityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Compares the two ToString results ordinally, ignoring case, so an enum value Dark
        // matches the parameter "dark". A null on either side yields false instead of throwing.
        if (value is null || parameter is null) return false;
        return string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Acts only when the target reports true and the parameter is a string. On false, or with
        // another parameter type, it returns Binding.DoNothing, so the source is left untouched.
        if (value is true && parameter is string param)
        {
            // For an enum target the string is parsed ignoring case, for example "dark" into
            // AppTheme.Dark. If parsing fails, or the target is not an enum, the raw parameter
            // string is returned.
            if (targetType.IsEnum && Enum.TryParse(targetType, param, ignoreCase: true, out var enumResult))
                return enumResult;
            return param;
        }
        return Binding.DoNothing;
    }
}

/// <summary>Converts a DialRuleCondition enum to a human-readable label for ComboBox items.</summary>
public class DialRuleConditionLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-DialRuleCondition value passes through as its ToString, or as an empty string for
        // null. An enum member without a label arm shows its member name.
        if (value is not DialRuleCondition cond) return value?.ToString() ?? "";
        return cond switch
        {
            DialRuleCondition.StartsWith        => "Starts with",
            DialRuleCondition.EndsWith          => "Ends with",
            DialRuleCondition.Contains          => "Contains",
            DialRuleCondition.Equals            => "Equals",
            DialRuleCondition.Regex             => "Regex",
            DialRuleCondition.LengthEquals      => "Length equals",
            DialRuleCondition.LengthGreaterThan => "Length >",
            DialRuleCondition.LengthLessThan    => "Length <",
            _                                   => cond.ToString(),
        };
    }

    /// <summary>
    /// Returns Binding.DoNothing instead of throwing, so a two-way binding through this converter
    /// leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Multi-value converter: returns true when ALL input values are true.
/// </summary>
public class MultiBoolAndConverter : IMultiValueConverter
{
    /// <summary>
    /// Only a boxed true counts. Non-bool entries, such as an unset binding value, count as false,
    /// and an empty values array yields true because All is vacuously true.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.All(v => v is true);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
