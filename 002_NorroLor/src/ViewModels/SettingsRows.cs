/*
 * Row types for settings lists. CodecItem and LabelRow each have a fixed Id and one editable
 * property that raises change notices. PollingIntervalOption pairs a number of seconds with a
 * label and returns the label from ToString.
 */
namespace NorroLor.ViewModels;

public class CodecItem : NorroLor.Helpers.ObservableObject
{
    public string Id { get; }
    public string DisplayName { get; }

    private bool _enabled;
    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value, nameof(Enabled));
    }

    public CodecItem(string id, string displayName, bool enabled)
    {
        Id = id;
        DisplayName = displayName;
        // The field is set directly so that construction raises no change notice.
        _enabled = enabled;
    }
}

public class LabelRow : NorroLor.Helpers.ObservableObject
{
    public string Id { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value, nameof(Name));
    }

    public LabelRow(string id, string name)
    {
        Id = id;
        _name = name;
    }
}

public class PollingIntervalOption
{
    public int Seconds { get; }
    public string Display { get; }

    public PollingIntervalOption(int seconds, string display)
    {
        Seconds = seconds;
        Display = display;
    }

    /// <summary>
    /// A list control without a template shows this label for the item.
    /// </summary>
    public override string ToString() => Display;
}
