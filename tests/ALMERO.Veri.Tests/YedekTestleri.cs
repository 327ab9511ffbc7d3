/*
 * Tests backup and restore. A backup zip holds the database, the media and document files, and a
 * second-location copy. A restore first keeps a safety copy of the current data, refuses archives
 * without veri.db, and drops entries outside the known folders. Cleanup keeps files by count and
 * by month, and OtomatikYedekleyici applies settings, change checks, a one-at-a-time guard and
 * error reporting. Most tests build their own TestOrtami, so each starts with fresh folders and
 * settings.
 */
using System.IO.Compression;

namespace ALMERO.Veri.Tests;

public class YedekTestleri
{
    [Fact]
    public void YedekAl_ZipVeriMedyaBelgelerVeIkinciKonum()
    {
        using var o = new TestOrtami();
        var app = o.App;
        app.Kaydet("musteri", new Kayit { ["ad"] = "Ali Veli" });
        File.WriteAllText(Path.Combine(app.Yollar.MedyaKlasoru, "a.txt"), "medya");
        Directory.CreateDirectory(Path.Combine(app.Yollar.BelgelerKlasoru, "alt"));
        File.WriteAllText(Path.Combine(app.Yollar.BelgelerKlasoru, "alt", "b.txt"), "belge");
        var ikinci = Path.Combine(o.Klasor, "bulut");
        app.AyarYaz("yedek_ikinci_konum", ikinci);

        // The label given to YedekAl appears in the zip file name after an underscore.
        var s = app.Yedekleme.YedekAl("elle deneme");

        Assert.Contains("_elle deneme", Path.GetFileName(s.DosyaYolu));
        using var zip = ZipFile.OpenRead(s.DosyaYolu);
        Assert.NotNull(zip.GetEntry("Medya/a.txt"));
        Assert.NotNull(zip.GetEntry("Belgeler/alt/b.txt"));
        Assert.NotNull(zip.GetEntry("yedek-bilgisi.txt"));
        var db = Path.Combine(o.Klasor, "kopya.db");
        // The archived database is extracted and opened on its own to show that it is a readable
        // copy holding the saved record.
        zip.GetEntry("veri.db")!.ExtractToFile(db);
        using (var kopya = new Db(db))
            Assert.Equal("Ali Veli", kopya.DegerMetin("SELECT ad FROM musteri"));
        // The second copy goes into the IkinciKonumKlasoru subfolder under the configured path and
        // keeps the zip's file name.
        Assert.Equal(Path.Combine(ikinci, app.Yedekleme.IkinciKonumKlasoru, Path.GetFileName(s.DosyaYolu)), s.IkinciKonumYolu);
        Assert.True(File.Exists(s.IkinciKonumYolu));
        Assert.NotNull(app.Ayar("son_yedek"));
        Assert.NotNull(app.Yedekleme.SonYedekZamani());
        Assert.Equal("yedek", app.SonIslemler(1)[0]["islem"]);
    }

    [Fact]
    public void GeriYukle_KayitlarVeDosyalarGeriGelirUygulamaCalisir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var id = app.Kaydet("musteri", new Kayit { ["ad"] = "Eski Ad" });
        var medya = Path.Combine(app.Yollar.MedyaKlasoru, "a.txt");
        File.WriteAllText(medya, "ilk");
        // This backup holds only "Eski Ad" and the first media text, so everything changed after
        // it should be undone by the restore.
        var zip = app.Yedekleme.YedekAl().DosyaYolu;

        app.Kaydet("musteri", new Kayit { ["ad"] = "Yeni Ad" }, id);
        app.Kaydet("musteri", new Kayit { ["ad"] = "Sonra Eklenen" });
        File.WriteAllText(medya, "degisti");

        app.Yedekleme.GeriYukle(zip);

