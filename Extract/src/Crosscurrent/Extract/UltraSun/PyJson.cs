using System.Collections;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>JSON with objects whose keys keep the order they were given in.</summary>
public static class PyJson
{
    /// <summary>An object as an ordered key/value list.</summary>
    public static List<KeyValuePair<string, object?>> Obj(params (string Key, object? Value)[] pairs)
        => pairs.Select(p => new KeyValuePair<string, object?>(p.Key, p.Value)).ToList();

    /// <summary>Writes value as JSON; any ordered key/value list becomes an object. lines = indented.</summary>
    public static void Save(string path, object? value, bool lines = false)
    {
        using var f = File.Create(path);
        using var w = new Utf8JsonWriter(f, new JsonWriterOptions { Indented = lines, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        Write(w, value);
    }

    private static void Write(Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            case string s: w.WriteStringValue(s); break;
            case IEnumerable<KeyValuePair<string, object?>> obj:
                w.WriteStartObject();
                foreach (var (k, x) in obj) { w.WritePropertyName(k); Write(w, x); }
                w.WriteEndObject();
                break;
            case IEnumerable list:
                w.WriteStartArray();
                foreach (var x in list) Write(w, x);
                w.WriteEndArray();
                break;
            default: JsonSerializer.Serialize(w, v, v.GetType()); break;
        }
    }
}
