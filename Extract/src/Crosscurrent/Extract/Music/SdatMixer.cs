// SDAT sequence mixer: renders the sequencer's note stream to stereo float
// samples. Per-note work is a handful of flat loops writing straight into
// the output buffer, with per-block ADSR, LFO and controller timelines.

using System.Text;

namespace Crosscurrent.Extract.Music;

/// <summary>Sequencer event stream.</summary>
public sealed class NoteEv
{
    /// <summary>
    /// T is the note-on time in output samples, because the sequencer stores its running sample
    /// clock there. Dur is in ticks, and the mixer converts it with the Tempo captured at note-on.
    /// </summary>
    public double T;
    public int Dur, Key, Vel;
    public int Track, Prog;
    /// <summary>
    /// These are per-note attack, decay, sustain and release overrides copied from the track. A
    /// negative entry means the instrument zone's value is used instead.
    /// </summary>
    public int[] Adsr = null!;
    /// <summary>
    /// MType picks what the LFO moves: 0 is pitch, 1 is amplitude, and any other value is pan.
    /// MDelay counts 5 ms units, and MSpeed is scaled by 0.375 in the mixer.
    /// </summary>
    public int MType, MDepth, MRange, MSpeed, MDelay;
    /// <summary>
    /// PortaFrom is the already-transposed key the portamento glide starts from, or -1 when the
    /// note has no glide.
    /// </summary>
    public int PortaFrom;
    public int PTime;   // 0xCF portamento time
    public int Tempo;
}

public sealed class SeqResult
{
    public List<NoteEv> Notes = new();
    public double End;
    public (double A, double B)? Loop;
    /// <summary>
    /// Ctrl holds one dictionary per track index 0 to 15. Each named list holds (sample time,
    /// value) pairs appended as commands are met, so its times never decrease, which Timeline
    /// relies on.
    /// </summary>
    public Dictionary<string, List<(double T, int V)>>[] Ctrl =
        new Dictionary<string, List<(double, int)>>[16];
    /// <summary>
    /// Master volume starts at 127 at time zero, so this timeline is never empty.
    /// </summary>
    public List<(double T, int V)> MVol = new() { (0.0, 127) };
}

public static class SdatMixer
{
    /// <summary>
    /// SR is the output rate in frames per second. Blk frames form one control block, so envelopes
    /// and controllers update 256 times per second.
    /// </summary>
    public const int SR = 32768;
    public const int Blk = 128;

    /// <summary>Exponent applied to the attack rate and factor applied to the fall rates per control block.</summary>
    private const double FrameScale = 0.75;

    /// <summary>
    /// Both values are on the envelope's attenuation scale. AmpMin is the silent floor, and a
    /// release stops being rendered once it falls below AmpCut.
    /// </summary>
    private const double AmpMin = -92544;
    private const double AmpCut = -61500;

    // 98304 frames = 3.0 s of tail rendered past the sequence end.
    private const int TailMax = 98304;

    /// <summary>
    /// Maps an attack value to the numerator of a per-block multiplier. For example, 0 gives 255,
    /// 108 gives 147, 109 gives 18, and 127 gives 0. Values of 128 or more also give 0, which
    /// removes the attack phase.
    /// </summary>
    public static int AttackRate(int a) => (a >= Blk) ? 0 : (a < 109 ? 255 - a : 127 - a);

    /// <summary>
    /// Gives the per-block fall for decay and release values. For example, 0 gives 1, 49 gives 99,
    /// 50 gives 7680/76 = 101, 125 gives 7680, 126 gives 3072, and 127 or more gives 65535.
    /// </summary>
    public static int FallRate(int d)
    {
        if (d < 127) return d == 126 ? 3072 : (d >= 50 ? 7680 / (126 - d) : d * 2 + 1);
        return 65535;
    }

