/*
 * Tests definition loading, brand derivation, data folder resolution, schema fingerprint and sync,
 * log rotation, small product helpers, function path collection, validation messages, and the
 * Davranis registry. Most tests load JSON through TanimYukleyici and compare collected paths or
 * error lists with exact expected lists, so order matters in each of them.
 */
using ALMERO.Veri.Ornek;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri.Tests;

public class TanimTestleri
{
    // Her fonksiyon yeri bir kez: alan, kanca, işlem, satır rengi, sayfa, rapor, belge, pano, test, demo, başlangıç.
    private const string Yollu = """
        { "varliklar": { "cari": {
            "alanlar": {
              "ad": "metin",
              "bakiye": { "tip": "para", "hesapla": { "$fn": "x" } },
              "kod": { "tip": "metin", "varsayilan": { "$fn": "x" } } },
            "kancalar": { "kaydet_once": { "$fn": "x" } },
            "islemler": [ { "etiket": "Ara" }, { "etiket": "Yaz", "kosul": { "$fn": "x" } } ],
            "satir_rengi": { "$fn": "x" } } },
          "sayfalar": { "ozet": { "fn": { "$fn": "x" } }, "yardim": { "dosya": "yardim.html" } },
          "raporlar": { "ozel": { "fn": { "$fn": "x" } } },
          "belgeler": { "makbuz": { "varlik": "cari", "sablon": { "$fn": "x" }, "kosul": { "$fn": "x" } },
                        "mektup": { "varlik": "cari", "dosya": "mektup.html" } },
          "pano": [ { "tip": "sayi", "varlik": "cari" }, { "tip": "ozel", "fn": { "$fn": "x" } } ],
          "testler": { "t1": { "$fn": "x" } },
          "demo": { "$fn": "x" }, "baslangic": { "$fn": "x" } }
        """;

    /// <summary>
    /// This sector has no embedded tanim.json, so TanimYukle is expected to throw TanimHatasi.
    /// </summary>
    private sealed class KaynaksizSektor : Sektor
    {
        public override Marka Marka { get; } = new();
        public override void Davranislar(Davranis d) { }
    }

    [Fact]
    public void UrununTanimiVeDavranislariEslesir()
    {
        var sektor = new OrnekSektor();
        var t = sektor.TanimYukle();
        var d = sektor.DavranislariOlustur();
        Assert.Empty(t.Hatalar);
        Assert.Equal("Örnek Servis", t.Ad);
        // The sample sector's definition and behaviors match both ways: no function is left
        // without a behavior, and no behavior is left without a function.
        Assert.Empty(d.TasinmamisFonksiyonlar(t));
        Assert.Empty(d.FazlaDavranislar(t));
        Assert.Contains("gömülü kaynak bulunamadı: tanim.json", Assert.Throws<TanimHatasi>(() => new KaynaksizSektor().TanimYukle()).Message, StringComparison.OrdinalIgnoreCase);

        var m = Marka.TanimdanUret(TanimYukleyici.Yukle("""{ "ad": "Çiçek Sipariş Sistemi", "renk": "#112233", "surum": "2.1.0" }"""));
        // AsciiAd drops spaces and maps Turkish letters to ASCII, giving "CicekSiparisSistemi";
        // the product code takes word initials ("CSS"), and a single word gives its first two
        // letters in upper case ("PO").
        Assert.Equal(("CicekSiparisSistemi", "CSS", "#112233", "2.1.0"), (m.AsciiAd, m.UrunKodu, m.Renk, m.Surum));
        Assert.Equal("PO", Marka.TanimdanUret(TanimYukleyici.Yukle("""{ "ad": "Portföy" }""")).UrunKodu);
    }

    [Fact]
    public void Uygulama_VeriKlasorundeAcilir_AyniSemaYenidenEsitlenmez()
    {
        // The data folder is temporary; the finally block clears SQLite pools so pooled
        // connections release the database file before the folder is deleted.
        var yollar = VeriYollari.Gecici();
        try
        {
            var t = new OrnekSektor().TanimYukle();
            new Uygulama(t, new Davranis(), yollar).Dispose();
            using (var app = new Uygulama(t, new Davranis(), yollar)) Assert.Equal("OrnekServis", app.Marka.AsciiAd);
            Assert.True(File.Exists(yollar.VeritabaniDosyasi) && Directory.Exists(yollar.MedyaKlasoru));
            // After two opens on the same folder, the log holds "Şema eşitlendi" only once, so an
            // unchanged schema is not synced again.
            Assert.Single(File.ReadAllLines(yollar.GunlukDosyasi), s => s.Contains("Şema eşitlendi"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(yollar.Kok, true);
        }
    }

    [Fact]
    public void Coz_ProgramKlasorundekiDosyaVeVarsayilan()
    {
        // With no arguments and no folder file, the root is the given name under the local
        // application data folder.
        Assert.Equal(Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Deneme")),
            VeriYollari.Coz("Deneme", []).Kok);
        var dosya = Path.Combine(AppContext.BaseDirectory, "veri-klasoru.txt");
        // A veri-klasoru.txt next to the program gives a folder resolved against the program
        // directory with the trailing newline dropped; an unrelated "-x" is ignored, and "--veri="
        // sets the root directly.
        File.WriteAllText(dosya, "ortak-veri\n");
        try
        {
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "ortak-veri"), VeriYollari.Coz("Deneme", ["-x"]).Kok);
            Assert.Equal(Path.GetFullPath("/tmp/kok"), VeriYollari.Coz("Deneme", ["--veri=/tmp/kok"]).Kok);
        }
        finally
        {
            File.Delete(dosya);
        }
    }

