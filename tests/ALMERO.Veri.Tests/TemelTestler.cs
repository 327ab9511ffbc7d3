/*
 * Unit tests for the core helpers: the Kayit dictionary, Kosul condition lists, PHP-style
 * conversions in Cevir, Turkish parsing and formatting in Tr, the Ifade expression evaluator, and
 * the PhpMt random generator.
 */
namespace ALMERO.Veri.Tests;

public class KayitKosulTestleri
{
    [Fact]
    public void Kayit_AnahtarlarBuyukKucukHarfDuyarsizSiraKorunur()
    {
        // Keys differ only by case, so the first spelling "Ad" stays as the key and the later
        // value "b" wins; Id turns the string "7" into 7.
        var k = new Kayit(new[] { KeyValuePair.Create<string, object?>("Ad", "a"), new("id", "7"), new("AD", "b") });
        Assert.Equal(new[] { "Ad", "id" }, k.Keys);
        Assert.Equal("b", k["ad"]);
        Assert.Equal(7, k.Id);
        // A key holding null still exists, but Var reports it as having no value.
        k["Bos"] = null;
        Assert.True(k.ContainsKey("BOS"));
        Assert.False(k.Var("bos"));

        // Birlestir changes and returns the same instance; existing keys keep their spelling and
        // position, and new keys are added at the end.
        var sonuc = k.Birlestir(new Kayit { ["ID"] = 9, ["yeni"] = 1 });
        Assert.Same(k, sonuc);
        Assert.Equal(new[] { "Ad", "id", "Bos", "yeni" }, k.Keys);
        Assert.Equal(9, k.Id);
        // Sec returns keys in the requested spelling and skips missing ones.
        Assert.Equal(new[] { "AD" }, k.Sec(new[] { "AD", "yok" }).Keys);
    }

    [Fact]
    public void Kosul_BirlestirSonrakiKazanirKesisimCiftleriTekiller()
    {
        var a = new Kosul().Ekle("durum", 1).Ham("x > 0").Ekle("tur", "A");
        var b = new Kosul().Ekle("durum", 2).Ham("x > 0");

        // The null argument is skipped, and raw items have a null key; a repeated key keeps its
        // first position but takes the later value, and the repeated raw "x > 0" appears once.
        var birlesik = Kosul.Birlestir(a, null!, b);
        Assert.Equal(new string?[] { "durum", null, "tur", null }, birlesik.Select(o => o.Anahtar));
        Assert.Equal(2, birlesik["durum"]);
        Assert.Equal(birlesik.ToString(), (a + b).ToString());

        // Kesisim keeps identical pairs once but keeps both differing tur values.
        var kesisim = Kosul.Kesisim(a, new Kosul().Ekle("durum", 1).Ekle("tur", "B"));
        Assert.Equal("[durum => 1, (x > 0), tur => 'A', tur => 'B']", kesisim.ToString());

        // In the dictionary form, the numeric key "0" becomes a raw condition.
        var eski = Kosul.Sozlukten(new Dictionary<string, object> { ["0"] = "id = 5", ["ad"] = "x" });
        Assert.True(eski.First().Ham);
        Assert.Equal("x", eski["ad"]);
    }
}

