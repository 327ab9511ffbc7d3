/*
 * Tests the identity and access layer of the app. This covers first-time setup, login and logout
 * with their log rows, lockout after repeated failures and the upgrade of older password hashes.
 * It also covers user creation and its rules, profile changes, password reset, role-based entity
 * permissions, and per-field visibility and edit rights. Most tests start from a TestOrtami that
 * is already set up with the administrator logged in; the administrator can log in again as
 * "yonetici" with TestOrtami.Sifre, and Cikis is used to reach the logged-out paths. Giris returns
 * null on success and an error message otherwise. Validation failures arrive as DogrulamaHatasi,
 * with messages keyed by field.
 */
using System.Security.Cryptography;
using ClosedXML.Excel;

namespace ALMERO.Veri.Tests;

public class KimlikTestleri
{
    /// <summary>Rol kısıtlı alanlar, varsayılan izin ve kalemli varlık içeren küçük tanım.</summary>
    private const string Tanim = """
    {
      "ad": "Deneme", "varsayilan_izin": "oku",
      "roller": { "personel": "Personel" },
      "varliklar": {
        "kisi": {
          "izinler": { "personel": "yaz" }, "gorunum": "ad",
          "alanlar": {
            "ad": { "tip": "metin", "zorunlu": true },
            "tckn": { "tip": "tckn", "gorur_roller": ["yonetici"] },
            "not": { "tip": "metin", "duzenler_roller": ["yonetici"] }
          }
        },
        "urun": { "alanlar": { "ad": { "tip": "metin" } } },
        "kasa": { "izinler": { "personel": "yok" }, "alanlar": { "ad": { "tip": "metin" } } },
        "siparis": {
          "izinler": { "personel": "tam" },
          "alanlar": { "no": { "tip": "metin" } },
          "kalemler": { "varlik": "siparis_kalem", "alan": "siparis_id" }
        },
        "siparis_kalem": { "alanlar": { "siparis_id": { "tip": "iliski", "varlik": "siparis" }, "ad": { "tip": "metin" } } }
      }
    }
    """;

    /// <summary>
    /// An 11-digit value that the tckn field accepts on save. The privacy test checks that a
    /// personel user never sees it unmasked.
    /// </summary>
    private const string Tckn = "10000000146";

    /// <summary>
    /// Runs a scalar SQL query with positional parameters against the app database and returns the
    /// result as a long.
    /// </summary>
    private static long Say(Uygulama app, string sql, params object?[] p) => app.Db.DegerTam(sql, p);

