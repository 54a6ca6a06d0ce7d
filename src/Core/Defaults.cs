/*
 * Keeps a process-wide key/value store as one JSON object in memory, loaded once from
 * defaults.json in the app data folder when the Standard instance is built. Reads deserialize one
 * property with the shared Json options under a lock. Writes change the object and then rewrite
 * the whole file under that same lock. A missing or unparsable file, or one whose root is not an
 * object, starts the store empty.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorneVik.Core;

/// <summary>
/// The one shared defaults store, kept as a JSON file in the app's data directory.
/// </summary>
public sealed class Defaults
{
    public static readonly Defaults Standard = new();

    private readonly string _path = Path.Combine(DomainDirectory, "defaults.json");
    private readonly object _lock = new();
    private JsonObject _values;

    /// <summary>The directory all NorneVik state lives in.</summary>
    public static string DomainDirectory
    {
        get
        {
            var d = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When ApplicationData comes back empty, the folder goes under the temp path instead.
            return Path.Combine(d.Length > 0 ? d : Path.GetTempPath(), "NorneVik");
        }
    }

    private Defaults()
    {
        _values = Load(_path);
    }

    private static JsonObject Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj) return obj;
        }
        catch (Exception)
        {
            // ignore
        }

        return new JsonObject();
    }

    public bool? GetBool(string key) => Get<bool?>(key);

    public string? GetString(string key) => Get<string>(key);

    public string[]? GetStringArray(string key) => Get<string[]>(key);

    public T? Get<T>(string key)
    {
        lock (_lock)
        {
            // A key stored as JSON null reads the same as an absent key: the type's default.
            if (!_values.TryGetPropertyValue(key, out var node) || node == null) return default;
            try
            {
                // For example, Get<bool?> on true gives true, while on "yes" it throws
                // JsonException and returns null.
                return node.Deserialize<T>(Json.Options);
            }
            catch (System.Text.Json.JsonException)
            {
                return default;
            }
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            _values[key] = System.Text.Json.JsonSerializer.SerializeToNode(value, Json.Options);
            Save();
        }
    }

    public void Remove(string key)
    {
        lock (_lock)
        {
            _values.Remove(key);
            Save();
        }
    }

    public bool Has(string key)
    {
        lock (_lock)
        {
            // Counts a key even when its value is JSON null, which Get reports as default.
            return _values.ContainsKey(key);
        }
    }

    public void RemoveAll()
    {
        lock (_lock)
        {
            _values = new JsonObject();
            Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(DomainDirectory);
            // Writing to a temp file and then moving it over the target keeps the old file whole
            // if the write fails partway.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, _values.ToJsonString(Json.PrettyOptions));
            // Only IOException is caught, so the in-memory change stays even when the file write
            // fails.
            File.Move(temp, _path, overwrite: true);
        }
        catch (IOException)
        {
            // ignore
        }
    }
}
