using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary>
/// Türkçe metin, sayı, tarih ve kimlik numarası yardımcıları.
/// Büyük/küçük harf ve biçim dönüşümleri kültürden bağımsızdır (InvariantCulture ve sabit tr-TR sayı biçimi).
/// </summary>
public static class Tr
{
    // ---- Kültür örnekleri -------------------------------------------------
    /// <summary>tr-TR kültürü.</summary>
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Invariant culture for all machine-readable parsing and formatting here, so results do not
    /// depend on the thread culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>tr-TR sayı biçimi (3 hane gruplama, ondalık virgül, eksi, %).</summary>
    public static readonly NumberFormatInfo SayiBicimBilgisi = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberGroupSizes = new[] { 3 },
        NegativeSign = "-",
        PercentSymbol = "%",
    };

    // ---- HTML / metin -----------------------------------------------------

    /// <summary>Değeri HTML'de güvenle gösterilecek biçimde kaçışlar.</summary>
    public static string H(object? metin)
    {
        if (metin == null) return string.Empty;
        // Booleans become "1"/"0" before escaping; every other non-null value is converted to text
        // by Cevir.Metin.
        string m = metin is bool bo ? (bo ? "1" : "0") : Cevir.Metin(metin);
        var sb = new StringBuilder(m.Length + 8);
        foreach (var ch in m)
        {
            // Each of the five HTML-significant characters is replaced by its entity, so "a<b &
            // 'c'" becomes "a&lt;b &amp; &#039;c&#039;"; every other character is copied
            // unchanged.
            sb.Append(ch switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#039;",
                _ => ch.ToString(),
            });
        }
        return sb.ToString();
    }

    // ---- Türkçe büyük/küçük harf -----------------------------------------

    /// <summary>Türkçe küçük harf (I→ı, İ→i).</summary>
    public static string TrKucuk(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return string.Empty;
        // The Turkish pairs are mapped by hand first because ToLowerInvariant alone would turn 'I'
        // into 'i' instead of 'ı'; the invariant lowering then handles all remaining letters.
        return metin.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();
    }

    /// <summary>Türkçe büyük harf (i→İ, ı→I).</summary>
    public static string TrBuyuk(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return string.Empty;
        // Mirror of TrKucuk: 'i' becomes 'İ' and 'ı' becomes 'I' before invariant uppercasing, so
        // "istanbul" yields "İSTANBUL".
        return metin.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();
    }

    /// <summary>Yalnızca ilk harfi Türkçe kurala göre büyütür.</summary>
    public static string TrBasBuyuk(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return string.Empty;
        // When the text starts with a surrogate pair, both chars are uppercased together, so a
        // leading non-BMP character is never split.
        int n = char.IsSurrogatePair(metin, 0) ? 2 : 1;
        return TrBuyuk(metin[..n]) + metin[n..];
    }

    /// <summary>Türkçe büyük/küçük harf duyarsız eşitlik.</summary>
    public static bool EsitMi(string a, string b) => TrKucuk(a) == TrKucuk(b);

    /// <summary>Kırpma + tam <paramref name="uzunluk"/> karaktere indirme (sonda "…").</summary>
    public static string Kisalt(string? metin, int uzunluk = 80)
    {
        string m = (metin ?? string.Empty).Trim();
        // Length is measured in code points via KarakterSayisi, so text within the limit comes
        // back trimmed but otherwise unchanged.
        if (KarakterSayisi(m) <= uzunluk) return m;
        // One code point is reserved for the ellipsis: with uzunluk 5, "merhaba dünya" keeps
        // "merh" and returns "merh…", five code points in total; whitespace left at the cut is
        // removed first.
        return AltMetin(m, 0, System.Math.Max(0, uzunluk - 1)).TrimEnd() + "…";
    }

    /// <summary>URL kısa adı üretimi: TR küçük harf + aksan sadeleştirme → ASCII {a-z0-9} + ayraç + başta/sonda sıyır.</summary>
    public static string KisaAdYap(string? metin, string ayrac = "-")
    {
        // Lowercasing with TrKucuk first makes 'I' and 'İ' arrive here as 'ı' and 'i', which both
        // map to plain 'i' below.
        string m = TrKucuk(metin ?? string.Empty);
        var aksansiz = new StringBuilder(m.Length);
        foreach (char c in m)
        {
            aksansiz.Append(c switch
            {
                'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u',
                'â' => 'a', 'î' => 'i', 'û' => 'u',
                _ => c,
            });
        }
        // Each run of characters outside a-z0-9 collapses into one separator, and "$" is doubled
        // because Regex interprets the replacement text; "Şişli Çarşı" becomes "sisli-carsi".
        string r = Regex.Replace(aksansiz.ToString(), "[^a-z0-9]+", ayrac.Replace("$", "$$"));
        // An empty separator has nothing to trim, so the joined result is returned as is.
        if (ayrac.Length == 0) return r;
        // Trim removes any of the separator's characters from both ends, dropping separators
        // produced by leading or trailing punctuation.
        return r.Trim(ayrac.ToCharArray());
    }

    /// <summary>Unicode kod noktası sayısı (char sayısı DEĞİL).</summary>
    public static int KarakterSayisi(string? s) => string.IsNullOrEmpty(s) ? 0 : s.EnumerateRunes().Count();

    /// <summary>Kod noktası bazlı alt metin (negatif başlangıç dahil).</summary>
    public static string AltMetin(string? s, int baslangic, int? uzunluk = null)
    {
        // Null or empty input yields empty text whatever the start or length.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Working on runes makes every index count code points, not UTF-16 chars.
        var r = s.EnumerateRunes().ToArray();
        // A negative start counts from the end and is clamped at 0: for "abcdef", -2 gives start 4
        // and returns "ef", while -10 starts at 0.
        if (baslangic < 0) baslangic = System.Math.Max(0, r.Length + baslangic);
        if (baslangic >= r.Length) return string.Empty;
        // A missing length means up to the end; a longer one is capped at the runes remaining, and
        // a zero or negative length yields empty text.
        int n = uzunluk.HasValue ? System.Math.Min(uzunluk.Value, r.Length - baslangic) : r.Length - baslangic;
        if (n <= 0) return string.Empty;
        var sb = new StringBuilder();
        for (int i = baslangic; i < baslangic + n; i++) sb.Append(r[i].ToString());
        return sb.ToString();
    }

    // ---- Sayı -------------------------------------------------------------

    /// <summary>
    /// Kullanıcı girdisinden (TR/INV) taşmasız decimal çöz — TR <c>19.990,00</c> → 19990; boşluk/birim temizleme.
    /// </summary>
    public static decimal? SayiCoz(object? deger)
    {
        // Null and DBNull mean no value; true/false map to 1 and 0, and values Cevir already
        // treats as numeric skip text parsing.
        if (deger == null || deger is System.DBNull) return null;
        if (deger is bool bo) return bo ? 1m : 0m;
        if (Cevir.SayiTuruMu(deger)) return Cevir.Ondalik(deger);

        string d = Cevir.Metin(deger).Trim();
        // Spaces, non-breaking spaces, the lira sign, "TL"/"tl" and percent signs are removed, so
        // "1.250,50 TL" continues as "1.250,50".
        d = d.Replace("\u00A0", string.Empty).Replace(" ", string.Empty).Replace("₺", string.Empty)
             .Replace("TL", string.Empty).Replace("tl", string.Empty).Replace("%", string.Empty);
        if (d.Length == 0) return null;

        int sonVirgul = d.LastIndexOf(',');
        int sonNokta = d.LastIndexOf('.');
        // With both separators present, whichever comes last is the decimal mark: "1.234,56" and
        // "1,234.56" both become "1234.56".
        if (sonVirgul >= 0 && sonNokta >= 0)
        {
            d = sonVirgul > sonNokta
                ? d.Replace(".", string.Empty).Replace(',', '.')  // TR: 1.234,56
                : d.Replace(",", string.Empty);                   // INV: 1,234.56
        }
        else if (sonVirgul >= 0)
        {
            // A single comma is a decimal comma ("12,5" → "12.5"); several commas are treated as
            // grouping ("1,234,567" → "1234567").
            d = d.Count(ch => ch == ',') > 1 ? d.Replace(",", string.Empty) : d.Replace(',', '.');
        }
        else if (sonNokta >= 0 && Regex.IsMatch(d, @"^-?[0-9]{1,3}(\.[0-9]{3})+$"))
        {
            // A dot-only value counts as grouping only when every group after the first has
            // exactly three digits, so "12.345" parses as 12345 while "12.5" and "1.2345" keep the
            // dot as a decimal point.
            d = d.Replace(".", string.Empty); // INV gruplama: 1.234.567
        }

        // Anything Cevir.SayisalMi rejects yields null rather than an exception.
        if (!Cevir.SayisalMi(d)) return null;
        // decimal aralığı dışındaki girdiler (ör. 1E30) double üzerinden taşmasız çevrilir.
        if (decimal.TryParse(d.Trim(), NumberStyles.Float, Inv, out var dec)) return dec;
        // Only text that is valid as a double but outside decimal's range reaches this path;
        // Cevir.DoubleOndalik converts the double.
        if (!double.TryParse(d.Trim(), NumberStyles.Float, Inv, out var dbl)) return null;
        return Cevir.DoubleOndalik(dbl);
    }

    /// <summary>Sayıyı verilen ondalık basamakla (0–20) tr-TR biçiminde yazar; AwayFromZero yuvarlama.</summary>
    public static string SayiBicimiUygula(decimal sayi, int basamak)
    {
        // The digit count is clamped to 0–20, so a negative count formats as an integer and 25
        // behaves as 20.
        basamak = System.Math.Clamp(basamak, 0, 20);
        // Midpoints round away from zero: 2.345 at two digits gives 2,35 and -2.345 gives -2,35.
        decimal r = System.Math.Round(sayi, System.Math.Min(basamak, 28), MidpointRounding.AwayFromZero);
        if (r == 0m) r = 0m; // negatif sıfırı normalize et ("-0,00" yerine "0,00")
        // The pattern groups thousands and fixes the fraction length, so 1234567.8 with two digits
        // is written "1.234.567,80" through SayiBicimBilgisi.
        string desen = basamak > 0 ? "#,##0." + new string('0', basamak) : "#,##0";
        return r.ToString(desen, SayiBicimBilgisi);
    }

    /// <summary>Sayıyı verilen ondalık basamakla tr-TR biçiminde yazar; boş değer → boş metin.</summary>
    public static string SayiBicim(object? sayi, int basamak = 0)
    {
        // Cevir.NullVeyaBos decides what counts as empty; anything else goes through Cevir.Ondalik
        // and the shared formatter.
        if (Cevir.NullVeyaBos(sayi)) return string.Empty;
        return SayiBicimiUygula(Cevir.Ondalik(sayi), basamak);
    }

    /// <summary>Sondaki 0’lar atılmış kısa biçim.</summary>
    public static string SayiKisa(object? sayi, int enCok = 4)
    {
        if (Cevir.NullVeyaBos(sayi)) return string.Empty;
        // Formats with enCok digits, then strips trailing zeros and a bare comma: 12.5 goes
        // "12,5000" → "12,5" and 3 goes "3,0000" → "3".
        var r = SayiBicimiUygula(Cevir.Ondalik(sayi), enCok);
        // The comma check matters when enCok is 0: "100" has no fraction, so its zeros are kept.
        if (r.Contains(',')) r = r.TrimEnd('0').TrimEnd(',');
        return r == "-0" ? "0" : r;
    }

    /// <summary>
    /// Two decimal places plus the symbol after a space, e.g. 1234.5 → "1.234,50 ₺"; an empty simge
    /// leaves the bare number.
    /// </summary>
    public static string ParaBicim(object? tutar, string simge = "₺")
    {
        if (Cevir.NullVeyaBos(tutar)) return string.Empty;
        return SayiBicimiUygula(Cevir.Ondalik(tutar), 2) + (simge.Length > 0 ? " " + simge : string.Empty);
    }

    /// <summary>Para birimi kodunu görsel simgeye çevirir: TRY→₺, EUR→€, USD→$, GBP→£, JPY→¥; boş kod → ₺, bilinmeyen kod büyük harfle döner.</summary>
    public static string DovizSimgesi(string? kod)
    {
        // Codes are matched after trimming and uppercasing, so " usd " and "Dolar" both give "$".
        string k = (kod ?? string.Empty).Trim();
        if (k.Length == 0) return "₺";
        return k.ToUpperInvariant() switch
        {
            "TRY" or "TRL" or "TL" or "₺" => "₺",
            "EUR" or "EURO" or "€" => "€",
            "USD" or "DOLAR" or "$" => "$",
            "GBP" or "STERLIN" or "£" => "£",
            "JPY" or "¥" => "¥",
            _ => k.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Thresholds are binary: below 1024 the raw count is printed, below 1048576 it is divided by
    /// 1024, otherwise by 1048576, each with at most one digit; 1536 gives "1,5 KB" and 2097152
    /// gives "2 MB".
    /// </summary>
    public static string BoyutBicim(long bayt)
    {
        if (bayt < 1024) return bayt + " B";
        if (bayt < 1048576) return SayiKisa(bayt / 1024m, 1) + " KB";
        return SayiKisa(bayt / 1048576m, 1) + " MB";
    }

    /// <summary>Türkçe tutar yazıyla (lira/kuruş; eksi tutarda başa "eksi ").</summary>
    public static string Yaziyla(object? tutar)
    {
        // The amount is rounded to kuruş first, then split into whole lira and a 0–99 kuruş part
        // of the absolute value: 1234.567 rounds to 1234.57, giving l 1234 and k 57.
        decimal sayi = System.Math.Round(Cevir.Ondalik(tutar), 2, MidpointRounding.AwayFromZero);
        decimal mutlak = System.Math.Abs(sayi);
        long l = (long)decimal.Floor(mutlak);
        int k = (int)System.Math.Round((mutlak - l) * 100m, MidpointRounding.AwayFromZero);
        // Zero lira reads "sıfır lira"; kuruş are appended only when non-zero, and the sign
        // appears once as a leading "eksi ", so 1234.5 reads "bin iki yüz otuz dört lira elli
        // kuruş".
        string lira = (l == 0 ? "sıfır" : YaziylaTam(l)) + " lira";
        if (k > 0) lira += " " + YaziylaTam(k) + " kuruş";
        return (sayi < 0 ? "eksi " : string.Empty) + lira;
    }

    /// <summary>TR sayı yazıyla (trilyona kadar); eksi için mutlak değer alınır.</summary>
    public static string YaziylaTam(long n)
    {
        string[] birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
        string[] onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
        string[] binlikler = { "", "bin", "milyon", "milyar", "trilyon" };
        // Zero is handled up front because the group loop below produces nothing for it.
        if (n == 0) return "sıfır";
        if (n < 0) n = -n;
        var p = new System.Collections.Generic.List<string>();
        // The number is consumed in three-digit groups from the lowest, with g selecting the scale
        // word; the loop stops after the five scale words, at trilyon.
        for (int g = 0; n > 0 && g < binlikler.Length; n /= 1000, g++)
        {
            int v = (int)(n % 1000);
            if (v > 0)
            {
                // Each group is split into hundreds, tens and units; a hundreds digit of 1 is
                // written as plain "yüz", as in 120 → "yüz yirmi".
                int y = v / 100, o = v % 100 / 10, b = v % 10;
                string s = (y > 1 ? birler[y] + " " : "") + (y > 0 ? "yüz " : "") + (o > 0 ? onlar[o] + " " : "") + (b > 0 ? birler[b] + " " : "");
                // A thousands group of exactly 1 drops "bir", giving "bin"; 1001000 still reads
                // "bir milyon bin" because the rule applies only to g == 1.
                if (g == 1 && v == 1) s = string.Empty; // "bin" (bir değil)
                p.Add((s + binlikler[g]).Trim());
            }
        }
        // Groups were collected low to high, so reversing puts them in reading order: 1234 becomes
        // "bin iki yüz otuz dört".
        p.Reverse();
        return string.Join(" ", p.Where(x => x.Length > 0)).Trim();
    }

    // ---- Kimlik/numara doğrulama -----------------------------------------

    /// <summary>TC Kimlik No: 11 hane, ilk ≠ 0, algoritmik kontroller; isteğe bağlı nihai tüketici numarası kabulü.</summary>
    public static bool TcknGecerli(string? no, bool nihaiTuketiciKabul = true)
    {
        no ??= string.Empty;
        // When nihaiTuketiciKabul is true, the all-ones number is accepted before any checksum is
        // applied.
        if (nihaiTuketiciKabul && no == "11111111111") return true;
        // Exactly eleven digits with a non-zero first digit are required; anything else, including
        // spaces, fails.
        if (!Regex.IsMatch(no, @"^[1-9][0-9]{10}$")) return false;
        var d = no.Select(c => c - '0').ToArray();
        // Digits at positions 1, 3, 5, 7 and 9 (tek) and 2, 4, 6 and 8 (cift) are summed, and the
        // tenth digit must equal (7·tek − cift) mod 10. A negative remainder is shifted into 0–9
        // because C# % keeps the sign of the dividend.
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        int onuncuHane = ((tek * 7) - cift) % 10;
        if (onuncuHane < 0) onuncuHane += 10;
        if (onuncuHane != d[9]) return false;
        // The eleventh digit must equal the sum of the first ten digits mod 10.
        return (d.Take(10).Sum() % 10) == d[10];
    }

    /// <summary>Vergi Kimlik No: 10 hane, kontrol hanesi algoritması.</summary>
    public static bool VknGecerli(string? no)
    {
        no ??= string.Empty;
        // Exactly ten digits are required; a leading zero is allowed.
        if (!Regex.IsMatch(no, @"^[0-9]{10}$")) return false;
        var d = no.Select(c => c - '0').ToArray();
        int v = 0;
        for (int i = 0; i < 9; i++)
        {
            // For each of the first nine digits, t = (digit + 9 − index) mod 10; a non-zero t is
            // multiplied by 2^(9 − index) and reduced mod 9, and a remainder of 0 counts as 9.
            int t = (d[i] + 9 - i) % 10;
            if (t != 0)
            {
                var r = (int)((t * (long)System.Math.Pow(2, 9 - i)) % 9);
                t = r == 0 ? 9 : r;
            }
            v += t;
        }
        // The tenth digit must bring the total up to a multiple of 10: a total of 43 requires 7
        // and a total of 40 requires 0.
        return ((10 - (v % 10)) % 10) == d[9];
    }

    /// <summary>IBAN mod-97.</summary>
    public static bool IbanGecerli(string? iban)
    {
        // Spaces are removed and letters uppercased before validation, so grouped, lower-case
        // input is accepted.
        string s = (iban ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        // Two letters, two check digits, then 10–30 alphanumerics; IBANs starting with "TR" must
        // also be exactly 26 characters.
        if (!Regex.IsMatch(s, @"^[A-Z]{2}[0-9]{2}[A-Z0-9]{10,30}$")) return false;
        if (s.StartsWith("TR", System.StringComparison.Ordinal)) { if (s.Length != 26) return false; }
        // The first four characters move to the end, then each letter becomes a two-digit number
        // (A=10 … Z=35) before the mod-97 check.
        string dizgi = s[4..] + s[..4];
        var sayi = new StringBuilder();
        foreach (char ch in dizgi) sayi.Append(char.IsLetter(ch) ? ((ch - 'A') + 10).ToString(Inv) : ch.ToString());
        long m = 0;
        string rakamlar = sayi.ToString();
        // The digit string is reduced mod 97 in chunks of up to seven digits, each prefixed with
        // the running remainder (at most two digits), so every parsed value stays far below long's
        // limit; the IBAN is valid when the final remainder is 1.
        for (int i = 0; i < rakamlar.Length; i += 7)
        {
            string blok = rakamlar.Substring(i, System.Math.Min(7, rakamlar.Length - i));
            m = long.Parse(m.ToString(Inv) + blok, Inv) % 97;
        }
        return m == 1;
    }

    public static string TelefonBicim(string? tel)
    {
        // Only an 11-digit number starting with 0 is reformatted, e.g. "05321234567" → "0532 123
        // 45 67"; any other input, including text that already has spaces, is returned unchanged,
        // and null becomes empty text.
        string t = tel ?? string.Empty;
        var m = Regex.Match(t, @"^0([0-9]{3})([0-9]{3})([0-9]{2})([0-9]{2})$");
        return m.Success ? "0" + m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value + " " + m.Groups[4].Value : t;
    }

    /// <summary>Uluslararası biçim: yalnız rakamlar; '0' ile başlıyorsa başa '9', 10 haneli ise başa '90' eklenir.</summary>
    public static string TelefonUluslararasi(string? tel)
    {
        // All non-digits are dropped first, so "0532 123 45 67" becomes "905321234567"; a 10-digit
        // "5321234567" also gains "90", and other lengths return the bare digits.
        string s = Regex.Replace(tel ?? string.Empty, @"[^0-9]+", string.Empty);
        if (s.StartsWith('0')) return "9" + s;
        if (s.Length == 10) return "90" + s;
        return s;
    }

    // ---- Tarih ------------------------------------------------------------

    private static readonly string[] Aylar = { "", "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
    /// <summary>
    /// Both name arrays keep an empty entry at index 0, so months index 1–12 and weekdays follow
    /// IsoGun's 1 (Pazartesi) to 7 (Pazar).
    /// </summary>
    private static readonly string[] Gunler = { "", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

    /// <summary>Bugün (Saat.Simdi) <c>yyyy-MM-dd</c>.</summary>
    public static string Bugun() => Saat.Simdi.ToString("yyyy-MM-dd", Inv);

    /// <summary>Şimdi (Saat.Simdi) <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// The first of the month is built from year and month only, so the time of day is dropped.
    /// </summary>
    public static string AyBasi(System.DateTime? t = null) { var z = t ?? Saat.Simdi; return new System.DateTime(z.Year, z.Month, 1).ToString("yyyy-MM-01", Inv); }
    /// <summary>
    /// DaysInMonth accounts for leap years, so February ends on the 29th in a leap year.
    /// </summary>
    public static string AySonu(System.DateTime? t = null) { var z = t ?? Saat.Simdi; return new System.DateTime(z.Year, z.Month, System.DateTime.DaysInMonth(z.Year, z.Month)).ToString("yyyy-MM-dd", Inv); }
    /// <summary>
    /// DayOfWeek counts Sunday as 0; adding 6 mod 7 makes Monday 0 and Sunday 6, so the result is
    /// the Monday of that week.
    /// </summary>
    public static string HaftaBasi(System.DateTime? t = null) { var z = (t ?? Saat.Simdi).Date; int iso = ((int)z.DayOfWeek + 6) % 7; return z.AddDays(-iso).ToString("yyyy-MM-dd", Inv); }

    /// <summary>Tarih çözümleme: ISO YYYY-MM-DD[ HH:mm[:ss]] ve GG.AA.YYYY[ HH:mm[:ss]]; saat dilimi eki yok sayılır.</summary>
    public static System.DateTime? TarihCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        string m = metin.Trim();
        // ISO form: a date, an optional time after 'T' or a space, optional seconds with a
        // fraction, and an optional Z or ±hh:mm suffix. The fraction and the offset are matched
        // but not used, so the result is the wall-clock time as written.
        var t = Regex.Match(m, @"^([0-9]{4})-([0-9]{1,2})-([0-9]{1,2})(?:[T ]([0-9]{1,2}):([0-9]{2})(?::([0-9]{2})(?:\.[0-9]+)?)?)?\s*(?:Z|[+-][0-9]{2}:?[0-9]{2})?$");
        if (t.Success) return TarihOlustur(t.Groups[1].Value, t.Groups[2].Value, t.Groups[3].Value, t.Groups[4].Value, t.Groups[5].Value, t.Groups[6].Value);
        // Day-first form with '.', '/' or '-' separators and an optional time using ':' or '.';
        // its groups are passed to TarihOlustur reordered as year, month, day.
        t = Regex.Match(m, @"^([0-9]{1,2})[./-]([0-9]{1,2})[./-]([0-9]{4})(?:\s+([0-9]{1,2})[:.]([0-9]{2})(?::([0-9]{2}))?)?$");
        if (t.Success) return TarihOlustur(t.Groups[3].Value, t.Groups[2].Value, t.Groups[1].Value, t.Groups[4].Value, t.Groups[5].Value, t.Groups[6].Value);
        return null;
    }

    /// <summary>
    /// Components arrive as regex group texts; an empty time group means zero.
    /// </summary>
    private static System.DateTime? TarihOlustur(string y, string a, string g, string sa, string dk, string sn)
    {
        int Y = int.Parse(y, Inv), A = int.Parse(a, Inv), G = int.Parse(g, Inv);
        int H = sa.Length > 0 ? int.Parse(sa, Inv) : 0, M = dk.Length > 0 ? int.Parse(dk, Inv) : 0, S = sn.Length > 0 ? int.Parse(sn, Inv) : 0;
        // This check rejects month 13 or minute 60, but hour 24 and days past the month's end
        // pass.
        if (Y < 1 || A < 1 || A > 12 || G < 1 || G > 31 || H > 24 || M > 59 || S > 59) return null;
        // The date is built from the 1st and then shifted, so day 31 of April rolls to 1 May and
        // hour 24 to midnight of the next day instead of failing.
        try { return new System.DateTime(Y, A, 1).AddDays(G - 1).AddHours(H).AddMinutes(M).AddSeconds(S); }
        catch (System.ArgumentOutOfRangeException) { return null; } // DateTime aralığı dışı → null
    }

    public static string TarihBicim(object? tarih)
    {
        if (Cevir.NullVeyaBos(tarih)) return string.Empty;
        // For values that are not DateTime or DateOnly, text beginning with "0000" yields empty
        // text instead of being parsed.
        if (tarih is not System.DateTime && tarih is not System.DateOnly && Cevir.Metin(tarih).StartsWith("0000", System.StringComparison.Ordinal)) return string.Empty;
        var t = Cevir.Tarih(tarih);
        // Readable values come out as dd.MM.yyyy; anything Cevir.Tarih cannot read is returned as
        // its own text.
        return t.HasValue ? t.Value.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(tarih);
    }

    /// <summary>
    /// Same rules as TarihBicim, with hours and minutes appended.
    /// </summary>
    public static string TarihSaatBicim(object? tarih)
    {
        if (Cevir.NullVeyaBos(tarih)) return string.Empty;
        if (tarih is not System.DateTime && tarih is not System.DateOnly && Cevir.Metin(tarih).StartsWith("0000", System.StringComparison.Ordinal)) return string.Empty;
        var t = Cevir.Tarih(tarih);
        return t.HasValue ? t.Value.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(tarih);
    }

    public static string TarihUzun(object? tarih, bool gunlu = false)
    {
        // int and long values are read as Unix seconds and converted to local time; all other
        // values go through Cevir.Tarih.
        System.DateTime? t = tarih is long or int
            ? System.DateTimeOffset.FromUnixTimeSeconds(Cevir.Tam(tarih)).LocalDateTime
            : Cevir.Tarih(tarih);
        if (!t.HasValue) return string.Empty;
        // Day without padding, Turkish month name, then the year; gunlu appends the Turkish
        // weekday name.
        string s = t.Value.Day + " " + AyAdi(t.Value.Month) + " " + t.Value.Year.ToString(Inv);
        return gunlu ? s + " " + GunAdi(IsoGun(t.Value)) : s;
    }

    /// <summary>
    /// Out-of-range numbers return empty text instead of throwing.
    /// </summary>
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay] : string.Empty;
    public static string GunAdi(int gun) => gun is >= 1 and <= 7 ? Gunler[gun] : string.Empty;
    /// <summary>
    /// Maps .NET's Sunday-first numbering to ISO 1–7 with Monday as 1, matching the Gunler indices.
    /// </summary>
    public static int IsoGun(System.DateTime t) => t.DayOfWeek == System.DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    /// <summary>Takvim gün farkı (b - a); null/boş = bugün.</summary>
    public static int GunFarki(object? a, object? b)
    {
        // Both sides go through GunCoz, so times of day are ignored and the result counts calendar
        // days; it is positive when b is later.
        var ta = GunCoz(a);
        return (int)(GunCoz(b) - ta).TotalDays;
    }

    private static System.DateTime GunCoz(object? d)
    {
        // An empty value stands for today, taken from Saat.Bugun.
        if (Cevir.NullVeyaBos(d)) return Saat.Bugun;
        if (d is System.DateTime dt) return dt.Date;
        if (d is System.DateOnly dateOnly) return dateOnly.ToDateTime(System.TimeOnly.MinValue);
        // Önce ilk 10 karakter (tarih kısmı), olmazsa metnin tamamı denenir.
        string s = Cevir.Metin(d);
        // If the ten-character prefix is not a date, as with "d.M.yyyy HH:mm" text cut inside the
        // time, the full text is tried.
        var cozulen = TarihCoz(s.Length >= 10 ? s[0..10] : s) ?? TarihCoz(s);
        // Unlike TarihCoz, unreadable text throws FormatException, which propagates out of
        // GunFarki and TarihEkle.
        if (!cozulen.HasValue) throw new System.FormatException("Tarih çözülemedi: " + s);
        return cozulen.Value.Date;
    }

    /// <summary><paramref name="miktar"/> <paramref name="birim"/> ekle (day/week/month/year/hour/minute/second; Türkçe adlar da geçerli). Ay taşmasında gün sonraki aya taşar: 31 Ocak + 1 ay = 2/3 Mart.</summary>
    public static string TarihEkle(object? tarih, int miktar, string birim = "day")
    {
        // GunCoz reduces the input to its date first, so any time of day is discarded before the
        // unit is added.
        return SureEkle(GunCoz(tarih), miktar, birim).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Belirtilen süreyi tarihe ekler/çıkarır.</summary>
    public static System.DateTime SureEkle(System.DateTime t, int miktar, string birim)
    {
        // Unit names are trimmed and matched case-insensitively.
        string b = birim.Trim().ToLowerInvariant();
        // Çoğul ekinden yalnız tek son 's' atılır (days→day, hours→hour).
        if (b.EndsWith('s') && b.Length > 3) b = b[..^1];
        // Days, weeks and time units use plain addition; months and years go through AyTasmali,
        // and an unknown unit throws ArgumentException.
        return b switch
        {
            "day" or "gun" or "gün" => t.AddDays(miktar),
            "week" or "hafta" => t.AddDays(7L * miktar),
            "month" or "ay" => AyTasmali(t, t.Year, t.Month + miktar),
            "yil" or "yıl" or "year" => AyTasmali(t, t.Year + miktar, t.Month),
            "hour" or "saat" => t.AddHours(miktar),
            "minute" or "dakika" => t.AddMinutes(miktar),
            "second" or "saniye" => t.AddSeconds(miktar),
            _ => throw new System.ArgumentException("Bilinmeyen süre birimi: " + birim, nameof(birim)),
        };
    }

    private static System.DateTime AyTasmali(System.DateTime t, int yil, int ay)
    {
        // Year and month are folded into one month count so an offset beyond 12 or below 1 carries
        // into the year: month 14 of year Y becomes February of Y+1, and month 0 becomes December
        // of Y−1.
        int toplamAy = yil * 12 + (ay - 1);
        int y = toplamAy / 12, m = toplamAy % 12 + 1;
        if (m <= 0) { m += 12; y -= 1; }
        // Hour, minute, second and millisecond are carried over, but ticks below a millisecond are
        // not.
        return new System.DateTime(y, m, 1, t.Hour, t.Minute, t.Second, t.Millisecond).AddDays(t.Day - 1); // ayda olmayan gün sonraki aya taşar
    }

    /// <summary>PHP date() biçim belirteçleriyle tarih metni üretir.
    /// Gün/ay adları ve am/pm sabit İngilizcedir; saat dilimi belirteçleri yerel saat dilimini kullanır,
    /// 'T' kısaltma yerine ofset yazar; '\' sonraki karakteri olduğu gibi yazar.</summary>
    public static string PhpTarih(string bicim, System.DateTime? zaman = null)
    {
        // A null zaman uses Saat.Simdi; the format is read one character at a time, and
        // unrecognised characters are copied literally.
        var t = zaman ?? Saat.Simdi;
        var sb = new StringBuilder();
        // Saat dilimi belirteçleri yerel saat dilimini kullanır.
        System.TimeSpan ofset = System.TimeZoneInfo.Local.GetUtcOffset(t);
        // The sign comes from the whole offset, and hours and minutes from their absolute values,
        // so an offset of −3:30 prints "-0330" or "-03:30".
        string OfsetMetni(bool iki) => (ofset < System.TimeSpan.Zero ? "-" : "+")
            + System.Math.Abs(ofset.Hours).ToString("00", Inv)
            + (iki ? ":" : "") + System.Math.Abs(ofset.Minutes).ToString("00", Inv);
        for (int i = 0; i < bicim.Length; i++)
        {
            char b = bicim[i];
            switch (b)
            {
                case '\\': if (i + 1 < bicim.Length) sb.Append(bicim[++i]); break; // sonraki karakter olduğu gibi (sondaki tek '\' atılır)
                case 'd': sb.Append(t.Day.ToString("00", Inv)); break;
                case 'D': sb.Append(t.ToString("ddd", Inv)); break; // sabit İngilizce ad
                case 'j': sb.Append(t.Day.ToString(Inv)); break;
                case 'l': sb.Append(t.ToString("dddd", Inv)); break; // sabit İngilizce ad
                case 'N': sb.Append(IsoGun(t).ToString(Inv)); break;
                // English ordinal suffix: days 1, 21 and 31 take "st", 2 and 22 take "nd", 3 and
                // 23 take "rd", and every other day, including 11–13, takes "th".
                case 'S': sb.Append(t.Day == 1 || t.Day == 21 || t.Day == 31 ? "st" : t.Day == 2 || t.Day == 22 ? "nd" : t.Day == 3 || t.Day == 23 ? "rd" : "th"); break;
                case 'w': sb.Append(((int)t.DayOfWeek).ToString(Inv)); break;
                // Day of the year counted from 0.
                case 'z': sb.Append((t.DayOfYear - 1).ToString(Inv)); break;
                // ISO 8601 week number with two digits; 'o' gives the matching ISO week-numbering
                // year, which can differ from 'Y' around New Year.
                case 'W': sb.Append(System.Globalization.ISOWeek.GetWeekOfYear(t).ToString("00", Inv)); break;
                case 'F': sb.Append(t.ToString("MMMM", Inv)); break; // sabit İngilizce ad
                case 'm': sb.Append(t.Month.ToString("00", Inv)); break;
                case 'M': sb.Append(t.ToString("MMM", Inv)); break; // sabit İngilizce ad
                case 'n': sb.Append(t.Month.ToString(Inv)); break;
                case 't': sb.Append(System.DateTime.DaysInMonth(t.Year, t.Month).ToString(Inv)); break;
                case 'L': sb.Append(System.DateTime.IsLeapYear(t.Year) ? "1" : "0"); break;
                case 'o': sb.Append(System.Globalization.ISOWeek.GetYear(t).ToString(Inv)); break;
                case 'Y': sb.Append(t.Year.ToString(Inv)); break;
                case 'y': sb.Append((t.Year % 100).ToString("00", Inv)); break;
                case 'a': sb.Append(t.Hour < 12 ? "am" : "pm"); break;
                case 'A': sb.Append(t.Hour < 12 ? "AM" : "PM"); break;
                // 12-hour clock in which hours 0 and 12 both show as 12.
                case 'g': sb.Append((t.Hour % 12 == 0 ? 12 : t.Hour % 12).ToString(Inv)); break;
                case 'G': sb.Append(t.Hour.ToString(Inv)); break;
                case 'h': sb.Append((t.Hour % 12 == 0 ? 12 : t.Hour % 12).ToString("00", Inv)); break;
                case 'H': sb.Append(t.Hour.ToString("00", Inv)); break;
                case 'i': sb.Append(t.Minute.ToString("00", Inv)); break;
                case 's': sb.Append(t.Second.ToString("00", Inv)); break;
                // One tick is 100 ns, so the sub-second ticks divided by 10 give microseconds,
                // padded to six digits.
                case 'u': sb.Append((((t.Ticks % System.TimeSpan.TicksPerSecond) / 10).ToString("000000", Inv))); break;
                case 'v': sb.Append(t.Millisecond.ToString("000", Inv)); break;
                // Saat dilimi/Unix/ISO belirteçleri (yerel saat dilimi).
                case 'e': sb.Append(System.TimeZoneInfo.Local.Id); break;
                case 'I': sb.Append(System.TimeZoneInfo.Local.IsDaylightSavingTime(t) ? "1" : "0"); break;
                case 'O': sb.Append(OfsetMetni(false)); break;
                case 'P': sb.Append(OfsetMetni(true)); break;
                // 'p' prints "Z" for a zero offset, otherwise the same text as 'P'.
                case 'p': sb.Append(ofset == System.TimeSpan.Zero ? "Z" : OfsetMetni(true)); break;
                case 'T': sb.Append(OfsetMetni(true)); break; // saat dilimi kısaltması yerine ofset
                // The offset in whole seconds, negative west of UTC.
                case 'Z': sb.Append(((int)ofset.TotalSeconds).ToString(Inv)); break;
                case 'c': sb.Append(t.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv)).Append(OfsetMetni(true)); break;
                // RFC 2822: "ddd, dd MMM yyyy HH:mm:ss ±HHMM"
                case 'r': sb.Append(t.ToString("ddd, dd MMM yyyy HH:mm:ss ", Inv)).Append(OfsetMetni(false)); break;
                // A DateTimeOffset built from t takes its offset from t.Kind: a UTC value is read
                // as UTC, and any other kind uses the local zone.
                case 'U': sb.Append(new System.DateTimeOffset(t).ToUnixTimeSeconds().ToString(Inv)); break;
                default: sb.Append(b); break;
            }
        }
        return sb.ToString();
    }
}