public class CevirTestleri
{
    [Fact]
    public void PhpDonusumleri()
    {
        // Tam reads a leading number the PHP way: "2026abc" gives 2026, " 3.7abc" gives 3, -3.9 is
        // truncated to -3, 1e30 is clamped to long.MaxValue, and text without digits gives 0.
        Assert.Equal(2026, "2026abc".Tam());
        Assert.Equal(3, " 3.7abc".Tam());
        Assert.Equal(-3, (-3.9m).Tam());
        Assert.Equal(long.MaxValue, 1e30.Tam());
        Assert.Equal(0, "abc".Tam());
        Assert.Equal(7m, "7 TL".Ondalik());
        // A comma does not act as a decimal separator here, so "0,5" reads as 0.
        Assert.Equal(0m, "0,5".Ondalik());

        // Bool follows PHP truthiness: "0", 0.0 and an empty list are false, while "false" and any
        // object are true.
        Assert.False("0".Bool());
        Assert.True("false".Bool());
        Assert.False(0.0.Bool());
        Assert.False(new List<int>().Bool());
        Assert.True(new object().Bool());

        Assert.Equal("2027", (2026L + 1).Metin());
        // Metin drops trailing zeros, writes doubles with 14 significant digits, switches to
        // exponent form for very large or small values, and turns false into an empty string.
        Assert.Equal("2.5", 2.50m.Metin());
        Assert.Equal("0.33333333333333", (1.0 / 3).Metin());
        Assert.Equal("1.0E+25", 1e25.Metin());
        Assert.Equal("1.5E-7", 1.5e-7.Metin());
        Assert.Equal("", false.Metin());
        Assert.Equal("2024-01-02", new DateTime(2024, 1, 2).Metin());
        Assert.Equal("2024-01-02 03:04:05", new DateTime(2024, 1, 2, 3, 4, 5).Metin());

        Assert.True(Cevir.SayisalMi(" 12.5 "));
        Assert.False(Cevir.SayisalMi("12abc"));
        // AyniMi compares loosely, so "007" equals 7 and null equals an empty string, but "abc"
        // does not equal 0.
        Assert.True(Cevir.AyniMi("007", 7));
        Assert.False(Cevir.AyniMi("abc", 0));
        Assert.True(Cevir.AyniMi(null, ""));
    }
}

public class TrTestleri
{
    [Fact]
    public void SayiCoz_TurkceVeInvariantGirdi()
    {
        // SayiCoz strips currency signs, "TL" and "%"; when both separators appear the last one is
        // the decimal point, a repeated separator means thousands, a single dot is a decimal
        // point, and leftover letters give null.
        Assert.Equal(19990m, Tr.SayiCoz("19.990,00"));
        Assert.Equal(1250.5m, Tr.SayiCoz("₺ 1.250,50"));
        Assert.Equal(-12.5m, Tr.SayiCoz("-12,5 TL"));
        Assert.Equal(1234.56m, Tr.SayiCoz("1,234.56"));
        Assert.Equal(1234567m, Tr.SayiCoz("1,234,567"));
        Assert.Equal(1234567m, Tr.SayiCoz("1.234.567"));
        Assert.Equal(1.5m, Tr.SayiCoz("1.5"));
        Assert.Equal(15m, Tr.SayiCoz("%15"));
        Assert.Equal(42m, Tr.SayiCoz(42L));
        Assert.Null(Tr.SayiCoz(" "));
        Assert.Null(Tr.SayiCoz("12a"));
    }

    [Fact]
    public void SayiBicimVeYaziyla()
    {
        Assert.Equal("1.234.567,50", Tr.SayiBicim(1234567.5m, 2));
        // Half values round away from zero (2.5 gives 3), and -0.001 prints as "0,00" without a
        // sign.
        Assert.Equal("3", Tr.SayiBicim(2.5, 0));
        Assert.Equal("0,00", Tr.SayiBicim(-0.001m, 2));
        Assert.Equal("", Tr.SayiBicim(null, 2));
        Assert.Equal("1.234,50 ₺", Tr.ParaBicim("1234.5"));

        Assert.Equal("bin iki yüz otuz dört lira elli altı kuruş", Tr.Yaziyla(1234.56m));
        // 12.345 gives thirty-five kuruş, so the fraction is rounded to two places away from zero.
        Assert.Equal("on iki lira otuz beş kuruş", Tr.Yaziyla(12.345m));
        Assert.Equal("bir milyon yüz bin bir lira", Tr.Yaziyla(1_100_001));
        Assert.Equal("eksi sıfır lira elli kuruş", Tr.Yaziyla(-0.5m));
        Assert.Equal("sıfır lira", Tr.Yaziyla(null));
    }

