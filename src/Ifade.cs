/*
 * Parses formula text into a syntax tree and evaluates it as a double against a name-to-value
 * context. Hesapla and Degiskenler take the tree from a shared cache keyed by the exact formula
 * text, parsing on first use with Cozumleyici, which first splits the text into tokens and then
 * builds the tree by recursive descent. Degerlendir walks the tree and reads each variable through
 * DegerOku, which turns numbers, booleans, dates and text into doubles. Only parsing throws
 * IfadeHatasi; evaluation answers division by zero, missing names and unknown cases with 0.
 */
namespace ALMERO.Veri;

using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Hesaplanmış sütun ifade motoru (özyinelemeli iniş).
/// #HESAPLA, #FORMUL ve grid hesaplanmış sütunu aynı motoru kullanır.
/// </summary>
public static class Ifade
{
    /// <summary>
    /// Shared by all threads and compared ordinally, so "A+b" and "a+b" are separate entries. A
    /// factory that throws stores nothing, and the error reaches the caller. Nothing in this class
    /// removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dugum> Onbellek = new(StringComparer.Ordinal);
    /// <summary>
    /// Names are lowercased before this check, so "MAX(" matches "max".
    /// </summary>
    private static readonly string[] Fonksiyonlar = ["min", "max", "yuvarla", "abs", "taban", "tavan", "eger"];
    /// <summary>
    /// Anchored at the start, so only a leading yyyy-mm-dd is read and any time part after it is
    /// ignored.
    /// </summary>
    private static readonly Regex TarihDesen = new(@"^([0-9]{4})-([0-9]{2})-([0-9]{2})", RegexOptions.Compiled);

    public static double Hesapla(string ifade, IReadOnlyDictionary<string, object?> baglam)
    {
        var agac = Onbellek.GetOrAdd(ifade, s => new Cozumleyici(s).Coz());
        var sonuc = Degerlendir(agac, baglam);
        // An overflow such as 1e308*10 gives infinity, and that is returned as 0.
        return double.IsFinite(sonuc) ? sonuc : 0; // hesaplanmış sütun NaN/sonsuz saklayamaz
    }

    /// <summary>
    /// Sequences that are not already dictionaries are wrapped in Kayit before evaluation.
    /// </summary>
    public static double Hesapla(string ifade, IEnumerable<KeyValuePair<string, object?>> baglam)
        => Hesapla(ifade, baglam is IReadOnlyDictionary<string, object?> sozluk ? sozluk : new Kayit(baglam));

    /// <summary>İfadede geçen değişken adları (tekrarsız).</summary>
    public static IReadOnlyList<string> Degiskenler(string ifade)
    {
        var agac = Onbellek.GetOrAdd(ifade, s => new Cozumleyici(s).Coz());
        var liste = new List<string>();
        Topla(agac, liste);
        // Distinct keeps first-seen order. Names are already lowercase, so "A+a" yields one entry.
        return liste.Distinct().ToList();
    }

    /// <summary>null = geçerli, aksi hâlde Türkçe hata iletisi.</summary>
    public static string? Denetle(string ifade)
    {
        // Builds a fresh tree and leaves the cache alone. Exceptions other than IfadeHatasi still
        // propagate.
        try { new Cozumleyici(ifade).Coz(); return null; }
        catch (IfadeHatasi e) { return e.Message; }
    }

    /// <summary>Değer → sayı (PHP (float) benzeri; tarih/metin gömü tablosu dahil).</summary>
    public static double DegerOku(object? deger)
    {
        if (deger is null || deger is DBNull) return 0;
        if (deger is string ss && ss.Length == 0) return 0;
        switch (deger)
        {
            case bool b: return b ? 1 : 0;
            // The time of day is dropped, and only the calendar day counts.
            case DateTime dt: return GunSayisi(dt.Year, dt.Month, dt.Day);
            case DateOnly d: return GunSayisi(d.Year, d.Month, d.Day);
        }

        if (Cevir.SayiTuruMu(deger)) return Cevir.Double(deger);

        var metin = Cevir.Metin(deger);
        // Text that does not start with a date falls through to Tr.SayiCoz below. When that gives
        // no value, the result is 0.
        var m = TarihDesen.Match(metin);
        if (m.Success)
            return GunSayisi(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));

