// Just enough of a read-only 3DS (.3ds) file system to pull files out of a ROM without
// spelunking through the subdirectory structure by hand: the RomFS of the game's first NCCH partition,
// as a flat listing of files.

using System.IO.MemoryMappedFiles;

internal sealed class Ctr : IDisposable
{
    private readonly MemoryMappedFile file;
    private readonly MemoryMappedViewAccessor view;
    private long dirMeta, fileMeta, fileData;                       // file offsets of the tables, within the RomFS
    public string? Product;
    public ulong TitleId;
    private readonly Dictionary<string, (long Offset, long Size)> files = [];

    public Ctr(string path)
    {
        file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

        if (Str(0x100, 4) != "NCSD") throw new InvalidDataException("not a .3ds (NCSD) image");
        // Partition offsets in the NCSD header are counted in 512-byte media units.
        long ncch = (long)view.ReadUInt32(0x120) * 512;             // the first NCCH partition
        if (Str(ncch + 0x100, 4) != "NCCH") throw new InvalidDataException("no NCCH partition");
        if ((view.ReadByte(ncch + 0x18F) & 4) == 0)                 // flags: bit 2 = the RomFS is stored as-is, not encrypted
            throw new InvalidDataException("encrypted ROM: decrypt it first (e.g. with your own console / GodMode9).");

        Product = Str(ncch + 0x150, 16).TrimEnd('\0');              // e.g. "CTR-P-AZUE"
        TitleId = view.ReadUInt64(ncch + 0x118);

        long romfs = ncch + (long)view.ReadUInt32(ncch + 0x1B0) * 512;
        if (Str(romfs, 4) != "IVFC") throw new InvalidDataException("no RomFS");
        long s = view.ReadUInt32(romfs + 0x08);                     // master hash size
        long block = 1L << (int)view.ReadUInt32(romfs + 0x4C);      // level 3 block size, as a power of two
        // Rounds the end of the 0x60-byte header plus the master hash up to a whole level-3 block,
        // e.g. s = 0x20 and block = 0x1000 gives 0x80, rounded up to 0x1000.
        long level3 = romfs + (0x60 + s + block - 1 & ~(block - 1));

        dirMeta  = level3 + view.ReadUInt32(level3 + 0x0C);
        fileMeta = level3 + view.ReadUInt32(level3 + 0x1C);
        fileData = level3 + view.ReadUInt32(level3 + 0x24);

        Walk(0, "");
    }

    private string Str(long o, int n) { var b = new byte[n]; view.ReadArray(o, b, 0, n); return System.Text.Encoding.ASCII.GetString(b); }
    private string Utf16(long o, int n) { var b = new byte[n]; view.ReadArray(o, b, 0, n); return System.Text.Encoding.Unicode.GetString(b); }

    private void Walk(uint dir, string prefix)
    {
        long d = dirMeta + dir;
        // A file's entry points to the next file in the same directory, and 0xFFFFFFFF ends the
        // chain, so an empty directory adds nothing.
        for (uint f = view.ReadUInt32(d + 0x0C); f != 0xFFFFFFFF; )
        {
            long e = fileMeta + f;
            // A second file with the same path overwrites the first, because the indexer assigns
            // rather than adds.
            files[prefix + Utf16(e + 0x20, (int)view.ReadUInt32(e + 0x1C))] =
                (fileData + view.ReadInt64(e + 0x08), view.ReadInt64(e + 0x10));
            f = view.ReadUInt32(e + 0x04);
        }
        // Subdirectories are chained the same way, and each one is walked with its name and "/"
        // added to the prefix, so keys are full paths.
        for (uint sub = view.ReadUInt32(d + 0x08); sub != 0xFFFFFFFF; )
        {
            long e = dirMeta + sub;
            Walk(sub, prefix + Utf16(e + 0x18, (int)view.ReadUInt32(e + 0x14)) + "/");
            sub = view.ReadUInt32(e + 0x04);
        }
    }

    // A slice of a file, read straight out of the mapping.
    public byte[] Read(string name, long offset, int length)
    {
        var (at, size) = files[name];
        // The offset and length must stay within the file's own size, so a slice never reaches
        // into the next file's data.
        if (offset < 0 || length < 0 || offset + length > size) throw new InvalidDataException(name + ": read past end");
        var b = new byte[length];
        view.ReadArray(at + offset, b, 0, length);
        return b;
    }

    public long Size(string name) => files[name].Size;
    public IEnumerable<string> Names => files.Keys;

    public byte[] Read(string name)
    {
        var (at, size) = files[name];
        // A single array can hold no more than Array.MaxLength bytes, and this check also keeps
        // the int cast below from wrapping.
        if (size < 0 || size > Array.MaxLength) throw new InvalidDataException(name + ": bad size");
        var b = new byte[size];
        view.ReadArray(at, b, 0, (int)size);
        return b;
    }

    public void Dispose() { view.Dispose(); file.Dispose(); }
}
