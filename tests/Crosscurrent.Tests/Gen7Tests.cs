/*
 * Builds an Ultra Sun 3DS image from synthetic files and runs the gen7 kinds on it through
 * Extractors.Run, checking the JSON, images, waves and cache markers that each kind writes. The
 * smaller tests cover the readers those kinds depend on: ExeFsCode with its BLZ expansion,
 * CodeBin.CryTable's form lookup, and Ctr's RomFS access. The FireRed trainer test also calls
 * UltraSun, because it needs the items file that the textall kind writes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.UltraSun;

namespace Crosscurrent.Tests;

public class Gen7Tests
{
    /// <summary>Ultra Sun: the text archive of each language (item names, species names, categories, heights, weights, dex text), the species tables, item and
    /// species icons, the cry archive and sound archive, the model archives, and a code of the version's size holding the TM list and
    /// the cry table (every species on wave archive 0 or 1; Deoxys with four forms).</summary>
    internal static string UltraSun(string dir)
    {
        // Each of the 130 text files is one GfText list with one line per index, and most hold a
        // single filler line. The slots the assertions read are 40 for item names (17 is Potion),
        // 60 for species names, 120 for heights, 121 for categories, 122 for weights, and 124 and
        // 125 for the Ultra Sun and Ultra Moon dex text.
        var text = Enumerable.Range(0, 130).Select(i => GfText.EncodeFile(i switch
        {
            40 => [.. Enumerable.Range(0, 20).Select(n => n switch { 1 => "Master Ball", 17 => "Potion", _ => $"Item {n}" })],
            60 => ["Egg", "Bulbasaur", "Ivysaur"],
            124 => ["", "A seed.", " "],
            125 => ["", "Moon seed.", "A bud."],
            121 => ["", "Seed", "Seed"],
            120 => ["", "2'04\"", "3'03\""],
            122 => ["", "15.2 lbs.", "28.7 lbs."],
            _ => [$"file {i}"],
        })).ToList();
        // Each personal record is 84 bytes. Only Deoxys (386) gets 900 little-endian in bytes
        // 28-29 and 4 in byte 32, the same start row and form count that its cry row holds below;
        // together these give it three extra personal and cry entries.
        byte[] Personal(int e) { var r = new byte[84]; r[0] = 45; r[6] = 11; r[32] = 1; if (e == 386) { r[28] = 900 & 0xFF; r[29] = 900 >> 8; r[32] = 4; } return r; }
        byte[] Rep(int n, byte[] b) => [.. Enumerable.Range(0, n).SelectMany(_ => b)];
        // The length of the code buffer matters: the version check accepts this size, and it
        // rejects a 1000-byte code further down. The 15 written at 4962702 comes back as the first
        // TM in species/tm.json.
        var code = new byte[4984784];
        void W32(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(code.AsSpan(o), v);
        BinaryPrimitives.WriteUInt16LittleEndian(code.AsSpan(4962702), 15);
        const int cries = 0x3C0000;
        // The code loads at 0x100000, so the pointer sits at file offset 0x3be314 - 0x100000 and
        // holds the load address of the cry table, which is at file offset 0x3C0000.
        W32(0x3be314 - 0x100000, cries + 0x100000);
        // Rows are 0x14 bytes long. Words 1 to 4 of rows 1 to 904 get 1 in the low half and, in
        // the high half, 0x1110 or 0x1111 by row parity. These are the two a/0/7/3 entries that
        // hold the wave archive, so every cry row, Deoxys's row 902 included, points at a wave.
        for (int row = 1; row < 905; row++)
            for (int w = 1; w < 5; w++) W32(cries + row * 0x14 + 4 * w, 1 | (uint)(0x1110 + row % 2) << 16);
        // Word 0 stays zero on every other row, so Deoxys alone has forms: 900 | 4 << 16 puts its
        // first form row at 900 and its form count at four.
        W32(cries + 386 * 0x14, 900 | 4u << 16);
        var wave = Synth.Cwav([.. Enumerable.Range(0, 64).Select(i => (short)(i * 300))]);
        var cwar = Synth.Cwar(wave);
        byte[] Section(int n, int stride) { var b = new byte[4 + n * stride]; BitConverter.GetBytes(n).CopyTo(b, 0); for (int i = 4; i < b.Length; i++) b[i] = (byte)(i * 7); return b; }
        byte[] Dress() => Synth.Pak([.. Enumerable.Range(0, 7).Select(s => Section(3, s == 6 ? 8 : 4))]);
        byte[] Model() => Synth.Pak([0x17, 0x21, 0x12, 0x15, .. new byte[28]], [0, 0, 6, 0, .. new byte[12]]);
        var table = new byte[807 * 4]; table[2] = 1;
        var map = Synth.Pak([0x17, 0x21, 0x12, 0x15, .. new byte[28]], [0x13, 0x12, 0x04, 0x15, 0, 0, 0, 0, .. "texture"u8.ToArray(), .. new byte[9]]);
        var files = new Dictionary<string, byte[]>
        {
            ["a/0/6/1"] = Synth.Garc([.. Enumerable.Range(0, 300).Select(i => Synth.Bclim(8, 8, (byte)i, 10, 20))]),
            ["a/0/6/2"] = Synth.Garc([.. Enumerable.Range(0, 210).Select(i => Synth.Bclim(8, 16, 200, (byte)i, 20))]),
            ["a/0/1/1"] = Synth.Garc([Synth.Pak([.. Enumerable.Range(0, 729).Select(i => new byte[40])])]),
            ["a/0/1/2"] = Synth.Garc([.. Enumerable.Range(0, 977).Select(i => new byte[] { 0, 0, 1, 0, 33, 0 })]),
            ["a/0/1/3"] = Synth.Garc([.. Enumerable.Range(0, 976).Select(i => new byte[] { 33, 0, 1, 0, 0xFF, 0xFF, 0, 0 })]),
            ["a/0/1/4"] = Synth.Garc([.. Enumerable.Range(0, 976).Select(i => new byte[64])]),
            ["a/0/1/5"] = Synth.Garc([new byte[16]]),
            ["a/0/1/6"] = Synth.Garc([Rep(101, [1, 0, 0, 0])]),
            ["a/0/1/7"] = Synth.Garc([.. Enumerable.Range(0, 976).Select(Personal)]),
            ["a/0/1/8"] = Synth.Garc([.. Enumerable.Range(0, 808).Select(i => BitConverter.GetBytes((ushort)i))]),
            ["a/0/1/9"] = Synth.Garc([.. Enumerable.Range(0, 960).Select(i => new byte[36])]),
            ["a/0/9/2"] = Synth.Garc([.. Enumerable.Range(0, 729).Select(i => new byte[] { (byte)(i == 1 ? 1 : 0) })]),
            ["a/0/7/3"] = Synth.Garc([.. Enumerable.Range(0, 5333).Select(i => i is 0x1110 or 0x1111 ? cwar : new byte[4])]),
            // Models: dress tables, trainer and field packs, the Pokemon table (species 1, one form) and its nine entries, one map.
            ["a/1/7/5"] = Synth.Garc([Dress()]), ["a/1/8/7"] = Synth.Garc([Dress()]),
            ["a/1/7/4"] = Synth.Garc([Model(), Model(), Model()]), ["a/2/0/0"] = Synth.Garc([Model(), Model(), Model()]),
            ["a/0/9/4"] = Synth.Garc([table, .. Enumerable.Range(0, 9).Select(_ => Model())]),
            ["a/0/8/2"] = Synth.Garc([map]),
            ["data/sound/niji_sound.bcsar"] = Synth.Csar(["PV001", .. Enumerable.Range(0, 520).Select(i => $"SE_{i:0000}")], cwar),
        };
        // The game text of all ten languages (a/0/3/0..9); English is slot 2.
        for (int slot = 0; slot < 10; slot++) files[$"a/0/3/{slot}"] = Synth.Garc(text);
        return Synth.Write(dir, "us.3ds", Synth.Ctr("CTR-P-A2AA", files, code));
    }

    [Fact]
    public async Task UltraSun_kinds_run_one_at_a_time_through_the_engine_and_a_full_run_stops_at_music()
    {
        Assert.Equal(["text", "textall", "species", "icons", "cries", "sfx", "music", "models"], Extractors.KindsOf("gen7"));
        var dir = Synth.TempDir();
        var rom = UltraSun(dir);
        var outDir = Path.Combine(dir, "out");
        JsonElement Json(string rel) { using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, rel))); return doc.RootElement.Clone(); }
        foreach (var kind in new[] { "text", "textall", "species", "icons", "cries", "sfx" })
        {
            Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen7", rom, outDir, kind, false), new Events(), default));
            Assert.True(File.Exists(Cache.Marker(outDir, kind)), kind);
        }
        Assert.Equal("Ivysaur", Json("text/species.json").GetProperty("tables").GetProperty("names")[2].GetString());
        // Species 1's height, 2'04", is 28 inches: 28 × 0.0254 = 0.7112 m, which is written
        // rounded to 0.711.
        Assert.Equal(0.711, Json("text/heights.json").GetProperty("h")[1].GetDouble());

        // textall: every language's item names and dex text (Ultra Moon fills what Ultra Sun leaves blank), battle text of all ten.
        Assert.Equal("Potion", Json("textall/zh-hant/items.json").GetProperty("17").GetProperty("name").GetString());
        var dex = Json("textall/ja-kana/dex_entries.json").GetProperty("entries");
        Assert.Equal(("A seed.", "A bud.", "Ultra Moon"), (dex.GetProperty("1").GetProperty("0").GetProperty("text").GetString(),
            dex.GetProperty("2").GetProperty("0").GetProperty("text").GetString(), dex.GetProperty("2").GetProperty("0").GetProperty("version").GetString()));
        Assert.Equal(2, dex.EnumerateObject().Count());
        Assert.Equal(30, Json("textall/battlemsg_layer.json").GetProperty("rows").GetArrayLength());

        var personal = Json("species/personal.json").GetProperty("entries");
        // The three entries beyond the 807 species are Deoxys's forms 1 to 3, one fewer than the
        // four forms in its personal record.
        Assert.Equal(807 + 3, personal.GetArrayLength());
        Assert.Equal((386, 3), (personal[388].GetProperty("dex").GetInt32(), personal[388].GetProperty("form").GetInt32()));
        Assert.Equal(15, Json("species/tm.json").GetProperty("tm")[0].GetInt32());
        Assert.Equal(1, Json("species/moveanim.json").GetProperty("rows").GetArrayLength());

        Assert.True(File.Exists(Path.Combine(outDir, "icons", "items", "299.png")));
        Assert.Equal("species/0.png", Json("icons/index.json").GetProperty("species").GetProperty("1:0").GetString());

        var table = Json("cries/cries.json").GetProperty("table");
        Assert.Equal(807 + 3, table.EnumerateObject().Count());
        // Species 1 sits on odd row 1, whose words name entry 0x1111, reported as cwar 1. Deoxys
        // form 3 resolves to row 900 + 3 - 1 = 902, as in the CryTable test.
        Assert.Equal((1, 902), (table.GetProperty("1_0").GetProperty("cwar").GetInt32(), table.GetProperty("386_3").GetProperty("row").GetInt32()));
        Assert.True(File.Exists(Path.Combine(outDir, "cries", "386_3.wav")));
        Assert.Equal(2, Json("cries/cries.json").GetProperty("anchors").GetArrayLength());

        Assert.Equal(520, Json("sfx/index.json").GetProperty("se").EnumerateObject().Count());
        Assert.True(File.Exists(Path.Combine(outDir, "sfx", "se", "SE_0519.wav")));

        // The whole run: the six kinds above are current, music needs the pinned vgmstream, which is not here.
        var ev = new Events();
        // The first kind event belongs to music, so the six current kinds are passed over without
        // a kind event.
        Assert.Equal(6, await Extractors.Run(new ExtractRequest("gen7", rom, outDir, null, false), ev, default));
        Assert.Equal(("music", "tool_missing"), (ev.All.First(e => e.Event == "kind").Kind, ev.All.Single(e => e.Event == "error").Code));

        // The game code is checked for the expected version before any icon is written.
        var small = Synth.Write(dir, "small.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), new byte[1000]));
        var bad = new Events();
        Assert.Equal(6, await Extractors.Run(new ExtractRequest("gen7", small, outDir, "icons", false), bad, default));
        Assert.Equal("unexpected_data", bad.All.Single(e => e.Event == "error").Code);
    }

    /// <summary>BLZ of prefix + n copies of one byte (n = 3 + 18k): three literals, then k back-references.</summary>
    static byte[] BlzRepeat(byte[] prefix, byte value, int refs)
    {
        // One flag byte, read from its top bit: three literals, then refs back-references (refs <= 5).
        var backwards = new List<byte> { (byte)(((1 << refs) - 1) << (5 - refs)) };
        backwards.AddRange([value, value, value]);
        // Each 0xF0 0x00 pair is one back-reference of 18 bytes. The list is built in decoding
        // order and then reversed, because BLZ reads from the end of the data toward the start.
        for (int i = 0; i < refs; i++) backwards.AddRange([0xF0, 0x00]);
        var enc = backwards.AsEnumerable().Reverse().ToArray();
        // With the test's 5-byte prefix and refs = 3, enc is 1 + 3 + 6 = 10 bytes, total = 5 + 10
        // + 8 = 23, and plain = 5 + 3 + 54 = 62.
        int total = prefix.Length + enc.Length + 8, plain = prefix.Length + 3 + 18 * refs;
        var d = new byte[total];
        prefix.CopyTo(d, 0); enc.CopyTo(d, prefix.Length);
        // The footer first gives the compressed span counted from the end, which is enc plus the
        // footer (18 here), with the footer length 8 in its top byte. It then gives the growth,
        // plain - total, which is 39 here. The prefix lies outside this span.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(total - 8), (uint)(enc.Length + 8) | 8u << 24);
        BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(total - 4), plain - total);
        return d;
    }

    [Fact]
    public void ExeFsCode_reads_plain_and_compressed_code_and_Blz_expands_the_tail()
    {
        var prefix = new byte[] { 1, 2, 3, 4, 5 };
        var packed = BlzRepeat(prefix, 0xAA, 3);
        var expanded = ExeFsCode.Blz(packed);
        // The result is 62 bytes: the untouched 5-byte prefix, then 3 + 18 × 3 = 57 copies of
        // 0xAA.
        Assert.Equal([.. prefix, .. Enumerable.Repeat((byte)0xAA, 57)], expanded);

        var dir = Synth.TempDir();
        var plainCode = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        // Read returns stored code as is, runs Blz on code the image marks as compressed, and
        // throws InvalidDataException on an encrypted image.
        Assert.Equal(plainCode, ExeFsCode.Read(Synth.Write(dir, "a.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), plainCode))));
        Assert.Equal(expanded, ExeFsCode.Read(Synth.Write(dir, "b.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), packed, compressed: true))));
        Assert.Throws<InvalidDataException>(() => ExeFsCode.Read(Synth.Write(dir, "c.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), plainCode, encrypted: true))));
    }

    [Fact]
    public void CryTable_finds_form_rows_and_stops_past_the_last_form()
    {
        var code = new byte[0x300000];
        const int table = 0x280000;
        BinaryPrimitives.WriteUInt32LittleEndian(code.AsSpan(0x3be314 - 0x100000), table + 0x100000);
        void Row(int row, uint w0, uint w1) { BinaryPrimitives.WriteUInt32LittleEndian(code.AsSpan(table + row * 0x14), w0); BinaryPrimitives.WriteUInt32LittleEndian(code.AsSpan(table + row * 0x14 + 4), w1); }
        Row(386, 900 | 4u << 16, 0x1111_0005);    // Deoxys: four forms, the others from row 900
        Row(902, 0, 0x1114_0007);
        var cries = new CodeBin.CryTable(code);
        // Form 0 is the species' own row, and form f from 1 upward is row start + f - 1. So 386
        // form 3 is 902, and form 4 lies past the four forms and gives null. Row 25 has a zero
        // word 0, so it has no forms.
        Assert.Equal(386, cries.Find(386, 0));
        Assert.Equal(902, cries.Find(386, 3));
        Assert.Null(cries.Find(386, 4));
        Assert.Null(cries.Find(25, 1));
        Assert.Equal(0x1114_0007u, cries.Row(902)[1]);
    }

    [Fact]
    public void Ctr_reads_the_RomFS_from_its_own_offset()
    {
        var dir = Synth.TempDir();
        // Reading a/0/0/1 back intact next to a 0x600-byte code checks that Ctr locates the RomFS
        // through the offset the image records. Product returns the product code that was given to
        // Synth.Ctr.
        var rom = Synth.Write(dir, "a.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]> { ["a/0/0/1"] = [9, 8, 7] }, new byte[0x600]));
        using var ctr = new Ctr(rom);
        Assert.Equal([9, 8, 7], ctr.Read("a/0/0/1"));
        Assert.Equal("CTR-P-A2AA", ctr.Product);
    }
}
