namespace Crosscurrent.Extract.Roster;

/// <summary>Port of Python's <c>random.Random(seed)</c>: init_by_array MT19937 with 53-bit <c>random()</c> and rejection-sampled <c>randbelow</c>. The seed is keyed as Python keys an int: its 32-bit words, least significant first; zero keys as a single zero word.</summary>
internal sealed class PyRandom
{
    private readonly uint[] mt = new uint[624];
    private int mti;

    public PyRandom(ulong seed)
    {
        List<uint> key = [];
        do
        {
            // The 64-bit seed is cut into 32-bit words, lowest word first. A zero seed still adds
            // one word because the loop body runs once before the test.
            key.Add((uint)seed);
            seed >>= 32;
        } while (seed != 0);
        // init_genrand(19650218) then init_by_array.
        mt[0] = 19650218u; mti = 1;
        for (; mti < 624; mti++) mt[mti] = unchecked(1812433253u * (mt[mti - 1] ^ (mt[mti - 1] >> 30)) + (uint)mti);
        int a = 1, b = 0;
        // This runs max(624, key length) times, wrapping the index at 624 and the key index at its
        // length. If the order of steps changes, the outputs no longer match Python's.
        for (int k = Math.Max(624, key.Count); k > 0; k--)
        {
            mt[a] = unchecked((mt[a] ^ unchecked(1664525u * (mt[a - 1] ^ (mt[a - 1] >> 30)))) + key[b] + (uint)b);
            a++; b++;
            if (a >= 624) { mt[0] = mt[623]; a = 1; }
            if (b >= key.Count) b = 0;
        }
        for (int k = 623; k > 0; k--)
        {
            mt[a] = unchecked((mt[a] ^ unchecked(1566083941u * (mt[a - 1] ^ (mt[a - 1] >> 30)))) - (uint)a);
            a++;
            if (a >= 624) { mt[0] = mt[623]; a = 1; }
        }
        // Setting only the top bit keeps the state nonzero. Setting mti to 624 makes the first
        // Next call regenerate the whole block.
        mt[0] = 0x80000000u; mti = 624;
    }

    private uint Next()
    {
        if (mti >= 624)
        {
            for (int i = 0; i < 624; i++)
            {
                uint y = (mt[i] & 0x80000000u) | (mt[(i + 1) % 624] & 0x7fffffffu);
                mt[i] = mt[(i + 397) % 624] ^ (y >> 1) ^ ((y & 1) != 0 ? 0x9908b0dfu : 0u);
            }
            mti = 0;
        }
        uint v = mt[mti++];
        v ^= v >> 11;
        v ^= (v << 7) & 0x9d2c5680u;
        v ^= (v << 15) & 0xefc60000u;
        return v ^ (v >> 18);
    }

    /// <summary>random() in Python returns (a*67108864.0+b)*(1/9007199254740992.0).</summary>
    public double Random()
    {
        // This keeps 27 and 26 bits, which together make a 53-bit integer that is then scaled into
        // [0, 1).
        uint a = Next() >> 5, b = Next() >> 6;
        return (a * 67108864.0 + b) * (1.0 / 9007199254740992.0);
    }

    /// <summary>Python's randbelow: draws of n's bit length, rejected until below n.</summary>
    private int Below(int n)
    {
        // The draw is as wide as n's bit length. For n = 5 it draws 3 bits and rejects the values
        // 5 to 7. n must be positive: with 0 the shift is 32, which C# masks to a shift of 0, and
        // the loop never returns.
        int bits = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)n);
        while (true)
        {
            uint r = Next() >> (32 - bits);
            if (r < n) return (int)r;
        }
    }

    public T Choice<T>(IReadOnlyList<T> seq) => seq[Below(seq.Count)];

    /// <summary>random.choices single draw with running-sum cum_weights and bisect_right.</summary>
    public T Choices<T>(IReadOnlyList<T> pop, IReadOnlyList<double> w)
    {
        double[] cum = new double[w.Count];
        double acc = 0; for (int i = 0; i < w.Count; i++) cum[i] = acc += w[i];
        double x = Random() * cum[^1];
        // bisect_right
        int lo = 0, hi = pop.Count - 1;
        // The search is capped at the last index, so an x equal to the total weight still lands on
        // the last item. All weights need to sum to more than zero.
        while (lo < hi) { int m = (lo + hi) / 2; if (x < cum[m]) hi = m; else lo = m + 1; }
        return pop[lo];
    }

    public static PyRandom Seeded(params string[] parts)
    {
        byte[] h = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|", parts)));
        // Only the first 6 hash bytes are used, big-endian, so the seed is below 2^48 and keys as
        // two words.
        ulong seed = 0; for (int i = 0; i < 6; i++) seed = (seed << 8) | h[i];
        return new PyRandom(seed);
    }
}
