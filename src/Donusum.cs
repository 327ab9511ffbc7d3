namespace ALMERO.Veri;

/// <summary>
/// PHP'nin sınırlayıcılı düzenli ifadeleri (<c>/desen/bayraklar</c>). Çevrilen
/// desen önbellekte tutulur; çevrilemeyen desen hiçbir şeyle eşleşmez.
/// </summary>
public static class PhpRegex
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex?> Onbellek = new();

    public static bool Eslesir(string desen, string metin)
    {
        // Null is cached too, so a pattern that fails to convert is parsed only once and then
        // always reports no match.
        var r = Onbellek.GetOrAdd(desen, Donustur);
        return r != null && r.IsMatch(metin);
    }

    /// <summary>Sınırlayıcıyı ve bayrakları (<c>i</c>, <c>m</c>, <c>s</c>, <c>x</c>, <c>D</c>) .NET seçeneklerine çevirir.</summary>
    public static System.Text.RegularExpressions.Regex? Donustur(string desen)
    {
        if (string.IsNullOrEmpty(desen)) return null;
        var ac = desen[0];
        var kapa = ac switch
        {
            '(' => ')',
            '{' => '}',
            '[' => ']',
            '<' => '>',
            _ => ac,
        };
        // LastIndexOf takes the final closing delimiter, so an unescaped delimiter inside the body
        // stays part of the body, and anything after it is read as flags.
        var son = desen.LastIndexOf(kapa);
        // A letter, digit or backslash cannot act as a delimiter, and son <= 0 means no closing
        // delimiter follows the first character; both yield a null pattern that never matches.
        if (char.IsLetterOrDigit(ac) || ac == '\\' || son <= 0) return null;
        var govde = desen.Substring(1, son - 1);
        var secenek = System.Text.RegularExpressions.RegexOptions.CultureInvariant;
        // Flags other than i, m, s, x and D are ignored without an error.
        foreach (var bayrak in desen[(son + 1)..])
        {
            switch (bayrak)
            {
                case 'i': secenek |= System.Text.RegularExpressions.RegexOptions.IgnoreCase; break;
                case 'm': secenek |= System.Text.RegularExpressions.RegexOptions.Multiline; break;
                case 's': secenek |= System.Text.RegularExpressions.RegexOptions.Singleline; break;
                case 'x': secenek |= System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace; break;
                case 'D':
                    // PHP'nin D bayrağı: sondaki `$` yalnızca metnin sonunda eşleşir.
                    if (govde.EndsWith('$') && !govde.EndsWith("\\$", System.StringComparison.Ordinal))
                        govde = govde[..^1] + "\\z";
                    break;
            }
        }
        // A body that .NET refuses to compile throws ArgumentException; that becomes null so the
        // caller reads it as no match.
        try
        {
            return new System.Text.RegularExpressions.Regex(govde, secenek);
        }
        catch (System.ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// PHP'nin örtük tür dönüşümü. PHP'de her değer bir kap olduğundan her
/// işlem (karşılaştırma, aritmetik, dizgeye ekleme) hangi türde geldiğine
/// bakıp dönüşümünü kendisi yapıyordu. C#'ta böyle bir şey yok: `(bool)"false"`
/// denemek derleme hatası, `42 == "42"` ise yanlış bir sonuç veriyordu.
/// </summary>
public static class Cevir
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Değer .NET sayı türlerinden birinde mi.</summary>
    public static bool SayiTuruMu(object? d) => d is sbyte or byte or short or ushort or int or uint
        or long or ulong or float or double or decimal;

    /// <summary>Sayı türlerinden hangisi olursa olsun tam olanı (PHP `int` ↔ .NET `long`).</summary>
    public static bool TamTuruMu(object? d) => d is sbyte or byte or short or ushort or int or uint or long or ulong;

    private static readonly System.Text.RegularExpressions.Regex SayisalDesen = new(
        @"^[ \t\n\r\v\f]*[+-]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][+-]?[0-9]+)?[ \t\n\r\v\f]*$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex OnekDesen = new(
        @"^[ \t\n\r\v\f]*([+-]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][+-]?[0-9]+)?)",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>PHP'nin `is_numeric`'i: dizge tümüyle bir sayı ise (boşluk payı serbest).</summary>
    public static bool SayisalMi(object? d)
    {
        if (d is null or bool) return false;
        if (SayiTuruMu(d)) return true;
        return d is string s && SayisalDesen.IsMatch(s);
    }

    /// <summary>PHP'nin `(bool)` dönüşümü: `""`, `"0"`, `0`, `false`, `0.0`, boş dizi ve `null` yanlışa düşer.</summary>
    public static bool Bool(this object? d) => d switch
    {
        bool b => b,
        string s => s.Length > 0 && s != "0",
        double x => x != 0,
        float x => x != 0,
        decimal x => x != 0,
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToDecimal(d, Inv) != 0,
        null or System.DBNull => false,
        System.Collections.ICollection c => c.Count > 0,
        // Programcı sınıfları (Uri, Dosya, ...) ve geri kalanı her zaman
        // doğrudur; PHP'de de nesne yanlış olmaz (boş dizi hariç).
        _ => true,
    };

    public static bool Bos(this object? d) => !Bool(d);

    /// <summary>null, DBNull ya da boş dizge mi.</summary>
    public static bool NullVeyaBos(this object? d) => d is null or System.DBNull or "";

    /// <summary>
    /// PHP'nin `(int)` dönüşümü: sayıyı sıkıştırır, dizgeden başındaki sayıyı
    /// alır (`"2026abc"` → 2026), tanınmayan türü önce dizgeye çevirir.
    /// </summary>
    public static long Tam(this object? d)
    {
        if (d is null or System.DBNull) return 0;
        switch (d)
        {
            case bool b: return b ? 1 : 0;
            case long i: return i;
            case int i: return i;
            case short or ushort or byte or sbyte or uint: return Convert.ToInt64(d, Inv);
            // ulong values above long.MaxValue are clamped rather than wrapped into negatives.
            case ulong u: return u > long.MaxValue ? long.MaxValue : (long)u;
            case decimal m:
                // Values beyond the long range are clamped; anything inside is truncated toward
                // zero, so 3.9m becomes 3 and -3.9m becomes -3.
                return m >= new decimal(long.MaxValue) ? long.MaxValue
                    : m <= new decimal(long.MinValue) ? long.MinValue
                    : decimal.ToInt64(decimal.Truncate(m));
            case double x: return DoubleTam(x);
            case float x: return DoubleTam(x);
            case string s: return MetinTam(s);
            // A DateTime always converts to 0 instead of being formatted and parsed as text, which
            // would read its year as the leading number.
            case System.DateTime:
                return 0;
            default:
                return MetinTam(Metin(d));
        }
    }

    /// <summary>PHP'nin (int)float: sığmayan değer sıkıştırılır, NaN ve sonsuz 0 olur.</summary>
    private static long DoubleTam(double x)
    {
        if (double.IsNaN(x) || double.IsInfinity(x)) return 0;
        // (double)long.MaxValue 2^63'e yuvarlanır — o da taşar.
        return x >= 9223372036854775808.0 ? long.MaxValue
            : x <= -9223372036854775808.0 ? long.MinValue
            : (long)x;
    }

    /// <summary>(int)&quot;3.7abc&quot; = 3, çünkü PHP başındaki sayıyı float olarak okur.</summary>
    private static long MetinTam(string s)
    {
        var m = OnekDesen.Match(s);
        if (!m.Success) return 0;
        var onek = m.Groups[1].Value;
        // A prefix with no point or exponent is parsed as long so large integers keep every digit;
        // a prefix too long for long falls back to double and is clamped.
        if (!onek.Contains('.') && !onek.Contains('e') && !onek.Contains('E')
            && long.TryParse(onek, System.Globalization.NumberStyles.AllowLeadingSign, Inv, out var i)) return i;
        return double.TryParse(onek, System.Globalization.NumberStyles.Float, Inv, out var d) ? DoubleTam(d) : 0;
    }

    public static decimal Ondalik(this object? d) => d switch
    {
        decimal m => m,
        double x => DoubleOndalik(x),
        float x => DoubleOndalik(x),
        bool b => b ? 1m : 0m,
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToDecimal(d, Inv),
        System.DBNull or null => 0,
        string s => MetinOndalik(s),
        _ => MetinOndalik(Metin(d)),
    };

    /// <summary>
    /// PHP'de dizge aritmetiği başındaki sayıyı alır
    /// (<c>2 + "5 TL"</c> = 7, <c>"0,5" + 1</c> = 1); sayı yoksa 0 sayılır,
    /// dönüşüm hata vermez.
    /// </summary>
    private static decimal MetinOndalik(string s)
    {
        var m = OnekDesen.Match(s);
        if (!m.Success) return 0;
        var onek = m.Groups[1].Value;
        // decimal is tried first to keep exact digits; a prefix like "1e40" falls outside decimal
        // and is read as double, which DoubleOndalik then clamps.
        if (decimal.TryParse(onek, System.Globalization.NumberStyles.Float, Inv, out var d)) return d;
        return double.TryParse(onek, System.Globalization.NumberStyles.Float, Inv, out var dx) ? DoubleOndalik(dx) : 0;
    }

    /// <summary>
    /// Double'ı decimal'e çevirir: decimal aralığını aşan değer
    /// <see cref="decimal.MaxValue"/>/<see cref="decimal.MinValue"/>'ye kıstırılır,
    /// decimal'in gösteremeyeceği kadar küçük değer ve NaN 0 olur.
    /// </summary>
    public static decimal DoubleOndalik(double x)
    {
        if (double.IsNaN(x)) return 0;
        // 7.922816251426434E+28 is decimal.MaxValue as a double, so anything at or above it would
        // overflow the decimal cast, and is clamped to the decimal limits.
        if (x >= 7.922816251426434E+28d) return decimal.MaxValue;
        if (x <= -7.922816251426434E+28d) return decimal.MinValue;
        // Magnitudes below 1E-28 are smaller than decimal's finest step at scale 28, so they
        // become 0 here instead of relying on the cast to handle them.
        if (System.Math.Abs(x) < 1E-28) return 0;
        return (decimal)x;
    }

    public static double Double(object? d) => d switch
    {
        double x => x,
        float x => x,
        decimal x => (double)x,
        bool b => b ? 1 : 0,
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToDouble(d, Inv),
        string s => OnekDesen.Match(s) is { Success: true } m
            && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, Inv, out var dx) ? dx : 0,
        _ => Double(Metin(d)),
    };

    // ─── Null-tolerant çekirdekler ────────────────────────────────────────

    /// <summary>Dizge, bayt dizisi, kayıt ve sözlük dışındaki numaralanabilir değerler.</summary>
    internal static bool ListeMi(object? d) => d is System.Collections.IEnumerable && d is not string and not byte[] and not Kayit and not System.Collections.IDictionary;

    /// <summary>null/DBNull/boş dizge ⇒ null, yoksa sayıya çevrilmiş hali.</summary>
    public static long? TamVeyaNull(this object? d) => NullVeyaBos(d) ? null : Tam(d);

    public static decimal? OndalikVeyaNull(this object? d) => NullVeyaBos(d) ? null : Ondalik(d);

    public static string? MetinVeyaNull(object? d) => d is null or System.DBNull ? null : Metin(d);

    /// <summary>
    /// PHP'nin dize dönüşümü. Tam sayı tam kalır (<c>2026 + 1</c> → <c>"2027"</c>),
    /// ondalık sayı gereksiz sıfırları olmadan yazılır, tarih ISO biçiminde döner.
    /// </summary>
    public static string Metin(this object? d) => d switch
    {
        null or System.DBNull => "",
        string s => s,
        bool b => b ? "1" : "",
        decimal m => OndalikMetin(m),
        double x => DoubleMetin(x),
        float x => DoubleMetin(x),
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToString(d, Inv) ?? "",
        System.DateTime t => t.TimeOfDay == System.TimeSpan.Zero
            ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        System.DateOnly t => t.ToString("yyyy-MM-dd", Inv),
        System.TimeOnly t => t.ToString("HH:mm", Inv),
        char c => c.ToString(),
        FnIsareti => "Closure",
        // Diziler öğelerinin virgülle birleşmiş haline çevrilir.
        System.Collections.IEnumerable dizi => string.Join(",", dizi.Cast<object?>().Select(Metin)),
        System.IFormattable f => f.ToString(null, Inv),
        _ => d.ToString() ?? "",
    };

    /// <summary>Decimal'i sondaki sıfırları olmadan, nokta ayraçlı yazar.</summary>
    public static string OndalikMetin(decimal m) => m == 0 ? "0" : m.ToString("0.############################", Inv);

    /// <summary>
    /// PHP'nin float→string dönüşümü (precision=14): en fazla 14 anlamlı
    /// basamak (<c>1/3</c> → <c>"0.33333333333333"</c>); bilimsel gösterimde
    /// mantis en az bir ondalık basamak, üs işaretli yazılır (<c>"1.0E+25"</c>).
    /// </summary>
    public static string DoubleMetin(double x)
    {
        if (double.IsNaN(x)) return "NAN";
        if (double.IsPositiveInfinity(x)) return "INF";
        if (double.IsNegativeInfinity(x)) return "-INF";
        // Zero and negative zero compare equal; dividing 1 by x gives negative infinity only for
        // -0.0, which is how the sign is recovered.
        if (x == 0) return 1 / x < 0 ? "-0" : "0";
        // G14 keeps at most 14 significant digits, so 1.0/3 prints as "0.33333333333333"; larger
        // or smaller magnitudes come back in exponent form and are reshaped below.
        var s = x.ToString("G14", Inv);
        var e = s.IndexOf('E');
        if (e < 0) return s;
        var mantis = s[..e];
        var us = s[(e + 1)..];
        // A bare mantissa such as "1" gets ".0" so 1E25 prints as "1.0E+25".
        if (!mantis.Contains('.')) mantis += ".0";
        var usIsareti = us.StartsWith('-') ? "-" : "+";
        // .NET pads the exponent with leading zeros; they are stripped, and an exponent that was
        // all zeros falls back to "0".
        us = us.TrimStart('+', '-').TrimStart('0');
        if (us.Length == 0) us = "0";
        return mantis + "E" + usIsareti + us;
    }

    // ─── Tarih ────────────────────────────────────────────────────────────

    /// <summary>Okunan sütunun türüne göre çözümler; geçersizse boş.</summary>
    public static System.DateTime? Tarih(this object? d) => d switch
    {
        null or System.DBNull => null,
        System.DateTime t => t,
        System.DateOnly t => t.ToDateTime(System.TimeOnly.MinValue),
        System.DateTimeOffset t => t.LocalDateTime,
        _ => Tr.TarihCoz(Metin(d)),
    };

    // ─── Karşılaştırma ────────────────────────────────────────────────────

    /// <summary>
    /// PHP'nin <c>==</c>'i: dizge olarak aynıysa eşit; değilse ikisi de
    /// sayısalsa sayı olarak karşılaştırılır (<c>"007" == "7"</c>).
    /// </summary>
    public static bool AyniMi(object? a, object? b)
    {
        // Two floats compare as floats, since their 14-digit text can hide a difference.
        if (a is double x && b is double y) return x == y;
        var s = Metin(a);
        var s2 = Metin(b);
        // Equal text is enough on its own, so two null values, or null and "", compare equal.
        if (s == s2) return true;
        // The numeric comparison is used only when both sides pass is_numeric; "abc" and 0
        // therefore stay unequal even though each converts to 0.
        return SayisalMi(a) && SayisalMi(b) && Ondalik(a) == Ondalik(b);
    }
}