    /// <summary>
    /// Sustain 127 means no attenuation, and 0 or less gives AmpMin. Values in between follow the
    /// squared level in decibels, rescaled and floored at AmpMin.
    /// </summary>
    private static double SustAmpl(int s)
    {
        if (s >= 127) return 0.0;
        if (s <= 0) return AmpMin;
        return Math.Max(AmpMin, 20 * Math.Log10(Math.Pow(s / 127.0, 2)) / 90.3 * 92544);
    }

    /// <summary>
    /// Inverts the scale used by SustAmpl: level 0 gives gain 1, and AmpMin gives about 3e-5.
    /// </summary>
    private static double AmplGain(double a) => Math.Pow(10, a / 92544 * 90.3 / 20);

    /// <summary>
    /// Per-block gain for an ADSR: the held part, then the release processed
    /// until the signal falls below the audible cut.
    /// </summary>
    public static (float[] HeldGains, float[] ReleaseGains) Envelope(int nh, int A, int D, int S, int R)
    {
        // The level starts at AmpMin and is multiplied by att each block, so alim is the block
        // count until it is within 30 units of zero. When att is 0 (attack 128 or more), alim
        // stays 0 and the note starts directly in decay.
        double att = Math.Pow(AttackRate(A) / 256.0, FrameScale);
        int alim = 0;
        if (att > 0) alim = att < 1 ? (int)Math.Ceiling(Math.Log(30.0 / 92544) / Math.Log(att)) : 1000000000;
        double dr = FallRate(D) * FrameScale;
        double sa = SustAmpl(S);

        var ae = new double[nh];
        var gains = new float[nh];
        for (int k = 0; k < nh; k++)
        {
            // Attack blocks rise geometrically toward 0. After alim, the level falls by dr per
            // block until it meets the sustain level. For example, attack 127 with decay 0 gives
            // att 0 and dr 0.75, so block 10 sits at -7.5 unless sustain is higher.
            ae[k] = k < alim ? AmpMin * Math.Pow(att, k) : Math.Max(-dr * (k - alim), sa);
            gains[k] = (float)AmplGain(ae[k]);
        }

        // The release starts from the last held level, or from 0 when nh is 0.
        double ln = nh > 0 ? ae[nh - 1] : 0.0;
        double rd = FallRate(R) * FrameScale;
        // Counts the blocks needed to fall from ln to AmpCut, capped at 768, plus one, so a level
        // already below the cut still gets one block. For example, ln 0 with release 0 gives rd
        // 0.75 and 82000 blocks, which is capped to 768, so k2 is 769.
        int k2 = (int)Math.Min(Math.Ceiling(Math.Max(ln - AmpCut, 0) / rd), 768) + 1;
        var release = new float[k2];
        for (int k = 0; k < k2; k++)
        {
            double g = AmplGain(ln - rd * (k + 1));
            // Releases capped at 768 frames still fade into the cut over those frames.
            if (k2 >= 768) g *= (k2 == 1) ? 1.0 : 1.0 - (double)k / (double)(k2 - 1);
            release[k] = (float)g;
        }
        return (gains, release);
    }

    /// <summary>
    /// Expands a (sample time, value) list into one value per control block. Each entry applies
    /// from the first block not below T/Blk; for example, T 200 takes effect at block 2. Before the
    /// first entry the default applies, and fn maps the raw values. The single forward pass needs
    /// the list in ascending time.
    /// </summary>
    private static float[] Timeline(
        List<(double T, int V)>? tl, int nfr, int dflt, Func<int, float> fn)
    {
        var outArr = new float[nfr];
        if (tl is null || tl.Count == 0)
        {
            Array.Fill(outArr, fn(dflt));
            return outArr;
        }
        int i = 0;
        float cur = fn(dflt);
        for (int b = 0; b < nfr; b++)
        {
            while (i < tl.Count && tl[i].T / Blk <= b)
                cur = fn(tl[i++].V);
            outArr[b] = cur;
        }
        return outArr;
    }

