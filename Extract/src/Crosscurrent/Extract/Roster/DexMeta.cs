using System.Text.Json.Nodes;

namespace Crosscurrent.Extract.Roster;

public static partial class Roster
{
    /// <summary>The dex identity text layer: one row per species 1..807 in dex order, with its name,
    /// category, height and weight as the Ultra Sun text kind cached them (ultrasun/text/species.json,
    /// tables indexed by species number).</summary>
    private static List<JsonNode> DexMeta(string cacheRoot)
    {
        var tables = J(Path.Combine(cacheRoot, "ultrasun", "text", "species.json"))["tables"]!.AsObject();
        string Text(string table, int dex) =>
            tables[table]?.AsArray() is { } a && dex < a.Count && a[dex] is JsonValue v ? v.GetValue<string>() : "";
        int count = Math.Min(807, tables["names"]!.AsArray().Count - 1);
        return [.. Enumerable.Range(1, Math.Max(0, count)).Select(dex => (JsonNode)new JsonObject
        {
            ["dex"] = dex, ["name"] = Text("names", dex), ["category"] = Text("categories", dex),
            ["height"] = Text("height", dex), ["weight"] = Text("weight", dex),
        })];
    }
}
