/*
 * Reads the male and female model colour tables from a GARC entry and unpacks them into seven
 * sections of 4-byte colour entries. Section 6 also keeps a 4-byte id per entry. Default picks a
 * slot's colour through DefaultIndex, and Baked maps a two-digit mask code to one of those
 * defaults. Write reads both tables and saves them as indented JSON with hex colour strings.
 */
using System.Numerics;

// Model colour tables (a/1/7/5 male, a/1/8/7 female): 7 sections of colour entries.
internal static class Dress {
    public sealed class Table {
        public List<byte[]>[] Colors = new List<byte[]>[7];
        public List<byte[]> AccentIds = new();
        /// <summary>
        /// The index is clamped to the last entry, so iris index 8 with only 5 entries gives entry
        /// 4; Colors must be filled by Read first.
        /// </summary>
        public Vector3 Default(int slot) => Rgb(Colors[slot][Math.Min(DefaultIndex[slot], Colors[slot].Count - 1)]);
    }
    /// <summary>
    /// Only the first three bytes are used; the fourth byte of each entry is ignored.
    /// </summary>
    static Vector3 Rgb(byte[] c) => new(c[0] / 255f, c[1] / 255f, c[2] / 255f);
    public static Table Read(Ctr ctr, bool male) {
        var s = Gf.Pak(new Garc(ctr, male ? "a/1/7/5" : "a/1/8/7")[0, 0]);
        if (s.Count != 7) throw new InvalidDataException($"dress table: {s.Count} sections, expected 7");
        var t = new Table();
        for (int sec = 0; sec < 7; sec++) {
            var b = s[sec];
            int n = BitConverter.ToInt32(b, 0);
            int stride = sec == 6 ? 8 : 4;   // accent entries: colour followed by a 4-byte id
            // Each section needs 4 + n·stride bytes, so 3 accents need 28 bytes; rejecting n < 1
            // keeps Default from indexing −1.
            if (n < 1 || 4 + n * stride > b.Length) throw new InvalidDataException($"dress table section {sec}: count {n} does not fit {b.Length} bytes");
            t.Colors[sec] = new List<byte[]>();
            for (int i = 0; i < n; i++) {
                t.Colors[sec].Add(b[(4 + i * stride)..(8 + i * stride)]);
                if (sec == 6) t.AccentIds.Add(b[(8 + i * stride)..(12 + i * stride)]);
            }
        }
        return t;
    }
    public static readonly string[] Slots = ["skin", "item", "hair", "iris", "brow", "lip", "accent"];
    public static readonly int[] DefaultIndex = [1, 0, 2, 8, 2, 0, 0];
    /// <summary>
    /// Masks other than 01–05 fall back to the item default.
    /// </summary>
    public static Vector3 Baked(Table t, string mask) => mask switch { "01" => t.Default(0), "02" => t.Default(1), "03" => t.Default(2), "04" => t.Default(3), "05" => t.Default(4), _ => t.Default(1) };
    static object Side(Table t) => new {
        skin = Hex(t, 0), item = Hex(t, 1), hair = Hex(t, 2), iris = Hex(t, 3),
        brow = Hex(t, 4), lip = Hex(t, 5), accents = t.Colors[6].Select((c, i) => new { color = Hex(c), id = t.AccentIds[i] }).ToArray() };
    static string Hex(byte[] c) => $"#{c[0]:x2}{c[1]:x2}{c[2]:x2}";
    static string[] Hex(Table t, int s) => t.Colors[s].Select(Hex).ToArray();
    public static void Write(Ctr ctr, string path) => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new {
        version = 1, source = "a/1/7/5 (male), a/1/8/7 (female)", slots = Slots, @default = DefaultIndex,
        male = Side(Read(ctr, true)), female = Side(Read(ctr, false)) }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
}
