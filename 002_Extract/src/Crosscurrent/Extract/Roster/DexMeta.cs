using System.Text.Json.Nodes;

namespace Crosscurrent.Extract.Roster;

public static partial class Roster
{
    private static List<JsonNode> DexMeta(string cacheRoot) => throw new NotImplementedException();
}
