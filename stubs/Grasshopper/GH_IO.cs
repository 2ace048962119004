// Stand-in for Grasshopper's GH_IO serialization library: an in-memory chunk archive whose chunks
// hold named (and optionally indexed) items and nested chunks, readable and writable alike.
namespace GH_IO.Serialization;

public interface GH_IReader
{
    bool ItemExists(string name);
    bool ItemExists(string name, int index);
    int GetInt32(string name);
    int GetInt32(string name, int index);
    /// <summary>
    /// Only the indexed GetDouble is declared in this stub; Grasshopper's GH_IReader also has
    /// GetDouble(name) and getters for further types, such as points and colours.
    /// </summary>
    double GetDouble(string name, int index);
    bool GetBoolean(string name);
    bool GetBoolean(string name, int index);
    string GetString(string name);
    string GetString(string name, int index);
    Guid GetGuid(string name);
    Guid GetGuid(string name, int index);
    GH_IReader? FindChunk(string name);
    GH_IReader? FindChunk(string name, int index);
}

public interface GH_IWriter
{
    void SetInt32(string name, int value);
    void SetInt32(string name, int index, int value);
    /// <summary>
    /// Only the indexed SetDouble is declared here; Grasshopper's GH_IWriter also has
    /// SetDouble(name, value) and setters for further types.
    /// </summary>
    void SetDouble(string name, int index, double value);
    void SetBoolean(string name, bool value);
    void SetBoolean(string name, int index, bool value);
    void SetString(string name, string value);
    void SetString(string name, int index, string value);
    void SetGuid(string name, Guid value);
    void SetGuid(string name, int index, Guid value);
    GH_IWriter CreateChunk(string name);
    GH_IWriter CreateChunk(string name, int index);
}

/// <summary>One node of the archive. Items and chunks are keyed by name plus index (-1 when none).</summary>
public class GH_Chunk : GH_IReader, GH_IWriter
{
    private readonly Dictionary<(string, int), object> _items = new();
    private readonly List<GH_Chunk> _chunks = new();

    public GH_Chunk(string name = "root", int index = -1) { Name = name; Index = index; }

    public string Name { get; }
    public int Index { get; }

    private static (string, int) Key(string name, int index) => (name.ToLowerInvariant(), index);

    private T Get<T>(string name, int index)
        => _items.TryGetValue(Key(name, index), out var v)
            ? (T)v
            : throw new KeyNotFoundException($"Item '{name}'{(index >= 0 ? $"({index})" : "")} not found in chunk '{Name}'.");

    private void Set(string name, int index, object value) => _items[Key(name, index)] = value;

    public bool ItemExists(string name) => _items.ContainsKey(Key(name, -1));
    public bool ItemExists(string name, int index) => _items.ContainsKey(Key(name, index));
    public int GetInt32(string name) => Get<int>(name, -1);
    public int GetInt32(string name, int index) => Get<int>(name, index);
    public double GetDouble(string name, int index) => Get<double>(name, index);
    public bool GetBoolean(string name) => Get<bool>(name, -1);
    public bool GetBoolean(string name, int index) => Get<bool>(name, index);
    public string GetString(string name) => Get<string>(name, -1);
    public string GetString(string name, int index) => Get<string>(name, index);
    public Guid GetGuid(string name) => Get<Guid>(name, -1);
    public Guid GetGuid(string name, int index) => Get<Guid>(name, index);

    public void SetInt32(string name, int value) => Set(name, -1, value);
    public void SetInt32(string name, int index, int value) => Set(name, index, value);
    public void SetDouble(string name, int index, double value) => Set(name, index, value);
    public void SetBoolean(string name, bool value) => Set(name, -1, value);
    public void SetBoolean(string name, int index, bool value) => Set(name, index, value);
    public void SetString(string name, string value) => Set(name, -1, value);
    public void SetString(string name, int index, string value) => Set(name, index, value);
    public void SetGuid(string name, Guid value) => Set(name, -1, value);
    public void SetGuid(string name, int index, Guid value) => Set(name, index, value);
    public bool RemoveItem(string name) => _items.Remove(Key(name, -1));
    public bool RemoveItem(string name, int index) => _items.Remove(Key(name, index));

    public GH_IReader? FindChunk(string name) => FindChunk(name, -1);
    public GH_IReader? FindChunk(string name, int index)
        => _chunks.FirstOrDefault(c => c.Index == index && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
    public GH_IWriter CreateChunk(string name, int index)
    {
        _chunks.RemoveAll(c => c.Index == index && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        var chunk = new GH_Chunk(name, index);
        _chunks.Add(chunk);
        return chunk;
    }
}
