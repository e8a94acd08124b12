// SDAT (Nitro Sound Archive) sequence interpreter.
//
// Walks the command stream over a plain byte[] with explicit reads, so each
// command costs a couple of array index operations: command byte semantics,
// an LCG for random operands, KIND_OF operand kinds, the variable opcodes and
// backward-jump loop detection.

namespace Crosscurrent.Extract.Music;

/// <summary>
/// Steps all tracks together. Each round runs every ready track's commands until it has to wait,
/// then advances the shared clock by the smallest wait.
/// </summary>
public static class SdatSequencer
{
    /// <summary>
    /// Same output rate as the mixer; tick lengths are converted to samples at this rate.
    /// </summary>
    public const int SR = 32768;

    // Operand shapes per command byte (KIND_OF).
    // N/B = u8, b = s8, h = s16, H = u16, 3 = u24, v = VLQ.
    private static string KindOf(int c)
    {
        // Bytes below 0x80 are notes: the byte itself is the key, followed by a velocity byte and
        // a VLQ duration.
        if (c < 0x80) return "Nv";                // note: velocity + duration
        switch (c)
        {
            case 0x80: case 0x81: return "v";     // rest / program change
            // Opens a track, taking a one-byte track number and a 24-bit address.
            case 0x93: return "B3";               // [track, 24-bit address]
            // 0x94 jumps and 0x95 calls; both take a 24-bit target position.
            case 0x94: case 0x95: return "3";
            case 0xE0: case 0xE1: case 0xE3: return "h";
            case 0xFE: return "H";
            case 0xC3: case 0xC4: return "b";
        }
        // Variable commands take a variable index byte and a signed 16-bit value.
        if (c is >= 0xB0 and <= 0xBD) return "Bh";
        if (c is >= 0xC0 and <= 0xDF) return "B";
        // Any other byte takes no operands, so an unknown command advances just one byte.
        return "";
    }

    /// <summary>
    /// Holds one track's interpreter state. Wait counts the ticks left before its next command
    /// runs.
    /// </summary>
    private sealed class Trk
    {
        public int Pos, Wait;
        public int Bend, Trans, Prog;
        public int MType, MDepth, MDelay;
        public int PTime, Tie;
        public bool Done;
        public bool PortaOn = false;
        public int Vol = 127, Expr = 127, Pan = 64;
        public int BRange = 2, MRange = 1, MSpeed = 16;
        public int PKey = -1;
        public int NoteWait = 1, Prio = 64;
        /// <summary>
        /// LastKey is the previous note's untransposed key, or the key set by 0xC9, and serves as
        /// the portamento source.
        /// </summary>
        public int LastKey = -1;
        public List<int> Stack = new();            // call return positions
        /// <summary>
        /// Each entry holds the position after the 0xD4 command and the remaining count.
        /// </summary>
        public List<int[]> Loops = new();          // [start, remaining]
        public int[] Adsr = { -1, -1, -1, -1 };

        public Trk(int pos) { Pos = pos; }
    }

