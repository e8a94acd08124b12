/*
 * Decodes and re-encodes the game's encrypted 16-bit text banks. FileLines reads the header and
 * directory and removes the per-word XOR key, and Tokenize turns each line's words into a string
 * in which variables, control codes, private-use values and escaped characters appear as brace
 * tokens. Detokenize reverses Tokenize, and EncodeFile applies it to each line before writing a
 * header, directory and payload that FileLines can read back. DecodeFile is FileLines followed by
 * Tokenize, and Key0, KeyStep and Rot are the shared key schedule that both directions must follow
 * in the same order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>The encrypted UTF-16LE text banks (16 bit rotl3 cipher).</summary>
public static partial class GfText
{
    private const int Key0 = 0x7c89, KeyStep = 0x2983;

    /// <summary>
    /// Rotates a 16-bit value left by 3, so 0x8001 becomes 0x000C; the input must already fit in 16
    /// bits or its high bits would leak in through the right shift.
    /// </summary>
    private static ushort Rot(int k) => (ushort)(((k << 3) | (k >> 13)) & 0xffff);

    public static List<ushort[]> FileLines(byte[] d)
    {
        // The line count is a u16 at byte 2 and the directory offset is a u32 at byte 12.
        int n = (int)BitConverter.ToUInt16(d, 2);
        int dirOff = (int)BitConverter.ToUInt32(d, 12);
        var lines = new List<ushort[]>();
        int key = Key0;
        for (int i = 0; i < n; i++)
        {
            // Each 8-byte entry starts 4 bytes past dirOff and holds a u32 line offset relative to
            // dirOff, followed by a u16 word count.
            int ptr = (int)BitConverter.ToUInt32(d, dirOff + 4 + i * 8) + dirOff;
            int cnt = BitConverter.ToUInt16(d, dirOff + 8 + i * 8);
            int k = key;
            var l = new ushort[cnt];
            for (int j = 0; j < cnt; j++, k = Rot(k))
                l[j] = (ushort)(BitConverter.ToUInt16(d, ptr + 2 * j) ^ k);
            // The next line's key advances by KeyStep no matter how many words this line had.
            key = (key + KeyStep) & 0xffff;
            lines.Add(l);
        }
        return lines;
    }

    private static string H4(int x) => x.ToString("X4");

    public static string Tokenize(ushort[] words)
    {
        var sb = new StringBuilder();
        int i = 0, n = words.Length;
        while (i < n)
        {
            int w = words[i];
            if (w == 0x0000) break;
            // 0x0010 starts a variable whose next word is the count of words after it: the first
            // is the variable id and the rest are arguments, so 0010,0002,0100,0005 becomes
            // {var:0100:0005}; a missing or overlong count dumps the rest of the line as {raw:...}
            // and stops.
            if (w == 0x0010)
            {
                int vn = i + 1 < n ? words[i + 1] : 0;
                if (vn < 1 || i + 2 + vn > n)
                { sb.Append("{raw:").Append(string.Join(",", words[i..].Select(x => H4(x)))).Append('}'); break; }
                sb.Append("{var:").Append(H4(words[i + 2]));
                if (vn > 1)
                    sb.Append(':').Append(string.Join(",", words[(i + 3)..(i + 2 + vn)].Select(x => H4(x))));
                sb.Append('}');
                i += 2 + vn;
                continue;
            }
            i++;
            // Braces and backslash are written as {ch:} tokens so plain text can never look like a
            // token, a valid surrogate pair is kept as two chars, and a lone surrogate,
            // private-use value or 0xFFFE/0xFFFF becomes a hex token.
            if (w == 0x000A) sb.Append('\n');
            else if (w < 0x20) sb.Append("{ctl:").Append($"{w:X2}").Append('}');
            else if (w is '\\' or '{' or '}')
                sb.Append("{ch:").Append($"{w:X2}").Append('}');
            else if (w >= 0xD800 && w < 0xDC00 && i < n && words[i] >= 0xDC00 && words[i] < 0xE000)
            { sb.Append((char)w).Append((char)words[i]); i += 1; }
            else if (w >= 0xD800 && w < 0xE000)
                sb.Append("{ch:").Append(H4(w)).Append('}');
            else if ((w >= 0xE000 && w < 0xF900) || w >= 0xFFFE)
                sb.Append("{pua:").Append(H4(w)).Append('}');
            else
                sb.Append((char)w);
        }
        return sb.ToString();
    }

    [GeneratedRegex(@"\{(var|ctl|pua|ch|raw):([0-9A-F,:]+)\}")]
    public static partial Regex TokenRe();

    /// <summary>
    /// Text between regex matches is copied char by char; a var token is rebuilt as 0x0010, 1 plus
    /// the argument count, the id, then the arguments, while raw expands to all its words and the
    /// other kinds to one word; no terminator is added here.
    /// </summary>
    public static List<ushort> Detokenize(string s)
    {
        var w = new List<ushort>();
        void Plain(string x) { foreach (char c in x) w.Add(c); }
        int p = 0;
        foreach (Match m in TokenRe().Matches(s))
        {
            Plain(s.Substring(p, m.Index - p));
            p = m.Index + m.Length;
            var val = m.Groups[2].Value;
            switch (m.Groups[1].Value)
            {
                case "var":
                    var bits = val.Split(':');
                    var ext = bits.Length > 1 ? bits[1].Split(',').Select(x => ushort.Parse(x, NumberStyles.HexNumber)).ToList() : new List<ushort>();
                    w.Add(0x0010); w.Add((ushort)(1 + ext.Count));
                    w.Add(ushort.Parse(bits[0], NumberStyles.HexNumber));
                    w.AddRange(ext);
                    break;
                case "raw": w.AddRange(val.Split(',').Select(x => ushort.Parse(x, NumberStyles.HexNumber))); break;
                default: w.Add(ushort.Parse(val, NumberStyles.HexNumber)); break;
            }
        }
        Plain(s[p..]);
        return w;
    }

    public static byte[] EncodeFile(IReadOnlyList<string> lines)
    {
        int n = lines.Count;
        // dirOff is the first line's offset measured from the directory start, which skips the
        // 4-byte pool length and the n entries; one line "A" gives words 0041,0000, entry offset
        // 12, and a 32-byte file.
        int dirOff = 4 + 8 * n, cur = dirOff;
        int key = Key0;
        var dir = new MemoryStream();
        var pay = new MemoryStream();
        foreach (var line in lines)
        {
            // The terminating zero is counted in the entry, and Tokenize stops at it when
            // decoding.
            var words = Detokenize(line); words.Add(0);
            int k = key;
            foreach (var wd in words) { pay.Write(BitConverter.GetBytes((ushort)(wd ^ k))); k = Rot(k); }
            key = (key + KeyStep) & 0xffff;
            dir.Write(BitConverter.GetBytes(cur)); dir.Write(BitConverter.GetBytes((ushort)words.Count)); dir.Write(BitConverter.GetBytes((ushort)0));
            cur += 2 * words.Count;
        }
        int poolLen = 4 + (int)dir.Length + (int)pay.Length;
        var h = new MemoryStream();
        h.Write(BitConverter.GetBytes((ushort)1)); h.Write(BitConverter.GetBytes((ushort)n));
        h.Write(BitConverter.GetBytes(poolLen)); h.Write(BitConverter.GetBytes(0));
        // The header is u16 1, u16 count, u32 pool length, u32 0, and u32 0x10 as the directory
        // offset that FileLines reads at byte 12, so the pool length repeated here is the
        // directory's 4-byte prefix.
        h.Write(BitConverter.GetBytes(0x10));
        h.Write(BitConverter.GetBytes(poolLen));
        dir.WriteTo(h); pay.WriteTo(h);
        return h.ToArray();
    }

    public static List<string> DecodeFile(byte[] d) => FileLines(d).Select(Tokenize).ToList();
}