        var n = Tr.SayiCoz(metin);
        return n.HasValue ? (double)n.Value : 0;
    }

    private static double GunSayisi(int yil, int ay, int gun)
    {
        try
        {
            // The year is clamped to at least 1, and then months and days are added. This lets
            // out-of-range parts roll over instead of throwing: month 13 becomes January of the
            // next year, and day 0 becomes the last day of the previous month. Years above 9999
            // throw and yield 0.
            var tarih = new DateTime(Math.Max(1, yil), 1, 1).AddMonths(ay - 1).AddDays(gun - 1);
            var fark = tarih - new DateTime(1970, 1, 1);
            // Floor makes days before the epoch negative, so one day before it gives -1.
            return Math.Floor(fark.TotalDays); // PHP: floor(time()/86400)
        }
        catch (ArgumentOutOfRangeException) { return 0; }
    }

    // --- Değerlendirme (PHP float aralığı üzerinden) ---------------------

    private static double Degerlendir(Dugum d, IReadOnlyDictionary<string, object?> baglam)
    {
        switch (d)
        {
            case SayiDugum s: return s.Deger;
            // A name missing from the context reads as DegerOku(null), which is 0.
            case AdDugum a: return DegerOku(baglam.TryGetValue(a.Ad, out var v) ? v : null);
            case EksiDugum e: return -Degerlendir(e.Ic, baglam);
            case IkiliDugum ik:
            {
                // Both sides are always evaluated, so comparisons never short-circuit.
                var sol = Degerlendir(ik.Sol, baglam);
                var sag = Degerlendir(ik.Sag, baglam);
                return ik.Op switch
                {
                    "+" => sol + sag,
                    "-" => sol - sag,
                    "*" => sol * sag,
                    "/" => sag == 0 ? 0 : sol / sag,
                    "%" => sag == 0 ? 0 : sol % sag,
                    ">" => sol > sag ? 1 : 0,
                    "<" => sol < sag ? 1 : 0,
                    ">=" => sol >= sag ? 1 : 0,
                    "<=" => sol <= sag ? 1 : 0,
                    "==" => Math.Abs(sol - sag) < 1e-9 ? 1 : 0,
                    "!=" => Math.Abs(sol - sag) >= 1e-9 ? 1 : 0,
                    _ => 0,
                };
            }
            case FnDugum f:
            {
                var args = f.Argumanlar;
                if (f.Ad == "eger") // tembel: seçilmeyen dal değerlendirilmez (PHP)
                {
                    // A nonzero condition picks argument two, otherwise argument three is taken. A
                    // missing condition counts as 0, and a missing chosen branch yields 0. For
                    // example, eger(x>5, 1) with x=3 gives 0.
                    var secilen = Degerlendir(args.Count > 0 ? args[0] : new SayiDugum(0), baglam) != 0
                        ? (args.Count > 1 ? args[1] : null)
                        : (args.Count > 2 ? args[2] : null);
                    return secilen is null ? 0 : Degerlendir(secilen, baglam);
                }

                // Every other function evaluates all of its arguments, including extras that abs,
                // taban and tavan ignore.
                var vals = args.Select(a => Degerlendir(a, baglam)).ToList();
                var ilk = vals.Count > 0 ? vals[0] : 0;
                return f.Ad switch
                {
                    "min" => vals.Count > 0 ? vals.Min() : 0,
                    "max" => vals.Count > 0 ? vals.Max() : 0,
                    "abs" => Math.Abs(ilk),
                    "taban" => Math.Floor(ilk),
                    "tavan" => Math.Ceiling(ilk),
                    "yuvarla" => (vals.Count > 1) ? PhpRound(ilk, (int)Math.Truncate(vals[1])) : PhpRound(ilk, 0),
                    _ => 0,
                };
            }
            default: return 0;
        }
    }

    /// <summary>PHP round(): yarı uzaklaşma + ikili-ulaşma yamasına yakın davranış.</summary>
    public static double PhpRound(double x, int basamak)
    {
        // NaN, infinities and zero come back unchanged, which also preserves -0.
        if (!double.IsFinite(x) || x == 0) return x;

        if (Math.Abs(x) < 7.9e27 && basamak is >= -27 and <= 27)
        {
            // Going through decimal lets a value such as 2.675, whose binary form sits just below
            // the half, round away from zero to 2.68 at 2 digits.
            decimal dec = (decimal)x; // PHP hassas yolu: önce kesin desimale çevir
            if (basamak >= 0) return (double)Math.Round(dec, Math.Min(basamak, 28), MidpointRounding.AwayFromZero);

            // Negative digit counts round to tens, hundreds and so on. For PhpRound(1250, -2), the
            // factor is 100, 12.5 rounds to 13, and the result is 1300.
            decimal carpan = (decimal)Math.Pow(10, -basamak);
            return (double)(Math.Round(dec / carpan, 0, MidpointRounding.AwayFromZero) * carpan);
        }

        // Used for magnitudes of 7.9e27 or more, or for digit counts outside ±27.
        double f = Math.Pow(10, basamak); // genel yol (PHP)
        return Math.Round(x * f, MidpointRounding.AwayFromZero) / f;
    }

    /// <summary>
    /// Appends variable names in left-to-right order. Numbers and function names add nothing.
    /// </summary>
    private static void Topla(Dugum d, List<string> liste)
    {
        switch (d)
        {
            case AdDugum a: liste.Add(a.Ad); break;
            case EksiDugum e: Topla(e.Ic, liste); break;
            case IkiliDugum i: Topla(i.Sol, liste); Topla(i.Sag, liste); break;
            case FnDugum f: foreach (var arg in f.Argumanlar) Topla(arg, liste); break;
        }
    }

    // --- Düğümler --------------------------------------------------------

    private abstract record Dugum;
    /// <summary>
    /// Op holds the operator text exactly as tokenized, and FnDugum.Ad is already lowercase.
    /// </summary>
    private sealed record SayiDugum(double Deger) : Dugum;
    private sealed record AdDugum(string Ad) : Dugum;
    private sealed record EksiDugum(Dugum Ic) : Dugum;
    private sealed record IkiliDugum(string Op, Dugum Sol, Dugum Sag) : Dugum;
    private sealed record FnDugum(string Ad, List<Dugum> Argumanlar) : Dugum;

    /// <summary>
    /// Tur is "sayi", "ad" or "op". Sayi is set only for "sayi" tokens.
    /// </summary>
    private readonly record struct Jeton(string Tur, string Metin, double Sayi);

    // --- Çözümleyici -----------------------------------------------------

    private sealed class Cozumleyici
    {
        private readonly string _ifade;
        private int _konum;
        private List<Jeton> _jetonlar = [];

        public Cozumleyici(string ifade) => _ifade = ifade;

        public Dugum Coz()
        {
            // Tokens and position are reset here, so calling Coz twice parses from the start
            // again.
            _jetonlar = Jetonla(_ifade);
            _konum = 0;
            var sonuc = Karsilastirma();
            // Leftover tokens are an error. "1 2" fails here, and so does "a<b<c", because only
            // one comparison is parsed.
            if (_konum < _jetonlar.Count)
                throw new IfadeHatasi($"Formülde beklenmeyen ifade: '{_jetonlar[_konum].Metin}' ({_ifade})");
            return sonuc;
        }

        /// <summary>
        /// Only ASCII whitespace is skipped. Other Unicode spaces reach the invalid-character
        /// error.
        /// </summary>
        private static bool Bosluk(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';
        private static bool Rakam(char c) => c is >= '0' and <= '9';
        /// <summary>
        /// Only ASCII letters are accepted, so a name containing 'ç' fails at the invalid-character
        /// error.
        /// </summary>
        private static bool Harf(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

        private static List<Jeton> Jetonla(string s)
        {
            var liste = new List<Jeton>();
            int i = 0, n = s.Length;

            while (i < n)
            {
                char c = s[i];

                if (Bosluk(c)) { i++; continue; }

                // A number may begin with a dot, as in ".5". A lone dot with no digit after it is
                // rejected as invalid.
                if (Rakam(c) || (c == '.' && i + 1 < n && Rakam(s[i + 1])))
                {
                    int j = i;
                    while (j < n && (Rakam(s[j]) || s[j] == '.')) j++;
                    var metin = s[i..j];
                    liste.Add(new Jeton("sayi", metin, PhpFloat(metin)));
                    i = j;
                    continue;
                }

                if (Harf(c) || c == '_')
                {
                    int j = i;
                    while (j < n && (Harf(s[j]) || Rakam(s[j]) || s[j] == '_')) j++;
                    // Lowercasing makes variable and function names case-insensitive.
                    liste.Add(new Jeton("ad", s[i..j].ToLowerInvariant(), 0));
                    i = j;
                    continue;
                }

                // Two-character operators are tried first, so ">=" is not split into ">" and "=".
                // A lone "!" is rejected.
                if (i + 1 < n)
                {
                    var iki = s.Substring(i, 2);
                    if (iki is ">=" or "<=" or "==" or "!=")
                    {
                        liste.Add(new Jeton("op", iki, 0));
                        i += 2;
                        continue;
                    }
                }

                if ("+-*/%()<>,".Contains(c))
                {
                    liste.Add(new Jeton("op", c.ToString(), 0));
                    i++;
                    continue;
                }

                throw new IfadeHatasi($"Formülde geçersiz karakter: '{c}' ({s})");
            }

            return liste;
        }

        /// <summary>(float) metin — önde geçen sayı parçasını çevirir (PHP).</summary>
        private static double PhpFloat(string metin)
        {
            // Reads the leading digits and an optional fraction. "5." becomes 5, and ".5" becomes
            // 0.5.
            var parca = Regex.Match(metin, @"^[0-9]*(\.[0-9]*)?").Value;
            if (parca.Length == 0 || parca == ".") return 0;
            if (parca.EndsWith('.')) parca = parca[..^1];
            if (parca.StartsWith('.')) parca = "0" + parca;
            return double.TryParse(parca, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private Jeton? Bak() => _konum < _jetonlar.Count ? _jetonlar[_konum] : null;

        private Jeton Al(string? op = null)
        {
            // Running out of tokens, as with "1+", is reported here. When op is given, both the
            // token kind and its text must match.
            var j = Bak() ?? throw new IfadeHatasi("Formül eksik bitti.");
            if (op is not null && (j.Tur != "op" || j.Metin != op))
                throw new IfadeHatasi("Formülde '" + op + "' bekleniyordu.");
            _konum++;
            return j;
        }

        // Recursive descent (PHP öncelik sırası aynı)
        private Dugum Karsilastirma()
        {
            var sol = Toplama();
            // At most one comparison is parsed, and each side is a full additive expression.
            if (Bak() is { Tur: "op" } j && j.Metin is ">" or "<" or ">=" or "<=" or "==" or "!=")
            {
                _konum++;
                return new IkiliDugum(j.Metin, sol, Toplama());
            }
            return sol;
        }

        private Dugum Toplama()
        {
            var sol = Carpma();
            // The loop builds left-associative trees, so "8-3-2" is (8-3)-2, which gives 3.
            while (Bak() is { Tur: "op" } j && j.Metin is "+" or "-")
            {
                _konum++;
                sol = new IkiliDugum(j.Metin, sol, Carpma());
            }
            return sol;
        }

        private Dugum Carpma()
        {
            var sol = Tekli();
            while (Bak() is { Tur: "op" } j && j.Metin is "*" or "/" or "%")
            {
                _konum++;
                sol = new IkiliDugum(j.Metin, sol, Tekli());
            }
            return sol;
        }

        private Dugum Tekli()
        {
            // Signs nest recursively, so "--5" is 5. A unary plus adds no node, and "-2*3" parses
            // as (-2)*3.
            if (Bak() is { Tur: "op" } j && j.Metin is "-" or "+")
            {
                _konum++;
                var ic = Tekli();
                return j.Metin == "-" ? new EksiDugum(ic) : ic;
            }
            return Birincil();
        }

        private Dugum Birincil()
        {
            var j = Al();

            switch (j.Tur)
            {
                case "sayi": return new SayiDugum(j.Sayi);

                case "ad":
                    // A name followed directly by "(" is a call; without it the name is a
                    // variable.
                    if (Bak() is { Tur: "op", Metin: "(" })
                    {
                        _konum++; // (
                        var argumanlar = new List<Dugum>();
                        // Empty argument lists are allowed, so "max()" evaluates to 0.
                        if (Bak() is not { Tur: "op", Metin: ")" })
                        {
                            argumanlar.Add(Karsilastirma());
                            while (Bak() is { Tur: "op", Metin: "," })
                            {
                                _konum++;
                                argumanlar.Add(Karsilastirma());
                            }
                        }
                        Al(")");

                        // Checked only after the arguments and ")" are parsed, so syntax errors
                        // inside the arguments are reported first.
                        if (!Fonksiyonlar.Contains(j.Metin))
                            throw new IfadeHatasi("Formülde bilinmeyen fonksiyon: " + j.Metin + "()");

                        return new FnDugum(j.Metin, argumanlar);
                    }

                    return new AdDugum(j.Metin);

                default: // "("
                    // Parentheses only group. The inner node is returned as it is.
                    if (j.Metin == "(")
                    {
                        var d = Karsilastirma();
                        Al(")");
                        return d;
                    }

                    // Any other operator in operand position, such as ")" or "*", ends parsing
                    // here.
                    throw new IfadeHatasi("Formülde beklenmeyen '" + j.Metin + "'.");
            }
        }
    }
}