        Assert.Equal(new[] { "Eski Ad" }, app.Listele("musteri").Select(k => k.Metin("ad")));
        Assert.Equal("ilk", File.ReadAllText(medya));
        // Before overwriting, the restore saves the current database in the backup folder, and
        // that copy still has both records made after the backup.
        var koruma = Directory.GetFiles(app.Yollar.YedekKlasoru, "geri-yukleme-oncesi_*.db").Single();
        using (var once = new Db(koruma))
            Assert.Equal(2, once.DegerTam("SELECT COUNT(*) FROM musteri"));
        // A save after the restore shows the application keeps working on the restored database.
        app.Kaydet("musteri", new Kayit { ["ad"] = "Geri Yükleme Sonrası" });
        Assert.Equal(2, app.Say("musteri"));
        Assert.Equal("geri_yukle", app.SonIslemler(2)[1]["islem"]);
    }

    [Fact]
    public void GeriYukle_VeriDbYoksaReddedilirKacanGirdilerYazilmaz()
    {
        using var o = new TestOrtami();
        var app = o.App;
        app.Kaydet("musteri", new Kayit { ["ad"] = "Ali Veli" });
        var yabanci = Path.Combine(o.Klasor, "yabanci.zip");
        using (var z = ZipFile.Open(yabanci, ZipArchiveMode.Create))
            z.CreateEntry("Medya/yabanci.txt");
        // An archive without veri.db is refused before anything is written, leaving no media file,
        // no safety copy and unchanged data.
        Assert.Throws<Hata>(() => app.Yedekleme.GeriYukle(yabanci));
        Assert.False(File.Exists(Path.Combine(app.Yollar.MedyaKlasoru, "yabanci.txt")));
        Assert.Empty(Directory.GetFiles(app.Yollar.YedekKlasoru));
        Assert.Equal(1, app.Say("musteri"));

        var zip = app.Yedekleme.YedekAl().DosyaYolu;
        var ad = Guid.NewGuid().ToString("N");
        // Update mode adds crafted entries: one climbing out of Medya with "..", one under an
        // unknown top folder, one at the zip root, and one valid nested media file.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
            foreach (var g in new[] { "Medya/../../" + ad, "Diger/x.txt", "kok.txt", "Medya/alt/iyi.txt" })
                using (var w = new StreamWriter(z.CreateEntry(g).Open())) w.Write("x");
        app.Yedekleme.GeriYukle(zip);

        // Only the valid Medya entry is written, and the restore still brings back the single
        // saved record.
        Assert.True(File.Exists(Path.Combine(app.Yollar.MedyaKlasoru, "alt", "iyi.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), ad)));
        Assert.False(File.Exists(Path.Combine(o.Klasor, "kok.txt")));
        Assert.False(Directory.Exists(Path.Combine(o.Klasor, "Diger")));
        Assert.Equal(1, app.Say("musteri"));
    }

    [Fact]
    public void Temizle_SayiylaEnYenilerVeSon12AyinIlkiKalir()
    {
        using var o = new TestOrtami();
        var klasor = o.App.Yollar.YedekKlasoru;
        // The helper creates an empty backup with a chosen modification time, because cleanup goes
        // by last write time, and it returns the file name.
        string Dosya(string ad, DateTime t)
        {
            var yol = Path.Combine(klasor, "yedek_" + ad + ".zip");
            File.WriteAllText(yol, "");
            File.SetLastWriteTime(yol, t);
            return "yedek_" + ad + ".zip";
        }
        // Traced: kapanis counts as automatic, so the two newest automatic files are a and b, and
        // the newest manual one is d. e and f are the first of May and April 2024, and ay10 to ay1
        // are the first of the ten months before. That fills twelve months, so c, g and ay0 go,
        // which gives the count of 3. Yedekler lists the newest first.
        var kalan = new List<string>
        {
            Dosya("a_otomatik", new(2024, 5, 20)), Dosya("b_kapanis", new(2024, 5, 19)), Dosya("d", new(2024, 5, 3)),
            Dosya("e", new(2024, 5, 1)), Dosya("f_otomatik", new(2024, 4, 10)),
        };
        Dosya("c_otomatik", new(2024, 5, 18));
        Dosya("g_otomatik", new(2024, 4, 15));
        for (var ay = 10; ay >= 0; ay--)
        {
            var ad = Dosya("ay" + ay, new DateTime(2023, 5, 5).AddMonths(ay));
            if (ay > 0) kalan.Add(ad);
        }

        Assert.Equal(3, o.App.Yedekleme.Temizle(otomatikAdet: 2, elleAdet: 1));
        Assert.Equal(kalan, o.App.Yedekleme.Yedekler().Select(f => f.Name));
    }

    [Fact]
    public void DenetleAsync_AcikAralikGecmisVeDegisiklikVarsaYedekAlir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var y = new OtomatikYedekleyici(app);
        // Gives a round-trip timestamp the given number of hours in the past.
        string Once(double saat) => DateTime.Now.AddHours(-saat).ToString("o");

        Assert.True(app.Yedekleme.SonYedektenBeriDegisiklikVar());
        // With automatic backup turned off, nothing is taken even though changes exist.
        app.AyarYaz("yedek_otomatik", "0");
        y.DenetleAsync().GetAwaiter().GetResult();
        Assert.Empty(app.Yedekleme.Yedekler());

        app.AyarYaz("yedek_otomatik", "1");
        // Twenty-three hours since the last automatic backup is still too soon.
        app.AyarYaz("son_otomatik_yedek", Once(23));
        y.DenetleAsync().GetAwaiter().GetResult();
        Assert.Empty(app.Yedekleme.Yedekler());

        app.Yedekleme.YedekAl();
        // Twenty-five hours have passed, but nothing has changed since the manual backup, so no
        // new file appears.
        app.AyarYaz("son_otomatik_yedek", Once(25));
        Assert.False(app.Yedekleme.SonYedektenBeriDegisiklikVar());
        y.DenetleAsync().GetAwaiter().GetResult();
        Assert.Single(app.Yedekleme.Yedekler());

        // The last backup time is set six minutes back so the next save counts as a change after
        // it.
        app.AyarYaz("son_yedek_zamani", Once(0.1));
        app.Kaydet("musteri", new Kayit { ["ad"] = "Ali Veli" });
        Assert.True(app.Yedekleme.SonYedektenBeriDegisiklikVar());
        y.DenetleAsync().GetAwaiter().GetResult();
        Assert.EndsWith("_otomatik.zip", app.Yedekleme.Yedekler()[0].Name);
        Assert.True(DateTime.Parse(app.Ayar("son_otomatik_yedek")!) > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void SimdiAlAsync_SurerkenIkincisiniReddeder()
    {
        using var o = new TestOrtami();
        var y = new OtomatikYedekleyici(o.App);
        Task<YedekSonucu?> ilk;
        // While this scope is open, the first backup cannot finish, so a second request made
        // meanwhile returns null instead of waiting.
        using (o.App.DisaAktarimKapsami())
        {
            ilk = y.SimdiAlAsync("elle");
            Assert.True(y.Calisiyor);
            Assert.Null(y.SimdiAlAsync("elle").GetAwaiter().GetResult());
        }
        // Closing the scope lets the first backup complete, and the guard is released.
        Assert.NotNull(ilk.GetAwaiter().GetResult());
        Assert.False(y.Calisiyor);
        Assert.Single(o.App.Yedekleme.Yedekler());
    }

    [Fact]
    public void KapanistaAl_AyaraVeDegisikligeBakar()
    {
        using var o = new TestOrtami();
        var y = new OtomatikYedekleyici(o.App);
        o.App.AyarYaz("yedek_kapanista", "0");
        y.KapanistaAl();
        Assert.Empty(o.App.Yedekleme.Yedekler());
        o.App.AyarYaz("yedek_kapanista", "1");
        y.KapanistaAl();
        // The second call sees no change since the first, so only one _kapanis file exists.
        y.KapanistaAl();
        Assert.EndsWith("_kapanis.zip", Assert.Single(o.App.Yedekleme.Yedekler()).Name);
    }

    [Fact]
    public void Hatalar_IkinciKonumSonuctaYedekHatasiSonHatadaVeGunlukte()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var y = new OtomatikYedekleyici(app);
        var dosya = Path.Combine(o.Klasor, "dosya");
        File.WriteAllText(dosya, "");
        // An existing file as second location makes the copy fail. The main backup still succeeds,
        // and the failure shows in the result, SonHata and the log summary.
        app.AyarYaz("yedek_ikinci_konum", dosya);
        var s = y.SimdiAlAsync("elle").GetAwaiter().GetResult()!;
        Assert.True(File.Exists(s.DosyaYolu));
        Assert.Null(s.IkinciKonumYolu);
        Assert.NotNull(s.IkinciKonumHatasi);
        Assert.StartsWith("İkinci konuma kopyalanamadı", y.SonHata);
        Assert.Contains("ikinci konum hatası", app.SonIslemler(1)[0].Metin("ozet"));

        Directory.Delete(app.Yollar.YedekKlasoru, true);
        // A file in place of the backup folder makes the backup itself fail. SimdiAlAsync returns
        // null instead of throwing and writes the error to the log file.
        File.WriteAllText(app.Yollar.YedekKlasoru, "");
        Assert.Null(y.SimdiAlAsync("elle").GetAwaiter().GetResult());
        Assert.NotNull(y.SonHata);
        Assert.Contains("Otomatik yedek alınamadı", File.ReadAllText(app.Yollar.GunlukDosyasi));
    }

    [Fact]
    public void BulutKlasorleri_VarOlanOneDriveOnerilir()
    {
        var klasor = Directory.CreateTempSubdirectory().FullName;
        // The environment variable is process-wide, so its earlier value is put back in finally.
        var eski = Environment.GetEnvironmentVariable("OneDrive");
        try
        {
            Environment.SetEnvironmentVariable("OneDrive", klasor);
            Assert.Contains(("OneDrive", klasor), Yedekleme.BulutKlasorleri());
            // Once the folder is gone, it is no longer suggested.
            Directory.Delete(klasor);
            Assert.DoesNotContain(Yedekleme.BulutKlasorleri(), b => b.Yol == klasor);
        }
        finally { Environment.SetEnvironmentVariable("OneDrive", eski); }
    }
}