    [Fact]
    public void Dalmenia_ParmakVeEsitle()
    {
        const string json = """
            { "varliklar": { "cari": { "alanlar": { "ad": { "tip": "metin", "etiket": "Ad" }, "grup_id": { "tip": "iliski", "varlik": "grup" } } },
              "grup": { "alanlar": { "ad": "metin" } } } }
            """;
        var t = TanimYukleyici.Yukle(json);
        var kolonlu = TanimYukleyici.Yukle(json.Replace("\"ad\": \"metin\"", "\"ad\": \"metin\", \"aktif\": \"evethayir\""));
        // Parmak stays the same when only a label changes, but a new column or an index flag
        // changes it.
        Assert.Equal(Dalmenia.Parmak(t), Dalmenia.Parmak(TanimYukleyici.Yukle(json.Replace("\"Ad\"", "\"Unvan\""))));
        Assert.NotEqual(Dalmenia.Parmak(t), Dalmenia.Parmak(kolonlu));
        Assert.NotEqual(Dalmenia.Parmak(t), Dalmenia.Parmak(TanimYukleyici.Yukle(json.Replace("\"Ad\"", "\"Ad\", \"indeks\": true"))));

        using var o = new TestOrtami(json, kur: false);
        var db = o.App.Db;
        db.Ekle("grup", new Kayit { ["ad"] = "A" });
        // Çift veride benzersiz indeks kurulamaz: bildirilir, atlanır, sonraki indeksler yine kurulur.
        var iliskiIndeksi = Dalmenia.IndeksAdi("cari", "grup_id");
        // The unique e-mail index and the relation index are dropped so duplicate e-mails can be
        // inserted and Esitle has to rebuild both.
        db.Sorgu("DROP INDEX " + db.Q(Dalmenia.IndeksAdi("sistem_kullanici", "eposta")));
        db.Sorgu("DROP INDEX " + db.Q(iliskiIndeksi));
        db.Sorgu("INSERT INTO sistem_kullanici (ad, eposta) VALUES ('A', 'a@b.com'), ('B', 'a@b.com')");
        // Esitle returns its change messages: the new column is reported and the failing unique
        // index is reported as skipped.
        var degisiklik = Dalmenia.Esitle(db, kolonlu);
        Assert.Contains("Kolon eklendi: grup.aktif", degisiklik);
        Assert.Contains(degisiklik, d => d.StartsWith("İndeks atlandı (sistem_kullanici.eposta)"));
        // The existing grup row gets 0 in the new evethayir column.
        Assert.Equal(0, db.DegerTam("SELECT aktif FROM grup"));
        // The relation index is rebuilt even though the unique index before it was skipped.
        Assert.Equal(1, db.DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name = ?", iliskiIndeksi));
    }

    [Fact]
    public void GunlukDevrilir_VeUrunYardimcilari()
    {
        // A unique temporary folder keeps parallel runs from sharing a log file.
        var klasor = Path.Combine(Path.GetTempPath(), "gunluk_" + Guid.NewGuid().ToString("N")[..12]);
        var dosya = Path.Combine(klasor, "gunluk.txt");
        Gunluk.Yaz(dosya, "ilk");
        // Pushing the file above 2 MiB makes the next Yaz rotate it: the old content moves to
        // gunluk.1.txt, and the new file holds only the new line.
        File.AppendAllText(dosya, new string('x', 2 * 1024 * 1024));
        Gunluk.Yaz(dosya, "yeni");
        Assert.True(new FileInfo(Path.Combine(klasor, "gunluk.1.txt")).Length > 2 * 1024 * 1024);
        Assert.EndsWith("] yeni", Assert.Single(File.ReadAllLines(dosya)));
        Directory.Delete(klasor, true);

        // Saat.Sabitle fixes the clock only inside the using scope.
        using (Saat.Sabitle(new DateTime(2026, 10, 15, 9, 30, 0))) Assert.Equal("2026-10-15", Tr.Bugun());
        // Natural ordering compares embedded numbers by value and ignores case, so 2 comes before
        // 9 and 9 before 10.
        Assert.Equal(["fatura-2", "Fatura-9", "fatura-10"], new[] { "fatura-10", "Fatura-9", "fatura-2" }.Order(DogalSiralama.Ornek));
        // PhpRegex takes a slash-delimited pattern, and the trailing i flag makes the match
        // case-insensitive.
        Assert.True(PhpRegex.Eslesir("/^[a-z]{2}\\d+$/i", "AB12") && !PhpRegex.Eslesir("/^[a-z]{2}\\d+$/", "AB12"));
    }

    [Fact]
    public void FonksiyonYollariToplanir_PaketliBicimVeVarsayilanMenu()
    {
        var t = TanimYukleyici.Yukle(Yollu);
        Assert.Empty(t.Hatalar);
        // Paths join keys with dots, use the array index for list items, follow document order,
        // and name file-based entries by their key with no suffix.
        Assert.Equal(
        [
            "varliklar.cari.alanlar.bakiye.hesapla", "varliklar.cari.alanlar.kod.varsayilan", "varliklar.cari.kancalar.kaydet_once",
            "varliklar.cari.islemler.1.kosul", "varliklar.cari.satir_rengi", "sayfalar.ozet.fn", "sayfalar.yardim", "raporlar.ozel.fn",
            "belgeler.makbuz.sablon", "belgeler.makbuz.kosul", "belgeler.mektup", "pano.1.fn", "testler.t1", "demo", "baslangic",
        ], t.FonksiyonYollari);
        // A field with hesapla is marked virtual.
        Assert.True(t.Varlik("cari").Alan("bakiye")!.Sanal);
        // With no menu in the definition, a default one is built with groups for entities, pages
        // and reports.
        Assert.Equal(["Kayıtlar:cari", "İşlemler:sayfa:ozet,sayfa:yardim", "Raporlar:rapor:ozel"],
            t.Menu.Select(g => g.Grup + ":" + string.Join(",", g.Ogeler.Select(o => o.Anahtar))));

        // The packaged form wraps the definition under tanim and keeps the fonksiyonlar list as
        // export functions, while collecting the same paths.
        var paketli = TanimYukleyici.Yukle($$"""{ "tanim": {{Yollu}}, "fonksiyonlar": ["sayfalar.ozet.fn", "demo"] }""");
        Assert.Equal(["sayfalar.ozet.fn", "demo"], paketli.DisaAktarimFonksiyonlari);
        Assert.Equal(t.FonksiyonYollari, paketli.FonksiyonYollari);
    }

    [Fact]
    public void MenuHizliRaporVePanoDenetimleri()
    {
        var t = TanimYukleyici.Yukle("""
            { "varliklar": { "cari": { "alanlar": { "ad": "metin", "tarih": "tarih", "bakiye": "para" } } },
              "raporlar": {
                "r1": { "varlik": "yok" },
                "r2": { "varlik": "cari", "grupla": "ay:yok", "olcumler": { "tutar": "topla", "bakiye": "carp" }, "tarih_alani": "vade" } },
              "pano": [
                { "tip": "halka", "varlik": "cari" }, { "tip": "ozel" }, { "tip": "sayi", "varlik": "yok" },
                { "tip": "toplam", "varlik": "cari" }, { "tip": "grafik", "varlik": "cari" },
                { "tip": "toplam", "varlik": "cari", "alan": "bakiye" }, { "tip": "ozel", "fn": { "$fn": "x" } } ],
              "menu": [ { "grup": "G", "ogeler": ["cari", "yok", "pano", "sayfa:yok", "rapor:yok", { "etiket": "Site", "url": "https://ornek.com" }] } ],
              "hizli": ["cari", "kayip"] }
            """);
        // Validation messages follow the order of the checks; pano items are numbered by their
        // position in the JSON.
        Assert.Equal(
        [
            "Rapor 'r1': varlık bulunamadı.",
            "Rapor 'r2': grupla alanı bulunamadı ('ay:yok').",
            "Rapor 'r2': ölçüm alanı bulunamadı ('tutar').",
            "Rapor 'r2': ölçüm işlemi topla | say | ortalama | en_cok | en_az olmalı.",
            "Rapor 'r2': tarih_alani bulunamadı.",
            "Pano #0: tip sayi | toplam | grafik | liste | ozel olmalı.",
            "Pano #1: ozel tip için 'fn' gerekli.",
            "Pano #2 (''): varlık bulunamadı.",
            "Pano #3 (''): alan bulunamadı.",
            "Pano #4 (''): grafik için 'tarih' alanı gerekli.",
            "Menü: varlık bulunamadı ('yok').",
            "Menü: sayfa bulunamadı ('sayfa:yok').",
            "Menü: rapor bulunamadı ('rapor:yok').",
            "hizli: varlık bulunamadı ('kayip').",
        ], t.Hatalar);
        // Atlanan kartlar sırayı kaydırır: fn yolu kabul edilen kartın sırasıdır.
        Assert.Equal("pano.1.fn", t.Pano[1].Fn!.Yol);
        // Menu errors are reported, but all six items, including the URL link, stay in the group.
        Assert.Equal(6, t.Menu[0].Ogeler.Count);
    }

    [Fact]
    public void Davranis_ErisicilerEsYollarVeEksikFazla()
    {
        var t = TanimYukleyici.Yukle(Yollu);
        // One behavior is registered for each function location in Yollu, using the typed helper
        // methods.
        var d = new Davranis()
            .Sanal("cari", "bakiye", (_, _) => 1m).Varsayilan("cari", "kod", _ => "K")
            .KaydetOnce("cari", (k, _, _, _) => k).KaydetSonra("cari", (_, _, _, _) => { })
            .SilOnce("cari", (_, _) => { }).SilSonra("cari", (_, _) => { }).FormOnce("cari", (k, _, _) => k)
            .DetayEk("cari", (_, _) => null).ListeKosul("cari", _ => null).SatirRengi("cari", (_, _) => null)
            .IslemKosulu("cari", 1, (_, _) => true).BelgeKosulu("makbuz", (_, _) => true).Belge("makbuz", (_, _, _) => { })
            .Sayfa("ozet", (_, _) => null).PanoOzel(1, _ => null).Rapor("ozel", (_, _) => null)
            .Demo(_ => { }).Baslangic(_ => { }).Test("t1", _ => { });
        Assert.All(new object?[]
        {
            d.SanalFn("cari", "bakiye"), d.VarsayilanFn("cari", "kod"), d.KaydetOnceFn("cari"), d.KaydetSonraFn("cari"),
            d.SilOnceFn("cari"), d.SilSonraFn("cari"), d.FormOnceFn("cari"), d.DetayEkFn("cari"), d.ListeKosulFn("cari"),
            d.SatirRengiFn("cari"), d.IslemKosuluFn("cari", 1), d.BelgeKosuluFn("makbuz"), d.BelgeFn("makbuz"), d.SayfaFn("ozet"),
            d.PanoOzelFn(1), d.RaporFn("ozel"), d.DemoFn, d.BaslangicFn, d.TestFn("t1"),
        }, Assert.NotNull);
        // Sayfa ve belge yalın anahtara kaydedilir; tanımdaki .fn/.sablon yolu onu bulur.
        Assert.NotNull(d.Bul<Func<Uygulama, SayfaBaglami, object?>>("sayfalar.ozet.fn"));
        Assert.NotNull(d.Bul<Action<object, Kayit, Uygulama>>("belgeler.makbuz.sablon"));
        // A report is found only under its .fn path; the bare "raporlar.ozel" key returns null.
        Assert.Null(d.Bul<Func<Uygulama, SayfaBaglami, object?>>("raporlar.ozel"));
        // Dosyalı sayfa ve belge yalın yoluyla anılır; kaydı yoksa taşınmamış sayılır.
        Assert.Equal(["sayfalar.yardim", "belgeler.mektup"], d.TasinmamisFonksiyonlar(t));
        Assert.Empty(d.FazlaDavranislar(t));

        // Every registration here except Sayfa("ozet") points to a location missing from Yollu, so
        // all six are reported as extra, in registration order.
        var az = new Davranis().Sayfa("ozet", (_, _) => null)
            .Sanal("cari", "yok", (_, _) => null).Ozel("varliklar.cari.kancalar.kaydet_arada", (Action)(() => { }))
            .IslemKosulu("cari", 5, (_, _) => true).Rapor("yok", (_, _) => null).PanoOzel(7, _ => null).Sayfa("yok", (_, _) => null);
        Assert.Equal(["varliklar.cari.alanlar.yok.hesapla", "varliklar.cari.kancalar.kaydet_arada", "varliklar.cari.islemler.5.kosul",
            "raporlar.yok.fn", "pano.7.fn", "sayfalar.yok"], az.FazlaDavranislar(t));
        Assert.Contains("varliklar.cari.alanlar.bakiye.hesapla", az.TasinmamisFonksiyonlar(t));
        Assert.DoesNotContain("sayfalar.ozet.fn", az.TasinmamisFonksiyonlar(t));
    }
}
