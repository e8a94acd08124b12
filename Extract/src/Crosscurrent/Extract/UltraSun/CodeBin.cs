using System.Buffers.Binary;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>Tables read straight out of the game's code.</summary>
public static class CodeBin
{
    private const int Base = 0x100000;

    /// <summary>The cry table: its address is stored at virtual 0x3be314; rows of 0x14 bytes (5 words).
    /// A species' form 0 is the row of its own number. Word 0 of that row holds the row of its first
    /// other form (low 16 bits) and its form count (bits 16-23); form f > 0 is row base + f - 1.
    /// Words 1-4 are the cry words (seq | (cwar + 0x1110) &lt;&lt; 16).</summary>
    public sealed class CryTable(byte[] code)
    {
        private const int Pointer = 0x3be314, RowSize = 0x14;
        private readonly int table = (int)(BinaryPrimitives.ReadUInt32LittleEndian(code.AsSpan(Pointer - Base)) - Base);

        /// <summary>The row of a species' form, or null past its last form.</summary>
        public int? Find(int species, int form)
        {
            if (form == 0) return species;
            var row = Row(species);
            int forms = (int)(row[0] >> 16 & 0xFF);
            return form < forms ? (int)(row[0] & 0xFFFF) + form - 1 : null;
        }

        public uint[] Row(int row)
        {
            var r = new uint[5];
            for (int i = 0; i < 5; i++) r[i] = BinaryPrimitives.ReadUInt32LittleEndian(code.AsSpan(table + row * RowSize + i * 4));
            return r;
        }
    }
}