    /// <summary>
    /// Creates a personel user whose email is the user name at ornek.com and whose password is
    /// Personel123, and returns the new id.
    /// </summary>
    private static long PersonelEkle(Uygulama app, string kadi = "ali")
        => app.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = "Ali Veli", KullaniciAdi = kadi, Eposta = kadi + "@ornek.com", Sifre = "Personel123", Rol = "personel" });

    // --- İş 3: kurulum ve örnek veri

    [Fact]
    public void Kur_HataliBilgiHicbirSeyOlusturmazBasariliKurulumYoneticiyiAcar()
    {
        // baslangic counts runs of the start hook, and the demo hook adds one urun. kur: false
        // leaves the environment not yet set up so that Kur itself can be tested.
        var baslangic = 0;
        using var o = new TestOrtami(Tanim, d => d.Baslangic(_ => baslangic++).Demo(a => a.Kaydet("urun", new Kayit { ["ad"] = "Örnek" })), kur: false);
        var app = o.App;

        // A short password and a blank admin name are each rejected with a field-keyed error.
        var zayif = Assert.Throws<DogrulamaHatasi>(() => app.Kur(new KurulumBilgisi { Firma = "F", YoneticiAd = "Y", Sifre = "kisa" }));
        Assert.Contains("sifre", zayif.Hatalar.Keys);
        var adsiz = Assert.Throws<DogrulamaHatasi>(() => app.Kur(new KurulumBilgisi { Firma = "F", YoneticiAd = " ", Sifre = TestOrtami.Sifre }));
        Assert.Contains("yonetici_ad", adsiz.Hatalar.Keys);
        // The failed setups created no user and no firma_adi setting, and they did not run the
        // start hook.
        Assert.Equal(0, Say(app, "SELECT COUNT(*) FROM sistem_kullanici"));
        Assert.Null(app.Ayar("firma_adi"));
        Assert.Equal(0, baslangic);

        // A successful setup logs the admin in, stores the firm name and runs the start hook once.
        // The demo hook does not run, so there is no urun yet.
        app.Kur(new KurulumBilgisi { Firma = "Deneme Ltd", YoneticiAd = "Yönetici", Sifre = TestOrtami.Sifre });
        Assert.True(app.Kimlik.Yonetici);
        Assert.Equal("Deneme Ltd", app.Firma.Ad);
        Assert.Equal(1, baslangic);
        Assert.Equal(0, app.Say("urun"));
        // İlk kurulum bir kez yapılır; ikinci çağrı başlangıç işini yeniden çalıştırmaz.
        Assert.Throws<Hata>(() => app.Kur(new KurulumBilgisi { Firma = "Başka", YoneticiAd = "Başka", Sifre = TestOrtami.Sifre }));
        Assert.Equal(1, baslangic);

        app.Kimlik.Cikis();
        // The installed admin can log in as "yonetici" with the setup password.
        Assert.Null(app.Kimlik.Giris("yonetici", TestOrtami.Sifre));
        // DemoYukle runs the demo hook later, on demand.
        app.DemoYukle();
        Assert.Equal(1, app.Say("urun"));
    }

    [Fact]
    public void Kur_DemoIstenirseOrnekVeriYuklenir()
    {
        // demo: true loads the sample data at setup, giving musteri and fatura records in the
        // definition this environment uses.
        using var o = new TestOrtami(demo: true);
        Assert.True(o.App.Say("musteri") > 0);
        Assert.True(o.App.Say("fatura") > 0);
    }

    // --- İş 4: giriş, çıkış, kilitlenme

    [Fact]
    public void Giris_DogruSifreOturumAcarYanlisSifreDenemeSayarCikisKaydedilir()
    {
        using var o = new TestOrtami();
        var k = o.App.Kimlik;
        // Logging out ends the session and writes one 'cikis' row to sistem_kayit.
        k.Cikis();
        Assert.False(k.Girisli);
        Assert.Equal(1, Say(o.App, "SELECT COUNT(*) FROM sistem_kayit WHERE islem = 'cikis'"));

        // A wrong password returns the generic message and records a failed attempt under the
        // typed name, which is stored in the eposta column.
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", k.Giris("yonetici", "Yanlis1234"));
        Assert.False(k.Girisli);
        Assert.Equal(1, Say(o.App, "SELECT COUNT(*) FROM sistem_giris_deneme WHERE eposta = 'yonetici'"));

        // Surrounding spaces and capital letters in the login name are ignored.
        Assert.Null(k.Giris(" Yonetici ", TestOrtami.Sifre));
        Assert.Equal("Yönetici Kişi", k.KullaniciAdSoyad);
        // A successful login sets son_giris, logs one 'giris' row for the user and clears the
        // failed attempts.
        Assert.False(string.IsNullOrEmpty(k.Kullanici!.MetinVeyaNull("son_giris")));
        Assert.Equal(1, Say(o.App, "SELECT COUNT(*) FROM sistem_kayit WHERE islem = 'giris' AND kullanici_id = ?", k.KullaniciId));
        Assert.Equal(0, Say(o.App, "SELECT COUNT(*) FROM sistem_giris_deneme"));
    }

    [Fact]
    public void Giris_SekizHatadanSonraPencereBoyuncaKilitlenir()
    {
        using var o = new TestOrtami();
        var k = o.App.Kimlik;
        k.Cikis();
        // The clock is fixed separately in each block: DenemeSiniri failures at t0, the correct
        // password 14 minutes later, then again after DenemeSuresiDakika + 1 minutes.
        var t0 = new DateTime(2030, 3, 1, 10, 0, 0);
        using (Saat.Sabitle(t0))
        {
            for (var i = 0; i < Kimlik.DenemeSiniri; i++) Assert.NotNull(k.Giris("yonetici", "Yanlis1234"));
        }
        using (Saat.Sabitle(t0.AddMinutes(14)))
        {
            // Inside the window even the right password is refused; this check relies on the
            // window being longer than 14 minutes.
            Assert.StartsWith("Çok fazla hatalı deneme", k.Giris("yonetici", TestOrtami.Sifre));
            Assert.False(k.Girisli);
        }
        using (Saat.Sabitle(t0.AddMinutes(Kimlik.DenemeSuresiDakika + 1)))
        {
            // Once the window has passed, the earlier failures no longer block the login.
            Assert.Null(k.Giris("yonetici", TestOrtami.Sifre));
        }
    }

    [Fact]
    public void Giris_PasifKullaniciReddedilirEskiOzetYenidenOzetlenir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var id = PersonelEkle(app);
        app.Kimlik.Cikis();

        // Eski tur sayısıyla (1000) özetlenmiş şifre: doğrulanır ve başarılı girişte güncel özete çevrilir.
        var tuz = RandomNumberGenerator.GetBytes(16);
        // The stored format is algorithm$iterations$salt$hash, with the salt and the 32-byte
        // PBKDF2-SHA256 output Base64-encoded.
        var eski = "pbkdf2-sha256$1000$" + Convert.ToBase64String(tuz) + "$"
            + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("Eski1234", tuz, 1000, HashAlgorithmName.SHA256, 32));
        app.Db.Guncelle("sistem_kullanici", new Kayit { ["sifre"] = eski }, id);
        // The login succeeds, and the stored hash is rewritten with 120000 iterations, which still
        // verify the same password.
        Assert.Null(app.Kimlik.Giris("ali", "Eski1234"));
        var yeni = app.Db.Deger("SELECT sifre FROM sistem_kullanici WHERE id = ?", id).Metin();
        Assert.StartsWith("pbkdf2-sha256$120000$", yeni);
        Assert.True(Kimlik.SifreDogrula("Eski1234", yeni));

        app.Kimlik.Cikis();
        // With aktif set to 0, the right password is refused with the inactive-account message;
        // the email also works as the login name.
        app.Db.Guncelle("sistem_kullanici", new Kayit { ["aktif"] = 0L }, id);
        Assert.Equal("Bu kullanıcı hesabı pasif durumda. Yöneticinize başvurun.", app.Kimlik.Giris("ali@ornek.com", "Eski1234"));
        Assert.False(app.Kimlik.Girisli);
    }

    // --- İş 5: kullanıcılar

    [Fact]
    public void KullaniciKaydet_YeniKullaniciListelenirVeGirisYapar()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var id = PersonelEkle(app);
        // The user list includes the new user, but without the sifre column.
        var satir = Assert.Single(app.Kimlik.TumKullanicilar(), k => k.Id == id);
        Assert.False(satir.ContainsKey("sifre"));
        Assert.Equal("Personel", app.Kimlik.RolAdi(satir.Metin("rol")));
        Assert.Equal("Ali Veli", app.KullaniciAdi(id));
        // fatura_kalem is not in this test's definition but in the default one, where personel has
        // oku on it.
        Assert.Equal("oku", app.Kimlik.RolSeviyesi("personel", "fatura_kalem"));

        // The user name becomes "can" and the email is stored in lower case.
        var can = app.KullaniciOlustur("Can Er", "Can@Ornek.com", "Can12345", "personel");
        Assert.Equal(("can", "can@ornek.com"), (app.Kimlik.KullaniciSatiri(can)!.Metin("kullanici_adi"), app.Kimlik.KullaniciSatiri(can)!.Metin("eposta")));

        app.Kimlik.Cikis();
        // Login works with either the email or the user name and sets the session role.
        Assert.Null(app.Kimlik.Giris("ali@ornek.com", "Personel123"));
        Assert.Equal("personel", app.Kimlik.Rol);
        Assert.Null(app.Kimlik.Giris("can", "Can12345"));
    }

    [Fact]
    public void KullaniciKaydet_KurallariDenetler()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var k = app.Kimlik;
        PersonelEkle(app);
        // Runs a save that is expected to fail and returns its field errors; Hatalar returns only
        // the keys, in the order they are reported.
        Dictionary<string, string> Hata(KullaniciBilgisi b, long? id = null) => Assert.Throws<DogrulamaHatasi>(() => k.KullaniciKaydet(b, id)).Hatalar;
        string[] Hatalar(KullaniciBilgisi b) => Hata(b).Keys.ToArray();

        // The user name and email both collide with ali, and the email check ignores case. Both
        // keys come back, user name first.
        Assert.Equal(["kullanici_adi", "eposta"], Hatalar(new() { Ad = "B", KullaniciAdi = "ali", Eposta = "ALI@ornek.com", Sifre = "Sifre1234", Rol = "personel" }));
        // Only the unknown role is reported; leaving out the email is not an error.
        Assert.Equal(["rol"], Hatalar(new() { Ad = "B", KullaniciAdi = "bora", Sifre = "Sifre1234", Rol = "mudur" }));
        // A password with no digits is rejected.
        Assert.Equal(["sifre"], Hatalar(new() { Ad = "B", KullaniciAdi = "bora", Sifre = "sadeceharf", Rol = "personel" }));

        // While logged in, the admin cannot demote their own account or make it inactive; the
        // error is reported on rol.
        var ben = k.KullaniciId!.Value;
        Assert.StartsWith("Kendi yönetici", Hata(new() { Ad = "Y", KullaniciAdi = "yonetici", Rol = "personel" }, ben)["rol"]);
        Assert.StartsWith("Kendi yönetici", Hata(new() { Ad = "Y", KullaniciAdi = "yonetici", Rol = "yonetici", Aktif = false }, ben)["rol"]);

        // After logout the self check no longer applies, but the last-admin rule still refuses the
        // demotion, and the role stays unchanged.
        k.Cikis();
        Assert.Equal("Son yöneticinin yetkisi kaldırılamaz.", Hata(new() { Ad = "Y", KullaniciAdi = "yonetici", Rol = "personel" }, ben)["rol"]);
        Assert.Equal("yonetici", k.KullaniciSatiri(ben)!.Metin("rol"));
    }

    [Fact]
    public void KullaniciSil_KendiniVeSonYoneticiyiSilmez()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var k = app.Kimlik;
        var ben = k.KullaniciId!.Value;
        var ali = PersonelEkle(app);
        // A user cannot delete their own account.
        Assert.Throws<Hata>(() => k.KullaniciSil(ben));
        k.KullaniciSil(ali);
        Assert.Null(k.KullaniciSatiri(ali));
        // Pasif yönetici son yönetici değildir: etkin yönetici (ben) kalırken silinebilir.
        var eski = k.KullaniciKaydet(new KullaniciBilgisi { Ad = "Eski Yönetici", KullaniciAdi = "eski", Sifre = "Eski12345", Aktif = false });
        k.KullaniciSil(eski);
        Assert.Null(k.KullaniciSatiri(eski));

        k.Cikis();
        // Logged out, the self check does not apply, yet the only active admin is still protected
        // from deletion.
        Assert.Equal("Son yönetici silinemez.", Assert.Throws<Hata>(() => k.KullaniciSil(ben)).Message);
        Assert.NotNull(k.KullaniciSatiri(ben));
    }

    [Fact]
    public void ProfilGuncelle_SifreIcinMevcutSifreGerekir()
    {
        using var o = new TestOrtami();
        var k = o.App.Kimlik;
        // A wrong current password fails with a mevcut error, and nothing changes, not even the
        // name.
        var h = Assert.Throws<DogrulamaHatasi>(() => k.ProfilGuncelle("Yeni Ad", null, "Yanlis1234", "Yeni12345", "Yeni12345"));
        Assert.Contains("mevcut", h.Hatalar.Keys);
        Assert.Equal("Yönetici Kişi", k.KullaniciAdSoyad);

        // With the right current password, both the name and the password change: afterwards the
        // old password fails and the new one works.
        k.ProfilGuncelle("Yeni Ad", null, TestOrtami.Sifre, "Yeni12345", "Yeni12345");
        Assert.Equal("Yeni Ad", k.KullaniciAdSoyad);
        k.Cikis();
        Assert.NotNull(k.Giris("yonetici", TestOrtami.Sifre));
        Assert.Null(k.Giris("yonetici", "Yeni12345"));
    }

    [Fact]
    public void SifreSifirla_HesabiAcarVeDenemeleriSiler()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var id = PersonelEkle(app);
        // The account is made inactive and given DenemeSiniri failed logins.
        app.Db.Guncelle("sistem_kullanici", new Kayit { ["aktif"] = 0L }, id);
        app.Kimlik.Cikis();
        for (var i = 0; i < Kimlik.DenemeSiniri; i++) app.Kimlik.Giris("ali", "Yanlis1234");

        // Resetting by email reactivates the account and clears the failures, so the new password
        // logs in at once.
        app.Kimlik.SifreSifirla("ali@ornek.com", "Sifirla123");
        Assert.Equal(1, app.Kimlik.KullaniciSatiri(id)!.Tam("aktif"));
        Assert.Null(app.Kimlik.Giris("ali", "Sifirla123"));
    }

    // --- İş 6: yetkiler ve alan gizliliği

    [Fact]
    public void Izin_RolDuzeyiVarsayilanKalemVeOturumsuzKip()
    {
        using var o = new TestOrtami(Tanim);
        var app = o.App;
        var k = app.Kimlik;
        // Records are created as the admin, who may delete even from kasa, where personel has yok.
        var kasa = app.Kaydet("kasa", new Kayit { ["ad"] = "Ana kasa" });
        var kisi = app.Kaydet("kisi", new Kayit { ["ad"] = "Ayşe" });
        Assert.True(k.Izin("kasa", "sil"));

        // OturumAc switches the session to the new personel user.
        k.OturumAc(PersonelEkle(app));
        // yaz on kisi does not include sil. urun has no rule for personel and falls back to
        // varsayilan_izin oku. siparis_kalem has no rule either and takes tam from its parent
        // siparis. An unknown entity is denied.
        Assert.True(k.Izin("kisi", "yaz"));
        Assert.False(k.Izin("kisi", "sil"));
        Assert.True(k.Izin("urun"));
        Assert.False(k.Izin("urun", "yaz"));
        Assert.True(k.Izin("siparis_kalem", "sil"));
        Assert.False(k.Izin("tanimsiz"));
        // Record access follows the entity permission: allowed on kisi, denied on kasa.
        Assert.True(k.KayitErisimi("kisi", kisi));
        Assert.False(k.KayitErisimi("kasa", kasa));
        // SistemOlarak runs the check as the system and returns its result, which passes even for
        // kasa.
        Assert.True(k.SistemOlarak(() => k.Izin("kasa", "sil")));
        Assert.True(k.RolIzinli(["personel"]));
        Assert.False(k.RolIzinli(["yonetici"]));
        // An empty role list admits any logged-in user.
        Assert.True(k.RolIzinli([]));

        // Logged out in TestOrtami, entity checks pass, but an empty role list is denied when
        // there is no user.
        k.Cikis();
        Assert.True(k.Izin("kasa", "sil"));
        Assert.False(k.RolIzinli([]));

        var klasor = Path.Combine(Path.GetTempPath(), "almero_test_" + Guid.NewGuid().ToString("N")[..12]);
        // An app built directly, without TestOrtami and without setup, denies reading urun when no
        // one is logged in.
        using (var gercek = new Uygulama(TanimYukleyici.Yukle(Tanim), new Davranis(), new VeriYollari(klasor)))
        {
            Assert.False(gercek.Kimlik.Izin("urun"));
        }
        // Pooled SQLite connections can keep the database file open; clearing them lets the folder
        // be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(klasor, true);
    }

    [Fact]
    public void AlanGizliligi_ListeDetayExcelMaskeliFormDegistiremez()
    {
        using var o = new TestOrtami(Tanim);
        var app = o.App;
        var k = app.Kimlik;
        var id = app.Kaydet("kisi", new Kayit { ["ad"] = "Ayşe", ["tckn"] = Tckn, ["not"] = "ilk" });
        var t = app.Varlik("kisi");
        var tckn = t.Alanlar["tckn"];
        var not = t.Alanlar["not"];
        // As admin, the tckn value is still shown in full.
        Assert.Equal(Tckn, Alan.Goster(tckn, Tckn, app));

        k.OturumAc(PersonelEkle(app));
        // For personel, tckn is hidden and not editable on an existing record but editable on a
        // new one. not is visible but not editable, even on a new record.
        Assert.False(k.AlaniGorur(tckn));
        Assert.False(k.AlaniDuzenler(tckn));
        Assert.True(k.AlaniDuzenler(tckn, yeniKayit: true));
        Assert.True(k.AlaniGorur(not));
        Assert.False(k.AlaniDuzenler(not, yeniKayit: true));
        var maske = Alan.Maskele(tckn, Tckn);
        Assert.True(Alan.MaskeliMi(maske));

        // The list row, passed through Goster, yields the same mask.
        var satir = Assert.Single(app.Motor.ListeSorgula("kisi").Kayitlar);
        Assert.Equal(maske, Alan.Goster(tckn, satir["tckn"], app, satir));

        var detay = app.Motor.Detay("kisi", id).Bolumler.SelectMany(b => b.Alanlar).Single(a => a.Alan.Anahtar == "tckn");
        // The detail view shows the mask as text and carries no raw value.
        Assert.Equal(maske, detay.Metin);
        Assert.Null(detay.Deger);

        var dosya = Path.Combine(o.Klasor, "kisi.xlsx");
        // The Excel export writes the mask and never the raw number.
        app.Excel.ListeAktar("kisi", dosya);
        using (var wb = new XLWorkbook(dosya))
        {
            var hucreler = wb.Worksheet(1).CellsUsed().Select(c => c.GetString()).ToList();
            Assert.Contains(maske, hucreler);
            Assert.DoesNotContain(Tckn, hucreler);
        }

        // A personel form save changes ad but leaves tckn and not at their stored values instead
        // of failing.
        app.Motor.FormKaydet("kisi", id, new Kayit { ["ad"] = "Ayşe Y", ["tckn"] = "11111111110", ["not"] = "değişti" });
        var kayit = app.Bul("kisi", id)!;
        Assert.Equal(["Ayşe Y", Tckn, "ilk"], new[] { kayit.Metin("ad"), kayit.Metin("tckn"), kayit.Metin("not") });
    }
}
