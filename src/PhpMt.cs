/*
 * Produces pseudo-random numbers with a Mersenne Twister whose 624-word state is filled from a
 * 32-bit seed and regenerated in one pass after all 624 words are used. Ham32 tempers each word,
 * Sonraki keeps its top 31 bits, and the ranged Sonraki either rejects biased draws or reduces two
 * combined draws modulo the range. The same seed gives the same sequence.
 */
namespace ALMERO.Veri;

/// <summary>
/// PHP'nin <c>mt_srand()/mt_rand()</c>'unu taklit eden Mersenne Twister
/// (MT19937): aynı tohumdan aynı diziyi üretir.
/// </summary>
public sealed class PhpMt
{
    private const int N = 624, M = 397;
    private readonly uint[] _durum = new uint[N];
    /// <summary>
    /// _kalan counts words left before regeneration; _sonraki indexes the next word.
    /// </summary>
    private int _kalan, _sonraki;

    public const long EnBuyuk = 0x7FFFFFFF;

    public PhpMt(uint tohum) => Tohumla(tohum);

    /// <summary>
    /// Each word derives from the one before it. Regenerating right away means the first Ham32
    /// reads twisted words.
    /// </summary>
    public void Tohumla(uint tohum)
    {
        _durum[0] = tohum;
        for (int i = 1; i < N; i++)
            _durum[i] = unchecked(1812433253u * (_durum[i - 1] ^ (_durum[i - 1] >> 30)) + (uint)i);
        Yenile();
    }

    private static uint Karistir(uint m, uint u, uint v)
    {
        uint y = (u & 0x80000000u) | (v & 0x7FFFFFFFu);
        // The top bit comes from u and the low 31 bits from v. An odd v turns -(int)1 into an
        // all-ones mask that XORs in the constant.
        return m ^ (y >> 1) ^ unchecked((uint)(-(int)(v & 1u) & unchecked((int)0x9908B0DFu)));
    }

    /// <summary>Tüm durumu bir kez yeniden üretir.</summary>
    private void Yenile()
    {
        uint[] s = _durum;
        int i = 0;
        int gerisi = N - M;
        // The first N - M words read ahead at i + M. The rest wrap around to i + M - N, and the
        // last word pairs with s[0].
        while (gerisi-- > 0) { s[i] = Karistir(s[i + M], s[i], s[i + 1]); i++; }
        int kalan = M;
        while (--kalan > 0) { s[i] = Karistir(s[i + M - N], s[i], s[i + 1]); i++; }
        s[i] = Karistir(s[i + M - N], s[i], s[0]);
        _kalan = N;
        _sonraki = 0;
    }

    /// <summary>Ham 32 bit.</summary>
    public uint Ham32()
    {
        if (_kalan == 0) Yenile();
        _kalan--;
        uint y = _durum[_sonraki++];
        y ^= y >> 11;
        y ^= (y << 7) & 0x9D2C5680u;
        y ^= (y << 15) & 0xEFC60000u;
        y ^= y >> 18;
        return y;
    }

    /// <summary>0..EnBuyuk (ham >> 1).</summary>
    public long Sonraki() => Ham32() >> 1;

    public long Sonraki(long min, long max)
    {
        if (max < min) throw new ArgumentException("max, min'den küçük olamaz.");
        ulong aralik = (ulong)(max - min);
        // Ranges wider than 32 bits join two draws into 64 bits and reduce them modulo range + 1.
        if (aralik > 0xFFFFFFFFu)
        {
            ulong ham64 = ((ulong)Ham32() << 32) | Ham32();
            return min + (long)(ham64 % (aralik + 1UL));
        }
        return min + (long)AralikUret((uint)aralik);
    }

    /// <summary>32 bit ham değer üzerinden reddetmeli aralık üretimi.</summary>
    private uint AralikUret(uint umax)
    {
        uint sonuc = Ham32();
        // The full 32-bit range is returned raw; umax++ would overflow.
        if (umax == uint.MaxValue) return sonuc;

        umax++;
        // Example: umax 7 becomes 8, and the low 3 bits are the result.
        if ((umax & (umax - 1)) == 0) return sonuc & (umax - 1);

        // Example: umax 6 gives uint.MaxValue % 6 = 3 and a limit of 4294967291. The range
        // 0..4294967291 holds 6 × 715827882 values, so each remainder is equally likely.
        uint limit = uint.MaxValue - (uint.MaxValue % umax) - 1;
        while (sonuc > limit) sonuc = Ham32();
        return sonuc % umax;
    }
}
