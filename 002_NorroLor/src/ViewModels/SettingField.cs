/*
 * Models one editable settings entry whose text Value also serves as a checkbox through BoolValue.
 * Both properties write the same field and raise change notices for both names, so two-way
 * bindings to either stay in step. IsBoolean decides which keys are shown as switches, and
 * DisplayName gives the label.
 */
namespace NorroLor.ViewModels;

public class SettingField : NorroLor.Helpers.ObservableObject
{
    public string Key { get; set; } = "";
    public string Hint { get; set; } = "";
    public bool IsSecret { get; set; }

    private string _value = "";
    public string Value
    {
        get => _value;
        set
        {
            // BoolValue is derived from this text, so its notice has to fire too.
            if (SetProperty(ref _value, value, nameof(Value)))
            {
                OnPropertyChanged(nameof(BoolValue));
            }
        }
    }
    
    /// <summary>
    /// Only the master switch and the per-event keys starting with "event_" count as on/off;
    /// "event_url" is the endpoint's text field.
    /// </summary>
    public bool IsBoolean => Key == "events_enabled" || (Key.StartsWith("event_", System.StringComparison.Ordinal) && Key != "event_url");
    
    public bool BoolValue
    {
        // "true" in any case counts as on; any other text, including an empty one, counts as off.
        get => string.Equals(_value, "true", System.StringComparison.OrdinalIgnoreCase);
        set
        {
            var strVal = value ? "true" : "false";
            // Stored in lowercase, so the text Value reads "true" or "false".
            if (SetProperty(ref _value, strVal, nameof(Value)))
            {
                OnPropertyChanged(nameof(BoolValue));
            }
        }
    }

    /// <summary>
    /// The fallback turns "sip_server" into "Sip server" by uppercasing only the first character;
    /// it needs a non-empty Key because Substring(0, 1) takes one character.
    /// </summary>
    public string DisplayName => Key switch
    {
        "url" => "Base URL",
        "lookup_url" => "Lookup URL (optional template, e.g. https://api/lookup?number={phone})",
        "api_key" => "API Key (Bearer token)",
        "headers" => "Extra Headers (JSON)",
        "event_url" => "Events Endpoint URL",
        "hmac_secret" => "HMAC Secret (optional)",
        "events_enabled" => "Send call events",
        "event_ringing" => "Event: call_ringing (incoming ring)",
        "event_answered" => "Event: call_answered",
        "event_ended" => "Event: call_ended",
        "event_missed" => "Event: call_missed",
        "event_outgoing" => "Event: call_outgoing",
        "event_rejected" => "Event: call_rejected",
        _ => Key.Replace("_", " ").ToUpper().Substring(0, 1) + Key.Replace("_", " ").Substring(1)
    };
}