    /// <summary>
    /// Interpret one SSEQ; returns the note list and end/loop times in samples
    /// at 32.768 kHz.
    /// </summary>
    /// <param name="bas">Offset of the SSEQ inside <paramref name="d"/> (BAS for sequence entries).</param>
    public static SeqResult Run(byte[] d, int maxsec = 900, int bas = 0,
        CancellationToken ct = default)
    {
        // The stream is copied from bas onward, so every position below is relative to the
        // sequence data.
        byte[] data = d.AsSpan(bas).ToArray();
        int n = data.Length;
        // Only track 0 exists at first, starting at position 0; other tracks are opened by 0x93.
        var tracks = new Dictionary<int, Trk> { [0] = new Trk(0) };
        int tempo = 120;
        // 32 variables are shared by all tracks.
        var stackVar = new long[32];
        // The fixed seed makes random operands repeat identically between runs.
        long rng = 12345;
        double cur = 0;
        double maxSamples = maxsec * (double)SR;
        var res = new SeqResult();

        for (int i = 0; i < 16; i++) res.Ctrl[i] = new();
        var trackTime = new Dictionary<int, double>[16];
        for (int i = 0; i < 16; i++) trackTime[i] = new();

        // Each call is one linear congruential step kept to 31 bits. The result uses bits 8 and
        // up, modulo the range size, and reversed bounds return lo.
        long Rand16(long lo, long hi)
        {
            rng = (rng * 1103515245 + 12345) & 0x7fffffff;
            return hi < lo ? lo : lo + ((rng >> 8) % (hi - lo + 1));
        }

        // Appends a change at the current time to the track's named controller timeline, creating
        // the list on first use.
        void C(int ti, string g, int v)
        {
            if (!res.Ctrl[ti].TryGetValue(g, out var l))
                res.Ctrl[ti][g] = l = new();
            l.Add((cur, v));
        }

        int Rd8(Trk q) => data[q.Pos++];

        // endWalk holds the last comparison result and starts true. twice is set once the loop is
        // found, and it stops all further interpretation.
        bool endWalk = true, twice = false;
        for (; ; )
        {
            ct.ThrowIfCancellationRequested();
            // Indices 0 to 31 visit tracks 0 to 15 twice per round. A track opened by a
            // higher-numbered track therefore still starts at the same time.
            for (int flt = 0; flt < 32; flt++)
            {
                int ti = flt & 0xf;
                if (!tracks.TryGetValue(ti, out var T)) continue;

                int guard = 0;
                while (!T.Done && T.Wait == 0 && !twice)
                {
                    // A track that runs 100000 commands without waiting is stopped, so loops with
                    // no waits cannot hang the walk.
                    if (++guard > 100_000) { T.Done = true; break; }
                    if (T.Pos >= n) { T.Done = true; break; }

                    try
                    {
                        int ocmd = T.Pos;
                        // Records the first time each command position was reached, which the loop
                        // detection below relies on.
                        trackTime[ti].TryAdd(ocmd, cur);   // earliest sample at which this spot was reached

                        int cmd = Rd8(T);

                        bool cond = false, rand = false;
                        int fi = -1, lo = 0, hi = 0;
                        // Prefix bytes can stack. 0xA0 takes the last operand from a random range,
                        // 0xA1 takes it from a variable, and 0xA2 skips the command when the last
                        // comparison was false.
                        while (cmd is 0xA0 or 0xA1 or 0xA2)
                        {
                            if (cmd == 0xA0) rand = true;
                            else if (cmd == 0xA1) fi = 0;
                            else cond = !endWalk;
                            cmd = Rd8(T);
                        }

                        string kind = KindOf(cmd);
                        // Allocates at least two slots so ops[1] can be read even when a command
                        // has fewer operands.
                        var ops = new long[Math.Max(kind.Length, 2)];
                        for (int k = 0; k < kind.Length; k++)
                        {
                            char c = kind[k];
                            if (k == kind.Length - 1 && (rand || fi >= 0))
                            {
                                // The random range (two s16) or the variable index (u8) stands in
                                // for the last operand, after the command and its leading operands.
                                if (rand)
                                {
                                    lo = (short)(data[T.Pos] | (data[T.Pos + 1] << 8));
                                    hi = (short)(data[T.Pos + 2] | (data[T.Pos + 3] << 8));
                                    T.Pos += 4;
                                }
                                else fi = Rd8(T);
                                ops[k] = rand ? Rand16(lo, hi) : stackVar[fi & 31];
                                continue;
                            }
                            switch (c)
                            {
                                case 'B': case 'N': ops[k] = Rd8(T); break;
                                case 'b': ops[k] = (sbyte)Rd8(T); break;
                                case 'h': ops[k] = (short)(data[T.Pos] | (data[T.Pos + 1] << 8)); T.Pos += 2; break;
                                case 'H': ops[k] = data[T.Pos] | (data[T.Pos + 1] << 8); T.Pos += 2; break;
                                case '3': ops[k] = data[T.Pos] | (data[T.Pos + 1] << 8) | (data[T.Pos + 2] << 16); T.Pos += 3; break;
                                case 'v':
                                    long vv = 0; int b;
                                    // A VLQ carries seven bits per byte, most significant first,
                                    // and continues while the top bit is set. For example, 0x81
                                    // 0x00 gives 128.
                                    do { b = Rd8(T); vv = (vv << 7) | (b & 0x7f); } while ((b & 0x80) != 0);
                                    ops[k] = vv;
                                    break;
                            }
                        }
                        // A skipped command's operands have already been consumed, so the position
                        // still moves past it.
                        if (cond) continue;   // conditional skip

                        int b0 = (int)ops[0];
                        int b1 = (int)ops[1];
                        if (cmd < 0x80)
                        {
                            // note: velocity in `b0`, duration in `b1`
                            int dur = b1;
                            // The key is transposed, and the envelope is copied so later 0xD0 to
                            // 0xD3 changes don't alter this note. The current tempo is stored for
                            // converting Dur later.
                            res.Notes.Add(new NoteEv
                            {
                                T = cur, Dur = dur, Key = cmd + T.Trans, Vel = b0, Track = ti,
                                Prog = T.Prog, Adsr = (int[])T.Adsr.Clone(),
                                MType = T.MType, MDepth = T.MDepth, MRange = T.MRange,
                                MSpeed = T.MSpeed, MDelay = T.MDelay,
                                PortaFrom = T.PortaOn && T.LastKey >= 0 ? T.LastKey + T.Trans : -1,
                                PTime = T.PTime,
                                Tempo = tempo,
                            });
                            T.LastKey = cmd;
                            // With note-wait on (the default), the track waits out the note's
                            // duration; with it off, the next command runs immediately.
                            if (T.NoteWait != 0) T.Wait = dur;
                        }
                        else if (cmd == 0x80) T.Wait = b0;
                        else if (cmd == 0x81) T.Prog = b0;
                        else if (cmd == 0x93)
                        {
                            // open track `b0` at address `b1`
                            if (!tracks.ContainsKey(b0))
                                tracks[b0 & 0xf] = new Trk(b1);
                        }
                        else if (cmd == 0x94 || cmd == 0x95)
                        {
                            // A call pushes the position after its operand as the return point;
                            // both commands then go to b0.
                            if (cmd == 0x95) T.Stack.Add(T.Pos);
                            else
                            {
                                // a backward jump to a position this track already
                                // reached marks the song's loop
                                if (b0 <= ocmd && trackTime[ti].TryGetValue(b0, out var tj) && tj < cur && res.Loop is null)
                                { res.Loop = (tj, cur); twice = true; break; }
                            }
                            T.Pos = b0;
                        }
                        else if (cmd == 0xFD)
                        {
                            // A return pops the last call, and an empty stack makes it do nothing.
                            if (T.Stack.Count > 0) { T.Pos = T.Stack[^1]; T.Stack.RemoveAt(T.Stack.Count - 1); }
                        }
                        else if (cmd == 0xD4)
                        {
                            T.Loops.Add(new[] { T.Pos, b0 });
                        }
                        else if (cmd == 0xFC)
                        {
                            if (T.Loops.Count > 0)
                            {
                                var L = T.Loops[^1];
                                // A count of 0 repeats forever. Otherwise the count drops each
                                // pass, and the body repeats until it reaches 0; for example,
                                // count 2 plays the body twice.
                                if (L[1] == 0) T.Pos = L[0];
                                else { L[1]--; if (L[1] > 0) T.Pos = L[0]; else T.Loops.RemoveAt(T.Loops.Count - 1); }
                            }
                        }
                        else if (cmd == 0xFF) T.Done = true;
                        else if (cmd == 0xFE)
                        {
                            // operand consumed, no effect
                        }
                        else if (cmd is >= 0xB0 and <= 0xBD)
                        {
                            // Variables are indexed modulo 32, and fv may come from a random or
                            // variable prefix.
                            int idx = b0 & 31;
                            long fv = ops[1];
                            switch (cmd)
                            {
                                case 0xB0: stackVar[idx] = fv; break;
                                case 0xB1: stackVar[idx] += fv; break;
                                case 0xB2: stackVar[idx] -= fv; break;
                                case 0xB3: stackVar[idx] *= fv; break;
                                // Dividing by 0 leaves the variable unchanged.
                                case 0xB4: if (fv != 0) stackVar[idx] /= fv; break;
                                // A positive fv shifts left and a negative one shifts right, with
                                // the shift capped at 62 bits.
                                case 0xB5: stackVar[idx] = fv >= 0 ? stackVar[idx] << (int)Math.Min(fv, 62) : stackVar[idx] >> (int)Math.Min(-fv, 62); break;
                                // Gives a random value between 0 and fv, carrying fv's sign.
                                case 0xB6: stackVar[idx] = fv >= 0 ? Rand16(0, fv) : -Rand16(0, -fv); break;
                                // Comparison commands set the flag that the 0xA2 prefix reads.
                                case 0xB8: endWalk = stackVar[idx] == fv; break;
                                case 0xB9: endWalk = stackVar[idx] >= fv; break;
                                case 0xBA: endWalk = stackVar[idx] > fv; break;
                                case 0xBB: endWalk = stackVar[idx] <= fv; break;
                                case 0xBC: endWalk = stackVar[idx] < fv; break;
                                case 0xBD: endWalk = stackVar[idx] != fv; break;
                            }
                        }
                        else if (cmd == 0xC0) { T.Pan = b0; C(ti, "pan", b0); }
                        else if (cmd == 0xC1) { T.Vol = b0; C(ti, "vol", b0); }
                        else if (cmd == 0xC2) { res.MVol.Add((cur, b0)); }
                        else if (cmd == 0xC3) T.Trans = b0;
                        else if (cmd == 0xC4) { T.Bend = b0; C(ti, "bend", b0); }
                        else if (cmd == 0xC5) { T.BRange = b0; C(ti, "brange", b0); }
                        else if (cmd == 0xC6) T.Prio = b0;
                        else if (cmd == 0xC7) T.NoteWait = b0;
                        else if (cmd == 0xC8) T.Tie = b0;
                        else if (cmd == 0xC9) { T.PortaOn = true; T.LastKey = b0; }
                        else if (cmd == 0xCA) T.MDepth = b0;
                        else if (cmd == 0xCB) T.MSpeed = b0;
                        else if (cmd == 0xCC) T.MType = b0;
                        else if (cmd == 0xCD) T.MRange = b0;
                        else if (cmd == 0xCE) T.PortaOn = b0 != 0;
                        else if (cmd == 0xCF) T.PTime = b0;
                        else if (cmd >= 0xD0 && cmd <= 0xD3) T.Adsr[cmd - 0xD0] = b0;
                        else if (cmd == 0xD5) { T.Expr = b0; C(ti, "expr", b0); }
                        else if (cmd == 0xE0) T.MDelay = b0;
                        else if (cmd == 0xE1) { tempo = Math.Max(1, b0); }
                    }
                    catch (IndexOutOfRangeException) { T.Done = true; break; }
                }
            }
            // Stops once the loop has been found.
            if (twice) break;
            var acts = tracks.Values.Where(x => !x.Done).ToList();
            if (acts.Count == 0) break;
            // Jumps to the earliest pending wait; a minimum of 0 would make no progress, so it
            // ends the walk.
            int step = acts.Min(x => x.Wait);
            if (step <= 0) break;
            // Converts ticks at 48 per beat into samples; for example, one tick at tempo 120 is
            // about 341.3 samples.
            cur += step * (double)SR * 60.0 / (tempo * 48);
            foreach (var x in acts) x.Wait = Math.Max(0, x.Wait - step);
            // maxsec caps the walk for songs that neither end nor loop.
            if (cur > maxSamples) break;
        }

        // End is the time the walk stopped, which equals the loop end when a loop was found.
        res.End = cur;
        return res;
    }
}