    /// <summary>
    /// Squares a 0..127 value into a 0..1 gain, so 64 gives about 0.254.
    /// </summary>
    private static float Sq(int v) => (float)Math.Pow(v / 127.0, 2);

    // Deterministic noise table from a 15-bit LFSR.
    private static float[]? noise;
    /// <summary>
    /// Builds the 32767-entry table on first use and reuses it afterwards. Each entry is +1 or -1,
    /// taken from the register's low bit after each shift.
    /// </summary>
    private static float[] NoiseTab()
    {
        if (noise != null) return noise;
        int state = 0x7FFF;
        var tab = new float[0x7FFF];
        for (int i = 0; i < tab.Length; i++)
        {
            int bit = (state ^ (state >> 1)) & 1;
            state = (state >> 1) | (bit << 14);
            tab[i] = (state & 1) != 0 ? 1f : -1f;
        }
        return noise = tab;
    }

    /// <returns>
    /// The interleaved stereo mix, its length in frames and the loop start/end
    /// frames (-1 when the sequence does not loop). Non-looping material is cut
    /// at the last audible sample.
    /// </returns>
    public static (float[] Mix, int Frames, int LoopS, int LoopE) RenderSseq(
        Sdat sd, int sid, int maxsec = 900, CancellationToken ct = default)
    {
        // The 32-bit value at offset 24 of the sequence file becomes the base offset of the
        // command stream.
        var info = sd.Seq[sid];
        var rd = sd.FileSpan(info.File);
        int bas = (int)BitConverter.ToUInt32(rd.Slice(24, 4));
        var res = SdatSequencer.Run(rd.ToArray(), maxsec, bas, ct);

        var loop = res.Loop;
        var notes = res.Notes;
        // When the sequence loops, only notes that start before the loop end are rendered.
        if (loop != null)
            notes = notes.Where(x => x.T < loop.Value.B).ToList();

        double endT = loop != null ? loop.Value.B : res.End;

        // The buffer covers the sequence plus TailMax frames for release tails and 256 spare
        // frames. Control timelines get two spare blocks.
        int nfr = (int)endT + TailMax + 256;
        int ctrlNfr = nfr / Blk + 2;
        // With no notes, the result is endT+1 frames of silence, and the loop points are kept.
        if (notes.Count == 0)
            return (new float[((int)endT + 1) * 2], (int)endT + 1,
                loop == null ? -1 : (int)loop.Value.A,
                loop == null ? -1 : (int)loop.Value.B);

        var mix = new float[nfr * 2];
        var tvol = Timeline(res.MVol, ctrlNfr, 127, Sq);
        // Per-track timelines are built on the first note of each track and reused for later notes
        // on that track.
        var chCache = new (float[] Vol, float[] Pan, float[] Bend, float[] Range)?[16];
        // The sequence entry's volume is squared like the other gains.
        float pm = (float)Math.Pow((double)info.Vol / 127, 2);
        int pbank = info.Bank;

        foreach (var x in notes)
        {
            ct.ThrowIfCancellationRequested();
            var zone = sd.Lookup(pbank, x.Prog, x.Key);
            if (zone == null) continue;

            // Overrides set by commands 0xD0 to 0xD3 win, and -1 falls back to the zone's envelope
            // value.
            int a = x.Adsr[0] >= 0 ? x.Adsr[0] : zone.A;
            int d = x.Adsr[1] >= 0 ? x.Adsr[1] : zone.D;
            int s = x.Adsr[2] >= 0 ? x.Adsr[2] : zone.S;
            int r = x.Adsr[3] >= 0 ? x.Adsr[3] : zone.R;

            Wave? wv = null;
            // Type 1 zones play a sample, and the note is skipped if its wave cannot be loaded.
            // Other zone types are synthesised further down.
            if (zone.T == 1)
            {
                wv = sd.GetWave(pbank, zone.Wa, zone.Sw);
                if (wv == null) continue;
            }

            int start = (int)x.T;
            // Dur ticks, at 48 per beat, are converted to frames and then to blocks, with a
            // minimum of 1. For example, 48 ticks at tempo 120 is 16384 frames, or 128 blocks, and
            // nhCount adds one block.
            int held = Math.Max(Math.Max((int)(x.Dur * (double)SR * 60.0 / (x.Tempo * 48)), 1) / Blk, 1);
            int nhCount = held + 1;

            var (gHeld, gRel) = Envelope(nhCount, a, d, s, r);
            int rtotCount = gRel.Length;

            if (chCache[x.Track] is null)
            {
                var ctl = res.Ctrl[x.Track];
                ctl.TryGetValue("vol", out var vol);
                ctl.TryGetValue("expr", out var expr);
                var t = Timeline(vol, ctrlNfr, 127, Sq);
                var te = Timeline(expr, ctrlNfr, 127, Sq);
                var tvo = new float[ctrlNfr];
                // Effective track gain per block is volume times expression times master volume,
                // each one squared.
                for (int k = 0; k < ctrlNfr; k++) tvo[k] = t[k] * te[k] * tvol[k];
                ctl.TryGetValue("pan", out var panTl);
                ctl.TryGetValue("bend", out var bnd);
                ctl.TryGetValue("brange", out var brg);
                // Pan defaults to 64 (centre), bend to 0, and bend range to 2 semitones.
                chCache[x.Track] = (tvo,
                    Timeline(panTl, ctrlNfr, 64, v => v),
                    Timeline(bnd, ctrlNfr, 0, v => v),
                    Timeline(brg, ctrlNfr, 2, v => (float)v));
            }
            var (tv, tpan, tbend, trange) = chCache[x.Track]!.Value;

            int st = start / Blk;
            // Frames to render are the held plus release blocks, clipped to the end of the buffer.
            int ns = Math.Min(nhCount * Blk + rtotCount * Blk, nfr - start);
            if (ns <= 0) continue;
            // nc has two extra control points because the per-frame loop also reads block q+1.
            int nc = ns / Blk + 2;

            var pbAbs = new double[nc];
            var pan = new double[nc];
            var sag = new double[nc];
            float vs = Sq(x.Vel);
            double mdes = x.MDelay * 0.005;
            double prtn = Math.Max(0.02 + x.PTime * 0.004, 0.02);
            const double scale = 0.375; // LFO speed scale
            for (int j = 0; j < nc; j++)
            {
                int ci = Math.Clamp(st + j, 0, ctrlNfr - 1);
                // Per-block amplitude takes the held gains, then the release gains, then 0. It is
                // scaled by the track, velocity and sequence gains.
                pbAbs[j] = ((j < nhCount ? gHeld[j] : (j - nhCount < rtotCount ? gRel[j - nhCount] : 0f))
                            * tv[ci] * vs * pm);
                // sag is a pitch offset in semitones. Bend from -128 to 127 is scaled by the bend
                // range, so bend 127 with range 2 gives +2.
                sag[j] = (tbend[ci] / 127.0f) * trange[ci];
                // A zone pan other than 255 shifts the track pan by its distance from 64.
                pan[j] = zone.Pan != 255 ? tpan[ci] + (zone.Pan - 64) : tpan[ci];
                double pc = j * (double)Blk / SR;
                // The LFO is a sine at MSpeed*0.375 Hz that stays at zero until MDelay*5 ms. Its
                // size is MDepth*MRange/127, read as semitones for type 0, times 6 dB for type 1,
                // and times 64 pan steps otherwise.
                if (x.MDepth != 0)
                {
                    double m = Math.Sin(2 * Math.PI * Math.Max(pc - mdes, 0) * x.MSpeed * scale)
                               * (pc >= mdes ? 1 : 0) * x.MDepth * x.MRange / 127.0;
                    if (x.MType == 0) sag[j] += m;
                    else if (x.MType == 1) pbAbs[j] = (float)(pbAbs[j] * Math.Pow(10, m * 6 / 20));
                    else pan[j] += m * 64;
                }
                // Portamento starts at the previous key's offset and slides linearly to zero over
                // prtn seconds, with a minimum of 0.02 s. For example, PTime 10 gives 0.06 s.
                if (x.PortaFrom >= 0 && x.PortaFrom != x.Key)
                    sag[j] += (x.PortaFrom - x.Key) * Math.Clamp(1 - pc / prtn, 0, 1);
            }

            int bs = zone.Note;
            double p = 0;
            var wdata = wv?.Data;
            int wend = wv?.End ?? 0, wloop = wv?.Loop ?? -1, rate = wv?.Rate ?? 0;
            int wlp = Math.Max(wend - wloop, 1);
            double duty = zone.Sw < 7 ? (zone.Sw + 1) / 8.0 : 0;
            float dhi = zone.Sw < 7 ? 0.5f : 0;
            float[]? nz = zone.T is 1 or 2 ? null : NoiseTab();

            // Oscillators start at phase zero at note-on.
            for (int j = 0; j < ns; j++)
            {
                // Control values are interpolated between blocks. The first 64 frames use block 0,
                // and after that frame j sits fr of the way from block q to q+1. For example, j
                // 200 gives q 1 and fr 8/128.
                int q = j >= 64 ? (j - 64) / Blk : 0;
                double fr = j >= 64 ? (j - 64 - q * Blk) / 128.0 : 0.0;
                double pb = (float)(pbAbs[q] + (pbAbs[q + 1] - pbAbs[q]) * fr);
                double sg = sag[q] + (sag[q + 1] - sag[q]) * fr;
                double pn = pan[q] + (pan[q + 1] - pan[q]) * fr;

                float sa;
                if (zone.T == 1)
                {
                    // p is the source position. Past wend, a looped wave wraps back into the loop
                    // region, while an unlooped one outputs 0 from wend-1 onward.
                    double ps = p;
                    if (wloop >= 0 && ps >= wend) ps = wloop + (ps - wloop) % wlp;
                    if (wdata!.Length > 1 && ps < wend - 1)
                    {
                        // Interpolates linearly between neighbouring source samples, with the
                        // index clamped so p2+1 stays inside the array.
                        int p2 = Math.Min((int)ps, wdata.Length - 2);
                        float fq = (float)(ps - p2);
                        sa = wdata[p2] * (1 - fq) + wdata[p2 + 1] * fq;
                    }
                    else sa = 0;
                    // The step is the wave rate over SR, transposed by the key's distance from the
                    // zone's root note plus sag.
                    p += rate / (double)SR * Math.Pow(2, (x.Key - bs + sg) / 12);
                }
                else if (zone.T == 2)
                {
                    // The pulse is high for (Sw+1)/8 of each cycle of p. When Sw is 7 or more,
                    // both duty and level are set to 0.
                    sa = (p % 1) < duty ? dhi : -dhi;
                    // Frequency treats key 69 as 440 Hz and adds sag, so p counts cycles.
                    p += 440 * Math.Pow(2, (x.Key - 69 + sg) / 12) / SR;
                }
                else
                {
                    // Noise reads the table at 8 entries per cycle of p, wrapping at the table
                    // length.
                    sa = nz![(int)((long)(p * 8) % 0x7FFF)] * 0.5f;
                    p += 440 * Math.Pow(2, (x.Key - 69 + sg) / 12) / SR;
                }

                sa *= (float)pb;
                // Pan uses an equal-power law over an angle from 0 to pi/2, where pan 0 is fully
                // left and 127 is fully right.
                float ang = (float)(Math.Clamp(pn, 0, 127) / 127.0) * (MathF.PI / 2);
                int so = (start + j) * 2;
                mix[so] += sa * MathF.Cos(ang);
                mix[so + 1] += sa * MathF.Sin(ang);
            }
        }

        // The content past the loop end, such as release tails, is added onto the loop start, for
        // at most TailMax frames and no more than the loop length. The mix is then reported as
        // ending at the loop end, so repeated playback carries the tails across the seam.
        if (loop != null)
        {
            int loopStart = (int)loop.Value.A, loopEnd = (int)loop.Value.B;
            int n = Math.Min(TailMax, nfr - loopEnd);
            n = Math.Min(n, loopEnd - loopStart);
            for (int j = 0; j < n * 2; j++) mix[loopStart * 2 + j] += mix[loopEnd * 2 + j];
            return (mix, loopEnd, loopStart, loopEnd);
        }

        // Trim trailing frames whose both channels are at or below 0.0001.
        int last = 0;
        // Scans back from the end for the last frame above the threshold. An all-quiet buffer
        // reports one frame.
        for (int i = nfr - 1; i >= 0; i--)
        {
            if (Math.Abs(mix[2 * i]) > 0.0001f || Math.Abs(mix[2 * i + 1]) > 0.0001f) { last = i + 1; break; }
        }
        return (mix, Math.Max(last, 1), -1, -1);
    }

