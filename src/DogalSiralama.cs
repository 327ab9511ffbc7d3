using System.Globalization;

namespace ALMERO.Veri;

/// <summary>
/// Doğal sıralama karşılaştırıcısı: sayı bölümleri sayı olarak karşılaştırılır
/// (fatura-9, fatura-10'dan önce gelir); geri kalanı kültürün Ignore Case
/// mantığıyla (Türkçe kurallar).
/// </summary>
public sealed class DogalSiralama : IComparer<string?>
{
    /// <summary>Paylaşılan örnek.</summary>
    public static readonly DogalSiralama Ornek = new();
    private static readonly CompareInfo Karsilastirici = Tr.Kultur.CompareInfo;

    public int Compare(string? x, string? y)
    {
        // Null values sort like empty strings.
        x ??= string.Empty; y ??= string.Empty;
        int a = 0, b = 0;
        while (a < x.Length && b < y.Length)
        {
            // Two digit runs compare by their numeric value, so very long numbers never overflow
            // an integer type.
            if (char.IsAsciiDigit(x[a]) && char.IsAsciiDigit(y[b]))
            {
                int bas = a, basB = b;
                while (a < x.Length && char.IsAsciiDigit(x[a])) a++;
                while (b < y.Length && char.IsAsciiDigit(y[b])) b++;
                // Leading zeros are stripped so "007" and "7" count as equal, while the longer
                // run, once trimmed, is the larger number.
                var s1 = x[bas..a].TrimStart('0');
                var s2 = y[basB..b].TrimStart('0');
                // Between trimmed runs, a longer run is the larger number, for example "10" ranks
                // above "9".
                if (s1.Length != s2.Length) return s1.Length.CompareTo(s2.Length);
                // Runs of the same length compare digit by digit in ordinal order, which matches
                // numeric order.
                var r = string.CompareOrdinal(s1, s2);
                if (r != 0) return r;
                continue;
            }
            // Metin bölümü: rakama kadar alınır, Türkçe kurallarıyla karşılaştırılır.
            int s = a, t = b;
            while (s < x.Length && !char.IsAsciiDigit(x[s])) s++;
            while (t < y.Length && !char.IsAsciiDigit(y[t])) t++;
            // Text runs compare with Turkish culture rules and ignore case, so dotted and dotless
            // i follow Turkish casing.
            var metinFarki = Karsilastirici.Compare(x[a..s], y[b..t], CompareOptions.IgnoreCase);
            if (metinFarki != 0) return metinFarki;
            a = s; b = t;
        }
        // When one string runs out first, the shorter remainder sorts first; equal remainders
        // count as equal.
        return (x.Length - a).CompareTo(y.Length - b);
    }
}