    [Fact]
    public void KimlikNumaralari()
    {
        // The TCKN check needs both check digits to match and a first digit other than 0; all ones
        // is accepted as the final-consumer number unless nihaiTuketiciKabul is false.
        Assert.True(Tr.TcknGecerli("10000000146"));
        Assert.False(Tr.TcknGecerli("10000000147"));
        Assert.False(Tr.TcknGecerli("10000000156"));
        Assert.False(Tr.TcknGecerli("01000000146"));
        Assert.True(Tr.TcknGecerli("11111111111"));
        Assert.False(Tr.TcknGecerli("11111111111", nihaiTuketiciKabul: false));

        // VKN needs exactly ten digits and a matching last check digit.
        Assert.True(Tr.VknGecerli("1234567890"));
        Assert.True(Tr.VknGecerli("0000000001"));
        Assert.False(Tr.VknGecerli("1234567891"));
        Assert.False(Tr.VknGecerli("123456789"));

        // IBAN accepts spaces and lower case, rejects wrong check digits or length, and also
        // accepts non-Turkish countries.
        Assert.True(Tr.IbanGecerli("tr33 0006 1005 1978 6457 8413 26"));
        Assert.False(Tr.IbanGecerli("TR340006100519786457841326"));
        Assert.False(Tr.IbanGecerli("TR33000610051978645784132"));
        Assert.True(Tr.IbanGecerli("DE89370400440532013000"));
    }

    [Fact]
    public void TarihCoz()
    {
        // TarihCoz trims spaces, drops the fraction and offset of an ISO value, reads day-first
        // dotted or slashed forms with a dotted time, and returns null for month 13, a two-digit
        // year or empty input.
        Assert.Equal(new DateTime(2024, 3, 5), Tr.TarihCoz(" 2024-03-05 "));
        Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 30), Tr.TarihCoz("2024-03-05T10:20:30.123+03:00"));
        Assert.Equal(new DateTime(2024, 3, 5), Tr.TarihCoz("05.03.2024"));
        Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), Tr.TarihCoz("5/3/2024 14.30"));
        Assert.Null(Tr.TarihCoz("2024-13-01"));
        Assert.Null(Tr.TarihCoz("03/05/24"));
        Assert.Null(Tr.TarihCoz(""));
    }

    [Fact]
    public void SureEkle_AySonuTasar()
    {
        var ocak31 = new DateTime(2024, 1, 31, 9, 30, 0);
        // Adding months spills day 31 past the shorter February into March, by two days in a leap
        // year and three otherwise; unit names are accepted in English or Turkish, singular or
        // plural, in any case, and an unknown unit throws.
        Assert.Equal(new DateTime(2024, 3, 2, 9, 30, 0), Tr.SureEkle(ocak31, 1, "month"));
        Assert.Equal(new DateTime(2023, 3, 3), Tr.SureEkle(new DateTime(2023, 1, 31), 1, "ay"));
        Assert.Equal(new DateTime(2023, 12, 15), Tr.SureEkle(new DateTime(2024, 1, 15), -1, "Months"));
        Assert.Equal(new DateTime(2025, 3, 1), Tr.SureEkle(new DateTime(2024, 2, 29), 1, "yıl"));
        Assert.Equal(new DateTime(2024, 2, 14), Tr.SureEkle(ocak31.Date, 2, "hafta"));
        Assert.Equal(ocak31.AddHours(-3), Tr.SureEkle(ocak31, -3, "hours"));
        Assert.Throws<ArgumentException>(() => Tr.SureEkle(ocak31, 1, "fortnight"));
        // TarihEkle parses the text, adds the amount, and returns only the date part.
        Assert.Equal("2024-03-02", Tr.TarihEkle("2024-01-31 08:00:00", 1, "month"));
    }
}

public class IfadeTestleri
{
    /// <summary>
    /// H evaluates against an empty record when no context is given.
    /// </summary>
    private static double H(string ifade, Kayit? baglam = null) => Ifade.Hesapla(ifade, baglam ?? new Kayit());

