using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalveBex.Configuration;

/// <summary>
/// Owns the in-memory config and config.json. Every read and write of _current and every file write
/// happens under _lock, so a Save or Merge never interleaves with a Load.
/// </summary>
public sealed class ConfigStore : IConfigProvider
{
    private readonly object _lock = new();
    private ServiceConfig _current = new();

    /// C:\ProgramData\elsaLio\HardwareService — holds config.json and the logs folder.
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elsaLio", "HardwareService");

    public static string LogDirectory { get; } = Path.Combine(DataDirectory, "logs");

    private static string ConfigPath { get; } = Path.Combine(DataDirectory, "config.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter() },
    };

    public ServiceConfig Current
    {
        get { lock (_lock) return _current; }
    }

    public ServiceConfig Load()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    // A file holding the JSON literal null gives defaults. Fields missing from the
                    // file keep their property-initializer defaults.
                    _current = JsonSerializer.Deserialize<ServiceConfig>(json, JsonOptions) ?? new ServiceConfig();
                }
                else
                {
                    _current = new ServiceConfig();
                    // First run writes the defaults, so a config.json exists to edit.
                    WriteUnlocked(_current);
                }
            }
            catch (Exception ex)
            {
                // A corrupt config must never take the workstation's hardware bridge down.
                Console.Error.WriteLine($"[config] failed to read {ConfigPath}, using defaults: {ex.Message}");
                // Defaults are kept in memory only. The unreadable file is left untouched on disk.
                _current = new ServiceConfig();
            }

            return _current;
        }
    }

    public ServiceConfig Save(ServiceConfig config)
    {
        lock (_lock)
        {
            // The file is written before _current is swapped, so a failed write throws and leaves
            // the in-memory config as it was.
            WriteUnlocked(config);
            _current = config;
            return _current;
        }
    }

    /// Merges a partial JSON object over the current config: absent fields keep
    /// their current values, including inside nested sections. Writes through.
    public ServiceConfig Merge(JsonElement patch)
    {
        lock (_lock)
        {
            // Serialized with the same camelCase options, so patch keys must match these camelCase
            // names exactly to merge onto them.
            var target = JsonSerializer.SerializeToNode(_current, JsonOptions)!.AsObject();
            // A non-object patch (array, number, null) changes nothing, but the current config is
            // still rewritten to disk.
            if (patch.ValueKind == JsonValueKind.Object)
            {
                var patchNode = JsonNode.Parse(patch.GetRawText())!.AsObject();
                MergeInto(target, patchNode);
            }

            var merged = target.Deserialize<ServiceConfig>(JsonOptions) ?? new ServiceConfig();
            WriteUnlocked(merged);
            _current = merged;
            return _current;
        }
    }

    /// <summary>
    /// Callers must hold _lock, because concurrent writers would share the one ".tmp" file.
    /// </summary>
    private static void WriteUnlocked(ServiceConfig config)
    {
        Directory.CreateDirectory(DataDirectory);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        var temp = ConfigPath + ".tmp";
        File.WriteAllText(temp, json);
        // Write to a temp file, then move it over the existing config.
        File.Move(temp, ConfigPath, overwrite: true);
    }

    /// <summary>
    /// Objects merge key by key. Anything else, including arrays and null, replaces the target
    /// value whole. For example, {"printers":{"regular":"X"}} changes only printers.regular, while
    /// {"corsOrigins":["a"]} replaces the entire list.
    /// </summary>
    private static void MergeInto(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch)
        {
            if (value is JsonObject patchChild &&
                target[key] is JsonObject targetChild)
            {
                MergeInto(targetChild, patchChild);
            }
            else
            {
                // A JsonNode can have only one parent, and this one still belongs to the patch, so
                // it is cloned.
                target[key] = value?.DeepClone();
            }
        }
    }
}
