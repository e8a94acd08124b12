/*
 * Decodes CWAV sound files into 16-bit PCM and writes them as WAV. Parse checks the header and
 * offsets through Fits, then decodes each channel from 8-bit, 16-bit or DSP ADPCM data, returning
 * null when a check fails. Decode interleaves the channels and, for a looping sound, appends a
 * second loop pass and a fading tail. WriteWav puts a 44-byte RIFF header ahead of the samples.
 */
using System.Buffers.Binary;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>Nintendo 3DS CWAV decoder.</summary>
internal static class Cwav
{
    private static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
    private static int U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));
    private static short S16(byte[] b, int o) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o));
    private static bool Fits(byte[] b, long o, long n) => o >= 0 && n >= 0 && o + n <= b.Length;

    public sealed record Wav(int Rate, int Channels, short[] Pcm, (int Start, int End)? Loop);

    /// <summary>CWAV to per-channel samples, with the loop span when the sound loops.</summary>
    public static (int Rate, short[][] Channels, (int Start, int End)? Loop)? Parse(byte[] d)
    {
        if (d.Length < 0x60 || d[0] != 'C' || d[1] != 'W' || d[2] != 'A' || d[3] != 'V') return null;
        int info = (int)U32(d, 0x18);
        // The +8 skips the DATA block header so channel offsets are relative to its body.
        long data = U32(d, 0x24) + 8L;
        if (!Fits(d, info, 32) || d[info] != 'I') return null;
        byte enc = d[info + 8]; bool loop = d[info + 9] != 0;
        int sampleRate = (int)U32(d, info + 12);
        // hi is the sample count per channel and also the loop end; lo is the loop start.
        int lo = (int)U32(d, info + 16), hi = (int)U32(d, info + 20);
        int nch = (int)U32(d, info + 28);
        // Keeps the total PCM byte count small enough that the RIFF size field 36 + data length
        // fits in an int.
        if (nch < 1 || hi < 0 || !Fits(d, info + 32L, nch * 8L) || (long)hi * nch * 2 > int.MaxValue - 36) return null;
        if (loop && (lo < 0 || lo >= hi)) return null;
        // ADPCM uses 8-byte frames of 14 samples; e.g. hi = 28 needs 27/14*8+8 = 16 bytes.
        long need = enc switch { 0 => hi, 1 => hi * 2L, 2 => hi == 0 ? 0 : (hi - 1) / 14 * 8L + 8, _ => -1 };

        var ch = new short[nch][];
        for (int i = 0; i < nch; i++)
        {
            // Channel info offsets are relative to the reference table that starts at info+28.
            long cpos = info + 28L + U32(d, info + 32 + i * 8 + 4);
            if (!Fits(d, cpos, 16)) return null;
            int chinf = (int)cpos;
            long spos = data + U32(d, chinf + 4);
            if (!Fits(d, spos, need)) return null;
            int seek = (int)spos;
            var s = new short[hi];
            switch (enc)
            {
                case 0:   // S8
                    for (int n = 0; n < hi; n++) s[n] = (short)((sbyte)d[seek + n] << 8);
                    break;
                case 1:   // S16
                    for (int n = 0; n < hi; n++) s[n] = S16(d, seek + n * 2);
                    break;
                case 2:   // DSP ADPCM
                {
                    long apos = chinf + (long)U32(d, chinf + 12);
                    if (!Fits(d, apos, 38)) return null;
                    int adpInfo = (int)apos;
                    int y1 = S16(d, adpInfo + 34), y2 = S16(d, adpInfo + 36);
                    for (int n = 0; n < hi; n++)
                    {
                        int block = seek + (n / 14) * 8;
                        byte header = d[block];
                        // The high nibble selects one of eight coefficient pairs, so values above
                        // 7 are rejected.
                        if (header >> 4 > 7) return null;
                        int shift = 1 << (header & 0xf), coef = (header >> 4) * 2;
                        byte bp = d[block + 1 + (n % 14) / 2];
                        // Even samples take the frame byte's high nibble, odd ones the low; values
                        // 8..15 become -8..-1.
                        int q = ((n & 1) == 0 ? bp >> 4 : bp & 0xf); if (q >= 8) q -= 16;
                        // Fixed-point prediction with 11 fraction bits; adding 1024 rounds. E.g.
                        // header 0x23 uses coefficients 4 and 5 with a scale of 8.
                        int v = ((q * shift << 11) + 1024 + S16(d, adpInfo + coef * 2) * y1 + S16(d, adpInfo + coef * 2 + 2) * y2) >> 11;
                        v = Math.Clamp(v, short.MinValue, short.MaxValue);
                        s[n] = (short)v; y2 = y1; y1 = v;
                    }
                    break;
                }
                default:
                    return null;
            }
            ch[i] = s;
        }

        return (sampleRate, ch, loop ? (lo, hi) : null);
    }

    /// <summary>CWAV to interleaved PCM. A looping sound plays its loop once
    /// more, then keeps looping while it fades to silence over ten seconds.</summary>
    public static Wav? Decode(byte[] d)
    {
        var parsed = Parse(d);
        if (parsed is null) return null;
        var (sampleRate, ch, loop) = parsed.Value;
        int nch = ch.Length;
        if (loop is not { } span) return new(sampleRate, nch, Interleave(ch, ch[0].Length, i => i), null);

        int body = span.End - span.Start;
        // Sizes the output before allocating and rejects it when its byte count would overflow the
        // RIFF size.
        if (sampleRate < 0 || (span.Start + body * 2L + sampleRate * 10L) * nch * 2 > int.MaxValue - 36) return null;
        int blend = span.Start + body * 2;
        int total = blend + sampleRate * 10;
        // Indices past the loop end wrap into the loop; e.g. start 100, end 300 makes sample 350
        // read 150.
        var pcm = Interleave(ch, total, i => i >= span.End ? span.Start + (i - span.Start) % body : i);
        for (int n = blend; n < total; n++)
        {
            // The gain falls linearly from 1 at blend to 1/(total-blend) at the last sample.
            float w = (float)(total - n) / (total - blend);
            for (int c = 0; c < nch; c++) pcm[n * nch + c] = (short)(pcm[n * nch + c] * w);
        }
        // The returned loop span is the source's, not the extended buffer's length.
        return new(sampleRate, nch, pcm, (span.Start, span.End));
    }

    private static short[] Interleave(short[][] ch, int total, Func<int, int> src)
    {
        // Samples are stored frame by frame, with each frame holding one value per channel.
        var pcm = new short[total * ch.Length];
        for (int n = 0; n < total; n++)
            for (int c = 0; c < ch.Length; c++)
                pcm[n * ch.Length + c] = ch[c][src(n)];
        return pcm;
    }

    public static void WriteWav(string path, Wav w)
    {
        int datalen = w.Pcm.Length * 2;
        using var bw = new BinaryWriter(File.Create(path));
        // The RIFF size counts everything after this field: 36 header bytes plus the PCM data.
        bw.Write("RIFF"u8.ToArray()); bw.Write(36 + datalen);
        bw.Write("WAVEfmt "u8.ToArray()); bw.Write(16);
        bw.Write((short)1); bw.Write((short)w.Channels);
        // Byte rate is rate × channels × 2, since every sample is 16-bit.
        bw.Write(w.Rate); bw.Write(w.Rate * w.Channels * 2);
        bw.Write((short)(w.Channels * 2)); bw.Write((short)16);
        bw.Write("data"u8.ToArray()); bw.Write(datalen);
        var raw = new byte[datalen];
        Buffer.BlockCopy(w.Pcm, 0, raw, 0, datalen);
        bw.Write(raw);
    }

}
