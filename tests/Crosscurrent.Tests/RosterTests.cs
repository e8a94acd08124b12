using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Roster;

namespace Crosscurrent.Tests;

public class RosterTests
{
    /// <summary>The cache the species pack is built from: the species kind's outputs, the text kind's species
    /// text, and the textall inputs (no producer in this program, so laid down here).</summary>
    static string Cache()
    {
        var root = Synth.TempDir();
        void Put(string rel, string json)
        {
            var p = Path.Combine(root, "ultrasun", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, json);
        }
        Put("species/personal.json", """{"entries": [{"dex": 2, "form": 0, "formCount": 1, "baseStats": [60, 62, 63, 60, 80, 80], "types": [11, 3]}, {"dex": 1, "form": 0, "formCount": 1, "catchRate": 45}]}""");
        Put("species/learnsets.json", """{"entries": [{"dex": 1, "form": 0, "levelUp": [[33, 1], [45, 3]]}]}""");
        Put("species/evolutions.json", """{"entries": [{"dex": 1, "form": 0, "evolutions": [{"method": 4, "param": 16, "species": 2, "form": 0, "level": 16}]}]}""");
        Put("species/egg_moves.json", """{"entries": [{"dex": 1, "form": 0, "moves": [73]}]}""");
        Put("species/tm.json", """{"tm": [526, 337], "ride": [0]}""");
        Put("species/growth.json", """{"expByLevel": [0, 8, 27]}""");
        Put("species/moves.json", """{"entries": [{"id": 1, "power": 40, "name": "Pound", "unk1": 3}]}""");
        Put("species/abilities.json", """{"entries": [{"id": 65, "name": "Overgrow"}]}""");
        Put("species/items.json", """{"entries": [{"id": 1, "price": 0}]}""");
        Put("species/megas.json", """{"entries": [{"species": 3, "megaForm": 1, "itemId": 659, "kind": 1}]}""");
        Put("species/moveanim.json", """{"rows": [[1, 2]]}""");
        Put("text/species.json", """{"source": "a/0/3/2", "tables": {"names": ["Egg", "Bulbasaur", "Ivysaur"], "categories": ["", "Seed", "Seed"], "height": ["", "2'04\"", "3'03\""], "weight": ["", "15.2 lbs.", "28.7 lbs."]}}""");
        Put("textall/battlemsg_layer.json", """{"rows": [[2, 0, 1, "B"], [1, 5, 0, "A"]]}""");
        Put("textall/en/dex_entries.json", """{"entries": {"1": {"0": {"text": "A seed."}}}}""");
        return root;
    }

    [Fact]
    public void Run_writes_the_pack_and_dex_text_and_a_missing_input_is_code_2()
    {
        var root = Cache();
        var ev = new Events();
        Assert.Equal(0, Roster.Run(root, ev));
        using var pack = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "roster", Roster.PackId + ".json")));
        var species = pack.RootElement.GetProperty("species");
        Assert.Equal(1, species[0].GetProperty("dex").GetInt32());
        var dexmeta = pack.RootElement.GetProperty("dexmeta");
        Assert.Equal(2, dexmeta.GetArrayLength());
        Assert.Equal(("Ivysaur", "Seed", "3'03\"", "28.7 lbs."), (dexmeta[1].GetProperty("name").GetString(), dexmeta[1].GetProperty("category").GetString(),
            dexmeta[1].GetProperty("height").GetString(), dexmeta[1].GetProperty("weight").GetString()));
        Assert.Equal(1, pack.RootElement.GetProperty("battlemsg")[0][0].GetInt32());
        Assert.Equal(64, pack.RootElement.GetProperty("manifest").GetProperty("sha256").GetString()!.Length);
        using var dex = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "roster", "text", "en", "dex_entries.json")));
        Assert.Equal(806, dex.RootElement.GetProperty("missing").GetArrayLength());
        Assert.Equal("done", ev.All[^1].Event);

        File.Delete(Path.Combine(root, "ultrasun", "text", "species.json"));
        var failed = new Events();
        Assert.Equal(2, Roster.Run(root, failed));
        Assert.Equal("missing_input", failed.All[^1].Code);
    }
}
