using System.Text;

namespace Crosscurrent.Extract.Music;

/// <summary>Read-only NDS container: header, FNT directory walk, random-access file reads.</summary>
public sealed class Nds : IDisposable {
    private readonly FileStream f;
    public string Title { get; }
    public string Code { get; }
    public Dictionary<string, (uint Off, uint End)> Files { get; } = new();

    public Nds(string path) {
        f = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
        // A header or table that can't be read closes the file before the error goes on.
        try {
            var h = ReadAt(0, 0x50);
            Title = Encoding.ASCII.GetString(h, 0, 12).TrimEnd('\0');
            Code = Encoding.ASCII.GetString(h, 12, 4);
            // The FAT is 8 bytes per file, holding a start and end offset, and the FNT size is read
            // from header offset 0x44.
            var fntOff = BitConverter.ToUInt32(h, 0x40); var fatOff = BitConverter.ToUInt32(h, 0x48); var fatSize = BitConverter.ToUInt32(h, 0x4C);
            var fatB = ReadAt(fatOff, (int)fatSize);
            var fntB = ReadAt(fntOff, (int)BitConverter.ToUInt32(h, 0x44));
            Walk(0xF000, "", 0, fntB, fatB);
        } catch { f.Dispose(); throw; }
    }

    private byte[] ReadAt(long pos, int n) {
        var b = new byte[n]; f.Seek(pos, SeekOrigin.Begin); f.ReadExactly(b); return b;
    }

    /// <summary>Whole file contents.</summary>
    public byte[] Read(string name) { var (off, end) = Files[name]; return ReadAt(off, (int)(end - off)); }

    public void Dispose() => f.Dispose();

    // FNT root directory record is slot 0xF000 with parentId = total dirs. Each directory block:
    // u32 startOffset; u16 firstFileId; u16 parentDirId.
    private void Walk(int did, string prefix, int depth, byte[] fnt, byte[] fat) {
        // The depth cap stops a cyclic or corrupt directory table from recursing without end.
        if (depth > 32) return;
        // Only the low 12 bits index the directory table, so root 0xF000 maps to record 0.
        int de = (did & 0x0FFF) * 8;
        uint off = BitConverter.ToUInt32(fnt, de);
        int fileId = BitConverter.ToUInt16(fnt, de + 4);
        int p = (int)off;
        while (p < fnt.Length) {
            // The high bit marks a subdirectory, whose entry is followed by a u16 directory id,
            // and the low 7 bits give the name length.
            int len = fnt[p++];
            if (len == 0) break;
            // Latin1 maps every byte to U+0000..U+00FF, so each FNT byte value round-trips into the key.
            string name = Encoding.Latin1.GetString(fnt, p, len & 0x7F); p += len & 0x7F;
            if ((len & 0x80) != 0) { int sub = BitConverter.ToUInt16(fnt, p); p += 2; Walk(sub, prefix + name + "/", depth + 1, fnt, fat); }
            else {
                // File ids past the end of the FAT are skipped but still advance the counter.
                if (fileId * 8 + 8 <= fat.Length) Files[prefix + name] = (BitConverter.ToUInt32(fat, fileId * 8), BitConverter.ToUInt32(fat, fileId * 8 + 4));
                fileId++;
            }
        }
    }
}
