/*
 * Drives the mail module against SmtpDinleyici, a local SMTP listener whose Iletiler and Baglanti
 * show what actually reached it. It covers multipart sends, stored settings with an encrypted
 * password and configuration problems. It also covers classified failures with the password
 * hidden, STARTTLS and SSL, background notifications for new records, and the daily summary.
 * Results are read back from GonderimKayitlari, which lists the newest entry first.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace ALMERO.Veri.Tests;

public class EPostaTestleri
{
    /// <summary>
    /// talep turns on bildir and gives vade a seven-day reminder with its own label. not has
    /// neither, so it serves as the entity that must not trigger mail.
    /// </summary>
    private const string Json = """
        {"ad":"Posta Deneme","varliklar":{
          "talep":{"baslik":"Talepler","tekil":"Talep","gorunum":"konu","bildir":true,"alanlar":{
            "konu":{"tip":"metin"},"aciklama":{"tip":"uzunmetin","etiket":"Açıklama"},
            "vade":{"tip":"tarih","hatirlat":7,"hatirlat_etiketi":"Talep vadesi"}}},
          "not":{"baslik":"Notlar","tekil":"Not","alanlar":{"metin":{"tip":"metin"}}}}}
        """;

    /// <summary>
    /// Points the settings at the listener's loopback port. It fills the user name and password
    /// only when the listener demands authentication.
    /// </summary>
    private static PostaAyarlari Ayar(SmtpDinleyici d, string guvenlik = "yok") => new()
    {
        Sunucu = "127.0.0.1", Port = d.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Guvenlik = guvenlik, Gonderen = "bildirim@firma.test", Alicilar = "mudur@firma.test",
        Kullanici = d.Auth is null ? "" : d.Kullanici, Sifre = d.Auth is null ? "" : d.Sifre
    };

    /// <summary>
    /// Returns the Turkish text that SmtpHatasi gives for an error type, so the tests compare
    /// against it instead of repeating it.
    /// </summary>
    private static string Aciklama(SmtpHataTuru t) => new SmtpHatasi(t, "").TurkceAciklama;

    /// <summary>Gelen iletinin base64 parçaları, içerik türüne göre çözülmüş.</summary>
    private static Dictionary<string, byte[]> Parcalar(string veri) => Regex.Matches(veri,
            @"Content-Type: ([^;\r\n]+)[^\r\n]*\r\n(?:[^\r\n]+\r\n)*?Content-Transfer-Encoding: base64\r\n\r\n([A-Za-z0-9+/=\r\n]+)")
        .ToDictionary(m => m.Groups[1].Value, m => Convert.FromBase64String(m.Groups[2].Value.Replace("\r\n", "")));

    /// <summary>
    /// Returns the decoded body of the part with the given content type. Parcalar keys parts by
    /// type alone, so each type may occur only once per message.
    /// </summary>
    private static string Metin(SmtpDinleyici.Ileti i, string tur) => Encoding.UTF8.GetString(Parcalar(i.Veri)[tur]);

    [Fact]
    public void Gonder_DinleyiciyeUlasirGunlugeYazilir()
    {
        using var o = new TestOrtami(Json);
        var p = o.App.Posta;
        // Runs once without authentication and once for each advertised mechanism list, each time
        // with a new listener.
        foreach (var auth in new string?[] { null, "PLAIN LOGIN", "LOGIN" })
        {
            using var d = new SmtpDinleyici(auth);
            byte[] pdf = [37, 80, 68, 70, 0, 255];
            // The recipient text mixes one valid address with an invalid token. Only the valid
            // address may reach the envelope, and the send still succeeds.
            var r = p.Gonder("mudur@firma.test; yanlis", "Aylık özet ğüş", "<p>Merhaba <b>dünya</b></p>", "rapor", Ayar(d),
                [new PostaEki("rapor.pdf", pdf, "application/pdf")]);

            Assert.Equal(new PostaSonucu(true, "gonderildi", null), r);
            var i = Assert.Single(d.Iletiler);
            // When several mechanisms are advertised, the first one is used. Without
            // authentication, Yontem stays null.
            Assert.Equal(auth?.Split(' ')[0], i.Yontem);
            Assert.Equal("bildirim@firma.test", i.Gonderen);
            Assert.Equal(["mudur@firma.test"], i.Alicilar);
            Assert.Contains("\r\nSubject: " + MimeIleti.BaslikKodla("Aylık özet ğüş") + "\r\n", i.Veri);
            Assert.Contains("<b>dünya</b>", Metin(i, "text/html"));
            // The HTML part also carries the application name from the definition, and the plain
            // part is the HTML with its tags removed.
            Assert.Contains("Posta Deneme", Metin(i, "text/html"));
            Assert.Equal("Merhaba dünya", Metin(i, "text/plain"));
            Assert.Equal(pdf, Parcalar(i.Veri)["application/pdf"]);
            // Index 0 is the newest log entry, which is the mail just sent in this pass.
            var k = p.GonderimKayitlari()[0];
            Assert.Equal(("rapor", "mudur@firma.test", "Aylık özet ğüş", "gonderildi"),
                (k["tur"], k["alici"], k["konu"], k["durum"]));
        }
    }

    [Fact]
    public void AyarlariKaydet_SifreKasadaSaklanirAyarlarGeriOkunur()
    {
        using var o = new TestOrtami(Json);
        var p = o.App.Posta;
        var gecersiz = p.AyarlariKaydet(new PostaAyarlari
        {
            Sunucu = " smtp.firma.test ", Port = "465", Guvenlik = "ssl", Kullanici = "ali", Sifre = "Gizli.Parola7",
            SslDogrula = false, Gonderen = "ali@firma.test", GonderenAd = "Ali", Alicilar = "a@firma.test; yanlis, x@ b@firma.test",
            GunlukOzet = true, OtomatikYanit = true
        }, bildirimler: [new("talep", false), new("not", false), new("yok", true)]);

        // Recipients are split on semicolons, commas and spaces. The invalid tokens are returned
        // to the caller, and only the valid addresses are kept.
        Assert.Equal(["yanlis", "x@"], gecersiz);
        // The password is stored behind a dpapi: prefix, and the raw setting must not contain its
        // plain text.
        var ham = o.App.Ayar("posta_sifre")!;
        Assert.StartsWith("dpapi:", ham);
        Assert.DoesNotContain("Gizli", ham);
        Assert.False(p.BildirimAcik("talep"));
        // Switching off notification for not, which has no bildir, writes no setting row at all.
        Assert.Null(o.App.Ayar("posta_bildir_not"));
        var a = p.Ayarlar();
        Assert.Equal(("smtp.firma.test", "465", "ssl", "ali", "Gizli.Parola7", false), (a.Sunucu, a.Port, a.Guvenlik, a.Kullanici, a.Sifre, a.SslDogrula));
        Assert.Equal(("ali@firma.test", "Ali", true, true), (a.Gonderen, a.GonderenAd, a.GunlukOzet, a.OtomatikYanit));
        Assert.Equal(["a@firma.test", "b@firma.test"], p.Alicilar());

        // Boş şifre kayıtlıyı korur; bilinmeyen güvenlik türü tls okunur.
        a.Sifre = "";
        a.Guvenlik = "starttls";
        p.AyarlariKaydet(a);
        Assert.Equal(("Gizli.Parola7", "tls"), (p.Ayarlar().Sifre, p.Ayarlar().Guvenlik));
        a.Sifre = "Yeni.Parola8";
        // sifreyiSil removes the stored password even though a new one is supplied in the same
        // call.
        p.AyarlariKaydet(a, sifreyiSil: true);
        Assert.False(p.SifreKayitli);
        Assert.Equal("", p.Ayarlar().Sifre);
    }

    [Fact]
    public void Sorunlar_EksikVeGecersizAyarlar()
    {
        using var o = new TestOrtami(Json);
        var p = o.App.Posta;
        // Fresh settings report exactly two problems, missing server and sender, in that order.
        Assert.Equal(["SMTP sunucu adı girilmemiş.", "Gönderen e-posta adresi geçersiz veya boş."], p.Sorunlar());
        Assert.False(p.HazirMi());
        // A signed port, a sender without @ and a user name without a password each add their own
        // message, listed in a fixed order.
        var a = new PostaAyarlari { Sunucu = "smtp.firma.test", Port = "+25", Gonderen = "firma.test", Kullanici = "ali" };
        Assert.Equal(["SMTP portu geçersiz.", "Gönderen e-posta adresi geçersiz veya boş.", "SMTP şifresi girilmemiş."], p.Sorunlar(a));
        a.Port = "65536";
        Assert.Contains("SMTP portu geçersiz.", p.Sorunlar(a));
        a.Port = "25";
        a.Gonderen = "ali@firma.test";
        a.Sifre = "x";
        p.AyarlariKaydet(a);
        Assert.True(p.HazirMi());
    }

    [Fact]
    public void Gonder_HataTuruTurkceAciklamaylaBasarisizYazilirParolaGizlenir()
    {
        using var d = new SmtpDinleyici("PLAIN") { ReddedilenAlici = "yok@firma.test" };
        using var o = new TestOrtami(Json);
        var p = o.App.Posta;
        // Binding port 0 and stopping right away yields a local port with nothing listening, so
        // connecting to it is refused.
        var kapali = new TcpListener(IPAddress.Loopback, 0);
        kapali.Start();
        var kapaliPort = ((IPEndPoint)kapali.LocalEndpoint).Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        kapali.Stop();
        // Each case changes one setting or the recipient to cause one error type: a recipient the
        // listener rejects, a wrong password, or the closed port.
        var durumlar = new (Action<PostaAyarlari> Degis, string Alici, SmtpHataTuru Tur)[]
        {
            (_ => { }, "yok@firma.test", SmtpHataTuru.Alici),
            (a => a.Sifre = "Yanlis.Parola9", "mudur@firma.test", SmtpHataTuru.KimlikDogrulama),
            (a => a.Port = kapaliPort, "mudur@firma.test", SmtpHataTuru.BaglantiReddedildi),
        };
        foreach (var (degis, alici, tur) in durumlar)
        {
            var a = Ayar(d);
            degis(a);
            var r = p.Gonder(alici, "Konu", "<p>x</p>", "genel", a);
            Assert.Equal((false, "basarisiz"), (r.Ok, r.Durum));
            // Hata is the Turkish description followed by the technical detail in parentheses. The
            // password must not leak into it, and an authentication failure ends with asterisks in
            // its place.
            Assert.StartsWith(Aciklama(tur) + " (Teknik ayrıntı: ", r.Hata);
            Assert.DoesNotContain(a.Sifre, r.Hata);
            if (tur == SmtpHataTuru.KimlikDogrulama) Assert.EndsWith("reddedildi: ********)", r.Hata);
            // The failure is logged with the same message that the caller receives.
            var k = p.GonderimKayitlari(1).Single();
            Assert.Equal(("basarisiz", r.Hata), (k["durum"], k["hata"]));
        }
        Assert.Empty(d.Iletiler);

        // Eksik ayar veya geçerli alıcı yoksa sunucuya hiç bağlanılmaz.
        var baglanti = d.Baglanti;
        var eksik = Ayar(d);
        eksik.Gonderen = "";
        Assert.Equal("atlandi", p.Gonder("mudur@firma.test", "Konu", "x", ayarDegis: eksik).Durum);
        Assert.Equal("atlandi", p.Gonder("yanlis", "Konu", "x", ayarDegis: Ayar(d)).Durum);
        Assert.Equal(baglanti, d.Baglanti);
        Assert.Equal(["atlandi", "atlandi"], p.GonderimKayitlari(2).Select(k => k["durum"]));
        // Index 1 is the older of the two skipped entries, the one with the empty sender.
        Assert.Contains("Gönderen e-posta adresi", p.GonderimKayitlari()[1].Metin("hata"));
    }

    [Fact]
    public void Gonder_StartTlsVeSsl_DogrulamaAtlanincaKendindenImzaliSertifikaKabulEdilir()
    {
        using var rsa = RSA.Create(2048);
        using var sertifika = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var o = new TestOrtami(Json);
        var p = o.App.Posta;
        using (var d = new SmtpDinleyici("PLAIN", sertifika))
        {
            // With verification on, the handshake fails with the certificate error type. Turning
            // SslDogrula off lets the same listener accept the message, authenticated with PLAIN.
            var a = Ayar(d, "tls");
            Assert.StartsWith(Aciklama(SmtpHataTuru.Sertifika), p.Gonder("mudur@firma.test", "Konu", "x", ayarDegis: a).Hata);
            a.SslDogrula = false;
            Assert.True(p.Gonder("mudur@firma.test", "Konu", "x", ayarDegis: a).Ok);
            Assert.Equal("PLAIN", Assert.Single(d.Iletiler).Yontem);
        }

        // The ssl variant of the listener is paired with the ssl security value, and it also needs
        // verification turned off.
        using (var d = new SmtpDinleyici(null, sertifika, ssl: true))
        {
            var a = Ayar(d, "ssl");
            a.SslDogrula = false;
            Assert.True(p.Gonder("mudur@firma.test", "Konu", "x", ayarDegis: a).Ok);
            Assert.Single(d.Iletiler);
        }

        // STARTTLS duyurmayan sunucuya tls istenince ileti açık metinle gitmez.
        using (var d = new SmtpDinleyici())
        {
            Assert.Equal("basarisiz", p.Gonder("mudur@firma.test", "Konu", "x", ayarDegis: Ayar(d, "tls")).Durum);
            Assert.Empty(d.Iletiler);
        }
    }

    [Fact]
    public void KayitBildir_YeniKayittaArkaPlandaGonderilirAyarlaKapanir()
    {
        using var d = new SmtpDinleyici();
        using var o = new TestOrtami(Json);
        var app = o.App;
        // Notifications mail only while PostaBildirimiOtomatik is set and the settings point at
        // the listener.
        app.Posta.AyarlariKaydet(Ayar(d));
        app.PostaBildirimiOtomatik = true;
        app.Kaydet("not", new Kayit { ["metin"] = "bildirimsiz" });
        app.Kaydet("talep", new Kayit { ["konu"] = "Klima arızası", ["aciklama"] = "Satır 1\nSatır 2" });

        // KayitBildir arka plan görevini bırakır; bitişi günlük satırından izlenir.
        Assert.True(SpinWait.SpinUntil(() => app.Posta.GonderimKayitlari().Count > 0, TimeSpan.FromSeconds(20)));
        var k = Assert.Single(app.Posta.GonderimKayitlari());
        // The log type is kayit_ plus the entity key. The subject joins the entity's singular name
        // with its gorunum field.
        Assert.Equal(("kayit_talep", "Yeni Talep: Klima arızası", "gonderildi"), (k["tur"], k["konu"], k["durum"]));
        var i = Assert.Single(d.Iletiler);
        Assert.Contains("Açıklama", Metin(i, "text/html"));
        // Line breaks in long text become <br> in the HTML, under the field's label from the
        // definition.
        Assert.Contains("Satır 1<br>\nSatır 2", Metin(i, "text/html"));
        Assert.Equal(1, d.Baglanti);

        // posta_bildir_talep ya da otomatik bildirim kapalıyken gönderilmez; sonra açılınca yine gider.
        app.Posta.AyarlariKaydet(Ayar(d), bildirimler: [new("talep", false)]);
        app.Kaydet("talep", new Kayit { ["konu"] = "İkinci" });
        app.Posta.AyarlariKaydet(Ayar(d), bildirimler: [new("talep", true)]);
        app.PostaBildirimiOtomatik = false;
        app.Kaydet("talep", new Kayit { ["konu"] = "Üçüncü" });
        app.PostaBildirimiOtomatik = true;
        app.Kaydet("talep", new Kayit { ["konu"] = "Dördüncü" });
        Assert.True(SpinWait.SpinUntil(() => app.Posta.GonderimKayitlari().Count > 1, TimeSpan.FromSeconds(20)));
        Assert.Equal(["Yeni Talep: Dördüncü", "Yeni Talep: Klima arızası"], app.Posta.GonderimKayitlari().Select(x => x["konu"]));
        // Two connections in total show that İkinci and Üçüncü opened none, one blocked by the
        // entity switch and one by the global switch.
        Assert.Equal(2, d.Baglanti);
    }

    [Fact]
    public void GunlukOzet_GundeBirKez07SonraHatirlatmalarla()
    {
        // The clock is pinned at 06:30, before the 07:00 send time.
        using var saat = Saat.Sabitle(new DateTime(2025, 3, 10, 6, 30, 0));
        using var d = new SmtpDinleyici();
        using var o = new TestOrtami(Json);
        // Test kipinde özet kendiliğinden gitmez; aynı klasörde test kipi olmayan ikinci uygulama.
        using var app = new Uygulama(o.App.Tanim, o.App.Davranis, new VeriYollari(o.Klasor));
        // Settings saved through the test application are read by the second one too, because both
        // share the data folder.
        var ayar = Ayar(d);
        o.App.Posta.AyarlariKaydet(ayar);
        o.App.Kaydet("talep", new Kayit { ["konu"] = "Yakın iş", ["vade"] = "2025-03-12" });
        o.App.Kaydet("talep", new Kayit { ["konu"] = "Uzak iş", ["vade"] = "2025-04-30" });
        // While GunlukOzet is off, the check returns null and a forced send reports the feature as
        // off.
        Assert.Null(app.Posta.GunlukOzetGerekirse());
        Assert.Equal("Günlük özet kapalı.", app.Posta.GunlukOzet().Hata);

        ayar.GunlukOzet = true;
        o.App.Posta.AyarlariKaydet(ayar);
        Assert.Null(app.Posta.GunlukOzetGerekirse()); // 07:00'den önce
        using (Saat.Sabitle(new DateTime(2025, 3, 10, 7, 30, 0)))
        {
            Assert.Null(o.App.Posta.GunlukOzetGerekirse()); // test kipi
            // After 07:00 the non-test application sends once, and a repeated check on the same
            // day returns null.
            Assert.True(app.Posta.GunlukOzetGerekirse()!.Ok);
            Assert.Null(app.Posta.GunlukOzetGerekirse());
        }
        var i = Assert.Single(d.Iletiler);
        Assert.Contains(MimeIleti.BaslikKodla("Posta Deneme — Günlük hatırlatma özeti (10.03.2025)"), i.Veri);
        // The due date two days ahead falls inside the seven-day hatirlat window, and the one
        // several weeks ahead does not.
        Assert.Contains("Talep vadesi — Yakın iş", Metin(i, "text/html"));
        Assert.DoesNotContain("Uzak iş", Metin(i, "text/html"));
        Assert.Equal("gunluk_ozet", app.Posta.GonderimKayitlari()[0]["tur"]);

        // Ertesi gün zamanlayıcının denetimi gönderir ve olayı bildirir; ikinci denetim göndermez.
        using (Saat.Sabitle(new DateTime(2025, 3, 11, 9, 0, 0)))
        {
            // OtomatikGunlukOzet wraps the same check. Denetle returns the result, raises
            // Gonderildi with that same object, keeps it in SonSonuc and records the day in
            // posta_son_ozet.
            using var z = new OtomatikGunlukOzet(app);
            PostaSonucu? olay = null;
            z.Gonderildi += (_, r) => olay = r;
            var sonuc = z.Denetle();
            Assert.True(sonuc!.Ok);
            Assert.Same(sonuc, olay);
            Assert.Same(sonuc, z.SonSonuc);
            Assert.Null(z.Denetle());
            Assert.Equal("2025-03-11", app.Ayar("posta_son_ozet"));
        }
        // One summary on each of two days gives two messages.
        Assert.Equal(2, d.Iletiler.Count);
    }

    [Fact]
    public void TestGonder_VeGonderimKayitlariSonGelenIlk()
    {
        using var d = new SmtpDinleyici();
        using var o = new TestOrtami(Json);
        var p = o.App.Posta;
        // An invalid test address is refused before any send and leaves no log entry.
        Assert.Equal(new PostaSonucu(false, "atlandi", "Test için geçerli bir alıcı adresi girin."), p.TestGonder("yanlis", Ayar(d)));
        Assert.Empty(p.GonderimKayitlari());
        Assert.True(p.TestGonder(" deneme@firma.test ", Ayar(d)).Ok);
        Assert.Equal(["deneme@firma.test"], Assert.Single(d.Iletiler).Alicilar);
        Assert.Contains("Bu bir test e-postasıdır.", Metin(d.Iletiler.Single(), "text/plain"));
        p.Gonder("mudur@firma.test", "İkinci", "x", ayarDegis: Ayar(d));
        // GonderimKayitlari(1) returns only the newest entry, and the full list reversed runs
        // oldest first.
        Assert.Equal(["İkinci"], p.GonderimKayitlari(1).Select(k => k["konu"]));
        Assert.Equal(["test", "genel"], p.GonderimKayitlari().Select(k => k["tur"]).Reverse());
    }
}