    /// <summary>Loudness-normalise in place with a soft limiter.</summary>
    public static void Finish(float[] mix, int frames, double targetRms = 0.08, double maxGain = 4.0)
    {
        // The gain brings the RMS over both channels to targetRms, capped at maxGain, while
        // near-silent input keeps a gain of 1. For example, an RMS of 0.04 gives a gain of 2.
        int n = frames * 2;
        double sumSq = 0;
        for (int i = 0; i < n; i++) sumSq += (double)mix[i] * mix[i];
        double rms = n > 0 ? Math.Sqrt(sumSq / n) : 0;
        float gain = (float)(rms > 1e-6 ? Math.Min(targetRms / rms, maxGain) : 1);
        // Soft knee above 0.8, hard clamp at ±1.
        for (int i = 0; i < n; i++)
        {
            float v = mix[i] * gain;
            float av = Math.Abs(v);
            // Excess above 0.8 is compressed with tanh, so values approach 1.0 without passing it.
            if (av > 0.8f) v = MathF.Sign(v) * (0.8f + 0.2f * MathF.Tanh((av - 0.8f) / 0.2f));
            mix[i] = Math.Clamp(v, -1f, 1f);
        }
    }

    /// <summary>(rms of the stereo-mean signal, peak of either channel).</summary>
    public static (double Rms, double Peak) Stats(float[] x, int frames)
    {
        double s = 0, pk = 0;
        for (int i = 0; i < frames; i++)
        {
            double m = ((double)x[2 * i] + x[2 * i + 1]) / 2;
            s += m * m;
            pk = Math.Max(pk, Math.Max(Math.Abs(x[2 * i]), Math.Abs(x[2 * i + 1])));
        }
        return (frames > 0 ? Math.Sqrt(s / frames) : 0, pk);
    }

    /// <summary>
    /// Writes 16-bit stereo PCM at SR: a 44-byte header followed by 4 bytes per frame. Samples are
    /// multiplied by 32767 and truncated to short.
    /// </summary>
    public static void WriteWav(string path, float[] x, int frames)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        using var bw = new BinaryWriter(fs);
        int data = frames * 4;
        // The RIFF size is 36 plus the data size, which covers everything after the first 8 bytes.
        bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + data);
        bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16);
        bw.Write((short)1); bw.Write((short)2); bw.Write(SR);
        bw.Write(SR * 4); bw.Write((short)4); bw.Write((short)16);
        bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(data);
        var buf = new byte[frames * 4];
        for (int i = 0; i < frames * 2; i++)
            BitConverter.TryWriteBytes(buf.AsSpan(i * 2), (short)(x[i] * 32767));
        bw.Write(buf);
    }
}