    [Fact]
    public void OncelikVeSifiraBolme()
    {
        // Multiplication binds tighter than addition, subtraction is left-associative, division or
        // modulo by zero gives 0, yuvarla rounds 2.675 up to 2.68, and min() with no arguments
        // gives 0.
        Assert.Equal(14, H("2 + 3 * 4"));
        Assert.Equal(20, H("(2 + 3) * 4"));
        Assert.Equal(3, H("10 - 4 - 3"));
        Assert.Equal(-6, H("-2 * 3"));
        Assert.Equal(1, H("1 + 1 == 2"));
        Assert.Equal(3, H("7 % 4"));
        Assert.Equal(0, H("5 / 0"));
        Assert.Equal(0, H("5 % (2 - 2)"));
        Assert.Equal(2.68, H("yuvarla(2.675, 2)"));
        Assert.Equal(5, H("max(1, 5, 3) + min()"));
    }

    [Fact]
    public void DegiskenlerVeEger()
    {
        var k = new Kayit { ["Fiyat"] = "1.250,50", ["adet"] = 2, ["bitis"] = "2024-03-01", ["baslangic"] = new DateTime(2024, 2, 1) };
        // Variable lookup ignores case, and "1.250,50" is parsed as 1250.5, so the result is 2501;
        // subtracting two dates gives their difference in days, and a missing variable is 0.
        Assert.Equal(2501, H("FIYAT * adet", k));
        Assert.Equal(29, H("bitis - baslangic", k));
        Assert.Equal(0, H("yok + 0", k));
        Assert.Equal(10, H("eger(adet > 1, 10, 20)", k));
        Assert.Equal(20, H("eger(adet > 5, 10, 20)", k));
        // eger with only two arguments gives 0 when the condition is false.
        Assert.Equal(0, H("eger(0, 1)", k));
        // Degiskenler lowercases names, removes duplicates, leaves out function names, and keeps
        // the order of first use.
        Assert.Equal(new[] { "fiyat", "adet", "indirim" }, Ifade.Degiskenler("Fiyat * adet + fiyat - max(indirim, 0)"));
    }

    [Fact]
    public void Denetle()
    {
        // Denetle returns null for a valid expression and a message otherwise; a chained
        // comparison such as 1 < 2 < 3 is rejected.
        Assert.Null(Ifade.Denetle("eger(a >= 1, b, -c)"));
        Assert.Contains("bilinmeyen fonksiyon", Ifade.Denetle("topla(1)"));
        Assert.Contains("geçersiz karakter", Ifade.Denetle("a $ b"));
        Assert.NotNull(Ifade.Denetle("1 +"));
        Assert.NotNull(Ifade.Denetle("(1 + 2"));
        Assert.NotNull(Ifade.Denetle("1 < 2 < 3"));
        Assert.Throws<IfadeHatasi>(() => H("2 *"));
    }
}

public class PhpMtTestleri
{
    [Fact]
    public void AyniTohumAyniAkis_PhpIleAyni()
    {
        // PHP 7.1+: mt_srand(1); mt_rand(), mt_rand(), mt_rand(1, 100) (MT19937 referans çıktısı).
        var mt = new PhpMt(1);
        Assert.Equal(895547922, mt.Sonraki());
        Assert.Equal(2141438069, mt.Sonraki());
        // A bounded draw from the same seed maps the first raw value into 1..100, giving 46.
        Assert.Equal(46, new PhpMt(1).Sonraki(1, 100));
        var genis = new PhpMt(1);
        Assert.Equal(1791095845, genis.Sonraki(0, 3_000_000_000));
        Assert.Equal(491263, genis.Sonraki(0, 3_000_000_000)); // sınırı aşan üç ham değer reddedilir

        var a = new PhpMt(42);
        var dizi = Enumerable.Range(0, 1000).Select(_ => a.Sonraki(0, 9)).ToList();
        // Tohumla reseeds the generator, so the same seed repeats the sequence; across 1000 draws
        // every value from 0 to 9 appears, which shows both bounds are inclusive.
        a.Tohumla(42);
        Assert.Equal(dizi, Enumerable.Range(0, 1000).Select(_ => a.Sonraki(0, 9)));
        Assert.Equal(Enumerable.Range(0, 10).Select(i => (long)i), dizi.Distinct().Order());
        // A minimum above the maximum throws ArgumentException.
        Assert.Throws<ArgumentException>(() => a.Sonraki(5, 1));
    }
}
