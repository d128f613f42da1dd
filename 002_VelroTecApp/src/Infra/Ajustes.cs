using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelroTec.App.Infra;

/// Settings in ajustes.json, in the log folder. Every read falls back on the default and
/// every write saves whole — the file stays small and hand-editable.
/// Reads the whole JSON as nodes, not as a type — each page reads and writes its own keys.
public static class Ajustes
{
    private static readonly string PathFile = Path.Combine(Log.Folder, "ajustes.json");

    private static JsonObject? _data;
    private static JsonObject Data
    {
        get
        {
            // Loaded once and then kept in memory; later changes to the file on disk are not seen
            // until restart.
            if (_data != null) return _data;
            try
            {
                // A file that is missing, unreadable, or whose root is not an object all fall
                // through to an empty object, so every getter returns its fallback.
                if (JsonNode.Parse(File.ReadAllText(PathFile)) is JsonObject found) _data = found;
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            return _data ??= new JsonObject();
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Log.Folder);
            // Writes to a temporary file and then moves it over the real one, so a crash mid-write
            // never leaves a half-written ajustes.json.
            var temp = PathFile + ".tmp";
            File.WriteAllText(temp, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, PathFile, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("ajustes: " + e.Message); }
    }

    /// <summary>
    /// A key that is missing or holds another JSON type returns the fallback; for example "3"
    /// stored as a string is not read as Number.
    /// </summary>
    public static string Text(string key, string fallback)
        => Data[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    public static double Number(string key, double fallback)
        => Data[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

    public static bool Flag(string key, bool fallback)
        => Data[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    public static void Set(string key, string value) { Data[key] = value; Save(); }
    public static void Set(string key, double value) { Data[key] = value; Save(); }
    public static void Set(string key, bool value) { Data[key] = value; Save(); }
    /// <summary>
    /// Saves only when the key was actually there.
    /// </summary>
    public static void Remove(string key) { if (Data.Remove(key)) Save(); }
}
