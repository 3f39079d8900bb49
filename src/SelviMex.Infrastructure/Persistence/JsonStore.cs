using System.Text.Json;
using System.Text.Json.Serialization;
using SelviMex.Core;

namespace SelviMex.Infrastructure.Persistence;

/// <summary>One value kept as a JSON file; the file's path comes from the caller.</summary>
public class JsonStore<T> where T : class
{
    /// <summary>
    /// Shared by every store. Enums are written by name, so renaming an enum member stops older
    /// files from loading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public JsonStore(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    public bool Exists() => File.Exists(_path);

    /// <summary>The stored value, or <paramref name="fallback"/> when nothing is stored yet.</summary>
    public T LoadOrDefault(T fallback)
        => Exists() ? JsonSerializer.Deserialize<T>(File.ReadAllText(_path), Json) ?? fallback : fallback;

    /// <summary>Writes the whole value; readers on other threads see the old file or the new one, never half.</summary>
    public void Save(T value)
    {
        // GetFullPath gives a bare file name a directory too, so GetDirectoryName never yields
        // null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // A crash during the write leaves only the .tmp file behind. The previous file stays whole
        // until the move.
        string temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, _path, overwrite: true);
    }
}

public sealed class Settings
{
    /// <summary>False until the first-run onboarding was confirmed or skipped.</summary>
    public bool Initialized { get; set; }

    /// <summary>When the trial began: the first start, recorded by the trial gate.</summary>
    public DateTime? TrialStartedUtc { get; set; }
}

public sealed class SettingsStore(string path) : JsonStore<Settings>(path);

/// <summary>The monitored folders with their rules.</summary>
public sealed class RuleStore(string path) : JsonStore<List<MonitoredFolder>>(path)
{
    /// <summary>
    /// A new list on every call, so callers may add to it without sharing state.
    /// </summary>
    public static List<MonitoredFolder> Default() => new();
}
