using System.Buffers.Binary;
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.UltraSun;

namespace Crosscurrent.Tests;

public class Gen7Tests
{
    /// <summary>Ultra Sun: the text archive (names, categories, heights, weights), item and species icons, and a
    /// zero-filled code of the version's size.</summary>
    internal static string UltraSun(string dir, bool compressed = false)
    {
        var text = Enumerable.Range(0, 130).Select(i => GfText.EncodeFile(i switch
        {
            60 => ["Egg", "Bulbasaur", "Ivysaur"],
            121 => ["", "Seed", "Seed"],
            120 => ["", "2'04\"", "3'03\""],
            122 => ["", "15.2 lbs.", "28.7 lbs."],
            _ => [$"file {i}"],
        })).ToList();
        var files = new Dictionary<string, byte[]>
        {
            ["a/0/3/2"] = Synth.Garc(text),
            ["a/0/6/1"] = Synth.Garc([.. Enumerable.Range(0, 300).Select(i => Synth.Bclim(8, 8, (byte)i, 10, 20))]),
            ["a/0/6/2"] = Synth.Garc([.. Enumerable.Range(0, 210).Select(i => Synth.Bclim(8, 16, 200, (byte)i, 20))]),
        };
        return Synth.Write(dir, "us.3ds", Synth.Ctr("CTR-P-A2AA", files, new byte[4984784]));
    }

    [Fact]
    public async Task UltraSun_text_and_icons_run_one_kind_at_a_time_through_the_engine()
    {
        Assert.Equal(["text", "species", "icons", "cries", "sfx", "music", "models"], Extractors.KindsOf("gen7"));
        var dir = Synth.TempDir();
        var rom = UltraSun(dir);
        var outDir = Path.Combine(dir, "out");
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen7", rom, outDir, "text", false), new Events(), default));
        using (var species = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "text", "species.json"))))
            Assert.Equal("Ivysaur", species.RootElement.GetProperty("tables").GetProperty("names")[2].GetString());
        using (var heights = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "text", "heights.json"))))
            Assert.Equal(0.711, heights.RootElement.GetProperty("h")[1].GetDouble());
        Assert.True(File.Exists(Cache.Marker(outDir, "text")));

        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen7", rom, outDir, "icons", false), new Events(), default));
        Assert.True(File.Exists(Path.Combine(outDir, "icons", "items", "299.png")));
        Assert.True(File.Exists(Path.Combine(outDir, "icons", "species", "0.png")));
        using (var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "icons", "index.json"))))
            Assert.Equal("species/0.png", index.RootElement.GetProperty("species").GetProperty("1:0").GetString());
        Assert.True(File.Exists(Cache.Marker(outDir, "icons")));

        // The game code is checked for the expected version before any icon is written.
        var small = Synth.Write(dir, "small.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), new byte[1000]));
        var ev = new Events();
        Assert.Equal(6, await Extractors.Run(new ExtractRequest("gen7", small, outDir, "icons", false), ev, default));
        Assert.Equal("unexpected_data", ev.All.Single(e => e.Event == "error").Code);
    }

    /// <summary>BLZ of prefix + n copies of one byte (n = 3 + 18k): three literals, then k back-references.</summary>
    static byte[] BlzRepeat(byte[] prefix, byte value, int refs)
    {
        // One flag byte, read from its top bit: three literals, then refs back-references (refs <= 5).
        var backwards = new List<byte> { (byte)(((1 << refs) - 1) << (5 - refs)) };
        backwards.AddRange([value, value, value]);
        for (int i = 0; i < refs; i++) backwards.AddRange([0xF0, 0x00]);
        var enc = backwards.AsEnumerable().Reverse().ToArray();
        int total = prefix.Length + enc.Length + 8, plain = prefix.Length + 3 + 18 * refs;
        var d = new byte[total];
        prefix.CopyTo(d, 0); enc.CopyTo(d, prefix.Length);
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
        Assert.Equal([.. prefix, .. Enumerable.Repeat((byte)0xAA, 57)], expanded);

        var dir = Synth.TempDir();
        var plainCode = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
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
        var rom = Synth.Write(dir, "a.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]> { ["a/0/0/1"] = [9, 8, 7] }, new byte[0x600]));
        using var ctr = new Ctr(rom);
        Assert.Equal([9, 8, 7], ctr.Read("a/0/0/1"));
        Assert.Equal("CTR-P-A2AA", ctr.Product);
    }
}
