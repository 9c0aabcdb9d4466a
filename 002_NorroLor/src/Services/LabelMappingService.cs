using System.IO;
using System.Text.Json;

namespace NorroLor.Services;

/// <summary>
/// Friendly names for PBX identifiers shown on the call popup: IVR, queue and DID id → label,
/// kept in %APPDATA%\NorroLor\label_mappings.json.
/// </summary>
public class LabelMappingService
{
    private static readonly string MappingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor", "label_mappings.json");

    private readonly LogService _log;

    public Dictionary<string, string> IvrLabels { get; private set; } = new();
    public Dictionary<string, string> QueueLabels { get; private set; } = new();
    public Dictionary<string, string> DidLabels { get; private set; } = new();

    public LabelMappingService(LogService log)
    {
        _log = log;
        LoadMappings();
    }

    public void SetIVRLabel(string id, string label) => Set(IvrLabels, id, label);
    public void SetQueueLabel(string id, string label) => Set(QueueLabels, id, label);
    public void SetDIDLabel(string id, string label) => Set(DidLabels, id, label);

    public void RemoveIVRLabel(string id) => Remove(IvrLabels, id);
    public void RemoveQueueLabel(string id) => Remove(QueueLabels, id);
    public void RemoveDIDLabel(string id) => Remove(DidLabels, id);

    public string? GetIVRLabel(string id) => IvrLabels.GetValueOrDefault(id);
    public string? GetQueueLabel(string id) => QueueLabels.GetValueOrDefault(id);
    public string? GetDIDLabel(string id) => DidLabels.GetValueOrDefault(id);

    private void Set(Dictionary<string, string> map, string id, string label)
    {
        map[id] = label;
        SaveMappings();
    }

    private void Remove(Dictionary<string, string> map, string id)
    {
        if (map.Remove(id)) SaveMappings();
    }

    public void SaveMappings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MappingsFile)!);
            var file = new MappingsData { Ivr = IvrLabels, Queue = QueueLabels, Did = DidLabels };
            File.WriteAllText(MappingsFile, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { _log.Error("[Labels] Save failed: " + ex.Message); }
    }

    private void LoadMappings()
    {
        try
        {
            // A missing file leaves all three maps empty.
            if (!File.Exists(MappingsFile)) return;
            var file = JsonSerializer.Deserialize<MappingsData>(File.ReadAllText(MappingsFile));
            IvrLabels = file?.Ivr ?? new();
            QueueLabels = file?.Queue ?? new();
            DidLabels = file?.Did ?? new();
        }
        catch (Exception ex) { _log.Error("[Labels] Load failed: " + ex.Message); }
    }

    private sealed class MappingsData
    {
        public Dictionary<string, string>? Ivr { get; set; }
        public Dictionary<string, string>? Queue { get; set; }
        public Dictionary<string, string>? Did { get; set; }
    }
}
