/*
 * Reads and writes SMTP mail settings kept as posta_* key/value settings, checks them, and sends
 * HTML mail while logging each attempt. Every send goes through Hazirla, which checks settings and
 * recipients and builds the MIME text, and then through SmtpGonder, which passes the message to
 * the Gonderici override or to SmtpIstemcisi. KayitYaz writes every outcome of those two steps,
 * skipped sends included, to sistem_posta_kayit. KayitBildir mails a table of a newly saved
 * record, and GunlukOzet mails a reminder digest, which GunlukOzetGerekirse starts when it has not
 * yet run that day.
 */
#pragma warning disable CA1031

namespace ALMERO.Veri;

using System.Globalization;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>E-posta ayarları, gönderim ve kayıt bildirimleri.</summary>
public sealed class EPosta
{
    /// <summary>
    /// Settings, logging, the database and entity definitions are all reached through this
    /// application object; apart from Gonderici the class keeps no state of its own.
    /// </summary>
    private readonly Uygulama _app;

    internal EPosta(Uygulama app) => _app = app;

    /// <summary>SMTP taşımasını değiştirir; verilmezse <see cref="SmtpIstemcisi"/> kullanılır.</summary>
    public Action<SmtpAyarlari, string, IReadOnlyList<string>, string>? Gonderici { get; set; }

    // ---------- yapılandırıcı ----------

    /// <summary>Ayarları posta_* anahtarlarından okur; bilinmeyen güvenlik türü tls sayılır.</summary>
    public PostaAyarlari Ayarlar()
    {
        // Each value falls back to the default shown when its key is missing. The stored password
        // goes through SirKasasi.Coz, so a value that cannot be decoded becomes an empty string.
        // The port stays text until Sorunlar checks it.
        var a = new PostaAyarlari
        {
            Sunucu = _app.Ayar("posta_sunucu", ""),
            Port = _app.Ayar("posta_port", "587"),
            Guvenlik = _app.Ayar("posta_guvenlik", "tls"),
            Kullanici = _app.Ayar("posta_kullanici", ""),
            Sifre = SirKasasi.Coz(_app.Ayar("posta_sifre", null)) ?? string.Empty,
            SslDogrula = _app.Ayar("posta_ssl_dogrula", "1") == "1",
            Gonderen = _app.Ayar("posta_gonderen", ""),
            GonderenAd = _app.Ayar("posta_gonderen_ad", ""),
            Alicilar = _app.Ayar("posta_alicilar", ""),
            GunlukOzet = _app.Ayar("posta_gunluk_ozet", "0") == "1",
            OtomatikYanit = _app.Ayar("posta_otomatik_yanit", "0") == "1"
        };
        // The comparison is case-sensitive: "starttls" and "SSL" both fail the pattern and are
        // replaced by "tls".
        if (a.Guvenlik is not ("ssl" or "tls" or "yok"))
        {
            a.Guvenlik = "tls";
        }

        return a;
    }

    /// <summary>Kayıtlı bir SMTP parolası olup olmadığı.</summary>
    public bool SifreKayitli => !string.IsNullOrEmpty(_app.Ayar("posta_sifre", null));

    /// <summary>Formdan gelen görünüm değerlerini anahtar/değer ayarlarına yazar.</summary>
    /// <returns>Geçersiz biçimde girilmiş alıcı adresleri.</returns>
    public List<string> AyarlariKaydet(PostaAyarlari a, bool sifreyiSil = false,
        IEnumerable<KeyValuePair<string, bool>>? bildirimler = null)
    {
        _app.AyarYaz("posta_sunucu", a.Sunucu.Trim());
        _app.AyarYaz("posta_port", a.Port.Trim());
        _app.AyarYaz("posta_guvenlik", a.Guvenlik.Trim());
        _app.AyarYaz("posta_kullanici", a.Kullanici.Trim());
        // An empty password field leaves the stored password as it is, so the form does not have
        // to show the password to keep it.
        if (!string.IsNullOrEmpty(a.Sifre))
        {
            _app.AyarYaz("posta_sifre", SirKasasi.Koru(a.Sifre));
        }
        // Runs after the write above, so deleting wins even when a new password was typed in the
        // same save.
        if (sifreyiSil)
        {
            _app.AyarYaz("posta_sifre", "");
        }
        _app.AyarYaz("posta_ssl_dogrula", a.SslDogrula ? "1" : "0");
        _app.AyarYaz("posta_gonderen", a.Gonderen.Trim());
        _app.AyarYaz("posta_gonderen_ad", a.GonderenAd.Trim());
        _app.AyarYaz("posta_alicilar", a.Alicilar.Trim());
        _app.AyarYaz("posta_gunluk_ozet", a.GunlukOzet ? "1" : "0");
        _app.AyarYaz("posta_otomatik_yanit", a.OtomatikYanit ? "1" : "0");
        if (bildirimler is not null)
        {
            foreach (var (ad, acik) in bildirimler)
            {
                // Only entities that exist and have Bildir set get a posta_bildir_ key; other
                // names are ignored without any message.
                if (_app.VarlikVar(ad) && _app.Tanim.Varliklar[ad].Bildir)
                {
                    _app.AyarYaz("posta_bildir_" + ad, acik ? "1" : "0");
                }
            }
        }
        // The recipient text is saved exactly as typed. This step only reports the non-empty
        // pieces that fail Alan.EpostaGecerli, and it splits on commas, semicolons and whitespace
        // the same way Alicilar does.
        var gecersiz = Regex.Split(a.Alicilar ?? string.Empty, @"[,;\s]+")
            .Where(x => x.Length > 0 && !Alan.EpostaGecerli(x)).ToList();
        // A log entry is written on every save, whether or not any recipient was invalid.
        _app.KayitEkle("ayar", null, null, "E-posta ayarları güncellendi");
        return gecersiz;
    }

    // ---------- ayar doğrulama ----------

    /// <summary>Gönderim için eksik/geçersiz ayar listesi; boşsa hazır.</summary>
    public List<string> Sorunlar(PostaAyarlari? a = null)
    {
        // With no argument the stored settings are checked; Hazirla passes its override instead,
        // so unsaved form values are checked the same way.
        a ??= Ayarlar();
        var s = new List<string>();
        if (a.Sunucu.Trim().Length == 0)
        {
            s.Add("SMTP sunucu adı girilmemiş.");
        }

        var portMetni = a.Port.Trim();
        // The port must be digits only, with no sign, and lie between 1 and 65535: "0587" passes
        // as 587, while "+25" and "70000" fail. SmtpGonder depends on this check before it calls
        // int.Parse.
        if (portMetni.Length == 0 || !portMetni.All(char.IsAsciiDigit) ||
            !int.TryParse(portMetni, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            s.Add("SMTP portu geçersiz.");
        }

        if (!Alan.EpostaGecerli(a.Gonderen.Trim()))
        {
            s.Add("Gönderen e-posta adresi geçersiz veya boş.");
        }

        // A password is required only when a user name is set; an empty user name passes with no
        // password.
        if (a.Kullanici.Trim().Length > 0 && a.Sifre.Length == 0)
        {
            s.Add("SMTP şifresi girilmemiş.");
        }

        return s;
    }

    /// <summary>Eksik e-posta ayarı varsa false döner.</summary>
    public bool HazirMi() => Sorunlar().Count == 0;

    /// <summary>Alıcı listesini ayırır; geçersiz veya yinelenen adres bulunmaz (büyük/küçük harf yoksayılır, sıra korunur).</summary>
    public List<string> Alicilar(string? liste = null)
    {
        liste ??= Ayarlar().Alicilar;
        // Keys are lower-cased, so addresses that differ only in case count as one. The entry
        // keeps the position where it first appeared, but its value becomes the last spelling
        // seen.
        var gorulen = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var parca in Regex.Split(liste, @"[,;\s]+"))
        {
            var deger = parca.Trim();
            if (deger.Length > 0 && Alan.EpostaGecerli(deger))
            {
                gorulen[deger.ToLowerInvariant()] = deger;
            }
        }

        return [.. gorulen.Values];
    }

    // ---------- gönderim ----------

    /// <summary>Eksik ayar / alıcı yokken SMTP'ye gitmeden başarısız sonuç döner.</summary>
    public PostaSonucu Gonder(string alicilar, string konu, string html, string tur = "genel",
        PostaAyarlari? ayarDegis = null, IReadOnlyList<PostaEki>? ekler = null)
        => Gonder(Alicilar(alicilar), konu, html, tur, ayarDegis, ekler);

    /// <summary>Hazır alıcı listesiyle gönderir.</summary>
    public PostaSonucu Gonder(IReadOnlyList<string> alicilar, string konu, string html, string tur = "genel",
        PostaAyarlari? ayarDegis = null, IReadOnlyList<PostaEki>? ekler = null)
    {
        var h = Hazirla(alicilar, konu, html, tur, ayarDegis, ekler);
        // A non-null Sonuc means Hazirla has already logged a skip, so the SMTP server is never
        // contacted.
        return h.Sonuc ?? SmtpGonder(h);
    }

    /// <summary>E-postayı arka planda gönderir ve sonucunu döndürür.</summary>
    public Task<PostaSonucu> GonderArkaPlanda(IReadOnlyList<string> alicilar, string konu, string html,
        string tur = "genel", IReadOnlyList<PostaEki>? ekler = null)
    {
        // Preparation, checking and any skip log entry run synchronously on the caller's thread;
        // only the SMTP exchange moves to the thread pool.
        var hazirlik = Hazirla(alicilar, konu, html, tur, null, ekler);
        return hazirlik.Sonuc is not null
            ? Task.FromResult(hazirlik.Sonuc)
            : Task.Run(() => SmtpGonder(hazirlik));
    }

    private Hazirlik Hazirla(IReadOnlyList<string> alicilar, string konu, string html, string tur,
        PostaAyarlari? ayarDegis, IReadOnlyList<PostaEki>? ekler)
    {
        // ayarDegis replaces all stored settings, so a test can use form values before they are
        // saved.
        var a = ayarDegis ?? Ayarlar();
        // An empty recipient list is logged as "-".
        var aliciMetni = alicilar.Count > 0 ? string.Join(", ", alicilar) : "-";
        var sorunlar = Sorunlar(a);
        // Settings problems are checked before recipients, so when both are wrong only the
        // settings message is logged.
        if (sorunlar.Count > 0)
        {
            return new(KayitYaz("atlandi", "E-posta gönderilmedi: " + string.Join(" ", sorunlar),
                tur, aliciMetni, konu), a, alicilar, konu, tur, "", "");
        }

        if (alicilar.Count == 0)
        {
            return new(KayitYaz("atlandi",
                "E-posta gönderilmedi: geçerli alıcı yok (E-posta ayarları › Bildirim alıcıları).",
                tur, aliciMetni, konu), a, alicilar, konu, tur, "", "");
        }

        var gonderen = a.Gonderen.Trim();
        // An empty display name falls back to the application name in Tanim.Ad.
        var gorunenAd = a.GonderenAd.Trim().Length > 0 ? a.GonderenAd.Trim() : _app.Tanim.Ad;
        // The HTML part is wrapped by Sablon with the subject as its heading, while the plain-text
        // part is built from the unwrapped html.
        var mime = MimeIleti.Olustur(gonderen, gorunenAd, alicilar, konu, Sablon(konu, html), MimeIleti.DuzMetin(html), ekler);
        // A null Sonuc tells the caller the message is ready to send; the skip branches above
        // carry an empty MIME text and sender.
        return new(null, a, alicilar, konu, tur, mime, gonderen);
    }

    private PostaSonucu SmtpGonder(Hazirlik h)
    {
        var a = h.Ayar;
        var aliciMetni = string.Join(", ", h.Alicilar);
        try
        {
            // Sorunlar already validated the port inside Hazirla, so int.Parse receives checked
            // text. Hostname is the part of the sender after its last '@', or null when the sender
            // has none.
            var s = new SmtpAyarlari
            {
                Sunucu = a.Sunucu.Trim(),
                Port = int.Parse(a.Port.Trim(), CultureInfo.InvariantCulture),
                Guvenlik = a.Guvenlik,
                Kullanici = a.Kullanici.Trim(),
                Sifre = a.Sifre,
                SslDogrula = a.SslDogrula,
                ZamanAsimiSaniye = 15,
                Hostname = h.Gonderen.Contains('@') ? h.Gonderen[(h.Gonderen.LastIndexOf('@') + 1)..] : null
            };
            // When Gonderici is set it replaces the built-in client completely and receives the
            // same arguments.
            if (Gonderici is not null)
            {
                Gonderici(s, h.Gonderen, h.Alicilar, h.Mime);
            }
            else
            {
                SmtpIstemcisi.Gonder(s, h.Gonderen, h.Alicilar, h.Mime);
            }

            // The success row is written only after the transport returns without throwing.
            return KayitYaz("gonderildi", null, h.Tur, aliciMetni, h.Konu);
        }
        catch (Exception ex)
        {
            // Parolayı teknik ayrıntıya taşımayız.
            var hataMetin = a.Sifre.Length >= 4 ? ex.Message.Replace(a.Sifre, "********") : ex.Message;
            // An SmtpHatasi supplies its own user-facing explanation; any other exception gets the
            // generic message. The password is masked in the exception text only when it is at
            // least four characters long.
            var aciklama = ex is SmtpHatasi smtpHatasi ? smtpHatasi.TurkceAciklama : "E-posta gönderilemedi.";
            // The technical detail is shortened with Tr.Kisalt to 300, and the failure is logged
            // and returned as a result instead of being rethrown.
            return KayitYaz("basarisiz", aciklama + " (Teknik ayrıntı: " + Tr.Kisalt(hataMetin, 300) + ")",
                h.Tur, aliciMetni, h.Konu);
        }
    }

    /// <summary>
    /// Holds either a finished skip result in Sonuc or everything SmtpGonder needs, so preparation
    /// and sending can run on different threads.
    /// </summary>
    private sealed record Hazirlik(PostaSonucu? Sonuc, PostaAyarlari Ayar, IReadOnlyList<string> Alicilar,
        string Konu, string Tur, string Mime, string Gonderen);

    /// <summary>sistem_posta_kayit'a tür/alıcı/konu/durum/hata/tarih yazar.</summary>
    private PostaSonucu KayitYaz(string durum, string? hata, string tur, string alici, string konu)
    {
        // Only SQLite and InvalidOperation errors are swallowed here; any other exception from the
        // insert reaches the caller.
        try
        {
            // Type, recipient and subject pass through Tr.AltMetin with the limits 50, 1000 and
            // 250 before the insert.
            _app.Db.Ekle("sistem_posta_kayit", new Kayit
            {
                ["tur"] = Tr.AltMetin(tur, 0, 50),
                ["alici"] = Tr.AltMetin(alici, 0, 1000),
                ["konu"] = Tr.AltMetin(konu, 0, 250),
                ["durum"] = durum,
                ["hata"] = hata,
                ["tarih"] = Tr.Simdi()
            });
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // Günlük yazma hatası gönderim sonucunu etkilemesin diye yutulur.
        }

        // Basarili is true only for "gonderildi"; "atlandi" and "basarisiz" both give false.
        return new(durum == "gonderildi", durum, hata);
    }

    // ---------- HTML şablon + kayıt bildirimleri ----------

    /// <summary>Her e-postanın gövdesi tek temada birleşir: başlık bandı + içerik + alt bilgi.</summary>
    public string Sablon(string baslik, string icerik)
    {
        // The colour, the firm name (from the firma_adi setting, defaulting to the application
        // name) and the heading go through Tr.H, but icerik is inserted as given, so callers must
        // pass finished HTML.
        var renk = Tr.H(_app.Tanim.Renk);
        var firma = Tr.H(_app.Ayar("firma_adi", _app.Tanim.Ad));
        // Nested tables with inline styles centre a card at most 600 pixels wide on a grey
        // background.
        return "<!doctype html><html lang=\"tr\"><body style=\"margin:0;background:#f3f4f6;font-family:Segoe UI,Arial,sans-serif;color:#111827\">" +
            "<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"padding:24px 12px\"><tr><td align=\"center\">" +
            "<table width=\"600\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:600px;width:100%;background:#fff;border-radius:10px;overflow:hidden;border:1px solid #e5e7eb\">" +
            "<tr><td style=\"background:" + renk + ";color:#fff;padding:16px 22px;font-size:17px;font-weight:600\">" + Tr.H(_app.Tanim.Ad) + "</td></tr>" +
            "<tr><td style=\"padding:22px\"><h1 style=\"font-size:18px;margin:0 0 14px\">" + Tr.H(baslik) + "</h1>" + icerik + "</td></tr>" +
            "<tr><td style=\"padding:14px 22px;border-top:1px solid #e5e7eb;font-size:12px;color:#6b7280\">" +
            firma + " · Bu ileti " + Tr.H(_app.Tanim.Ad) + " tarafından otomatik gönderildi." +
            "</td></tr></table></td></tr></table></body></html>";
    }

    /// <summary>Varlığın yeni kaydı bildirme ayarı (varsayılan açık).</summary>
    public bool BildirimAcik(string v) => _app.Ayar("posta_bildir_" + v, "1") == "1";

    /// <summary>Kaydet sonrası çağrılır: bildirim ayarı açık ve posta hazırsa yeni kaydı bildirir.</summary>
    public void KayitBildir(string v, long id, bool arkaPlanda = false)
    {
        try
        {
            // Returns quietly when the entity's notification setting is off (it defaults to on) or
            // when Sorunlar reports anything.
            if (!BildirimAcik(v) || !HazirMi())
            {
                return;
            }

            var tanim = _app.Varlik(v);
            var kayit = _app.Bul(v, id);
            // When the record cannot be found, nothing is sent.
            if (kayit is null)
            {
                return;
            }

            var gorunum = _app.GorunumAdi(v, kayit);
            var gv = new StringBuilder();
            foreach (var (ad, alan) in tanim.Alanlar)
            {
                if (alan.Tip is "dosya" or "resim") // ikili alan gövdeye konmaz
                {
                    continue;
                }

                var deger = Alan.Goster(alan, kayit[ad], _app, kayit);
                // Fields with an empty displayed value are left out, and line breaks inside a
                // value become <br> so multi-line text keeps its lines.
                if (deger.Length > 0)
                {
                    gv.Append("<tr><td style=\"padding:6px 10px;border-bottom:1px solid #f0f0f0;color:#6b7280;width:38%\">")
                        .Append(Tr.H(alan.Etiket))
                        .Append("</td><td style=\"padding:6px 10px;border-bottom:1px solid #f0f0f0\">")
                        .Append(Tr.H(deger).Replace("\n", "<br>\n"))
                        .Append("</td></tr>");
                }
            }

            var icerik = "<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;border-collapse:collapse\">" +
                gv + "</table>";
            // Example: with Tekil "Sipariş" and a view name of "123", the subject is "Yeni
            // Sipariş: 123".
            var konu = "Yeni " + tanim.Tekil + ": " + gorunum;
            // Both paths log with the type "kayit_" plus the entity name. The background task is
            // discarded, so its outcome reaches only sistem_posta_kayit and never the catch below.
            if (arkaPlanda)
            {
                // SMTP zaman aşımı UI iş parçacığını bloklamamalıdır.
                _ = GonderArkaPlanda(Alicilar(), konu, icerik, "kayit_" + v);
            }
            else
            {
                Gonder(Alicilar(), konu, icerik, "kayit_" + v);
            }
        }
        catch (Exception ex)
        {
            // Any failure is written to the application log and never reaches the save that called
            // this method.
            _app.GunlukYaz("Kayıt bildirimi gönderilemedi (" + v + " #" + id + "): " + ex.Message);
        }
    }

    /// <summary>Yaklaşan ve geciken tarihlerin özetini bildirim alıcılarına gönderir.</summary>
    public PostaSonucu GunlukOzet(bool zorla = false)
    {
        // zorla skips the posta_gunluk_ozet switch so the digest can be sent on demand. A disabled
        // switch returns without adding a row to the send log.
        if (!zorla && _app.Ayar("posta_gunluk_ozet", "0") != "1")
        {
            return new(false, "atlandi", "Günlük özet kapalı.");
        }

        var hatirlatmalar = _app.Kimlik.SistemOlarak(() => _app.Hatirlatmalar(60));
        var bugun = Tr.Bugun();
        // An empty reminder list still stamps today in posta_son_ozet and returns success with the
        // state "atlandi", without adding a send log row.
        if (hatirlatmalar.Count == 0)
        {
            _app.AyarYaz("posta_son_ozet", bugun);
            return new(true, "atlandi", "Hatırlatılacak kayıt yok.");
        }

        var gv = new StringBuilder("<p>Yaklaşan ve geciken tarihler:</p>" +
            "<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;border-collapse:collapse\">");
        // Only the first 80 reminders are listed; any beyond that are left out of the mail with no
        // notice.
        foreach (var h in hatirlatmalar.Take(80))
        {
            // A negative Gun gets the first colour, 0 through 7 the second, and later dates the
            // third; for example, Gun = 3 colours the cell #b45309.
            var renk = h.Gun < 0 ? "#b91c1c" : h.Gun <= 7 ? "#b45309" : "#374151";
            gv.Append("<tr><td style=\"padding:6px 8px;border-bottom:1px solid #f0f0f0;white-space:nowrap\">")
                .Append(Tr.H(Tr.TarihBicim(h.Tarih)))
                .Append("</td>")
                .Append("<td style=\"padding:6px 8px;border-bottom:1px solid #f0f0f0\">")
                .Append(Tr.H(h.Etiket))
                .Append(" — ")
                .Append(Tr.H(h.Ad))
                .Append("</td>")
                .Append("<td style=\"padding:6px 8px;border-bottom:1px solid #f0f0f0;color:")
                .Append(renk)
                .Append(";white-space:nowrap\">")
                .Append(Tr.H(h.DurumMetni))
                .Append("</td></tr>");
        }

        gv.Append("</table>");
        // The subject is the application name followed by the summary label and today's date
        // formatted by Tr.TarihBicim.
        var sonuc = Gonder(Alicilar(), _app.Tanim.Ad + " — Günlük hatırlatma özeti (" + Tr.TarihBicim(bugun) + ")",
            gv.ToString(), "gunluk_ozet");
        // Today is stamped whatever the send result, so GunlukOzetGerekirse will not retry a
        // failed digest on the same day.
        _app.AyarYaz("posta_son_ozet", bugun);
        return sonuc;
    }

    /// <summary>Özet açık, bugün henüz gönderilmemiş ve saat 07:00'yi geçmişse günlük özeti gönderir.</summary>
    public PostaSonucu? GunlukOzetGerekirse()
    {
        // Test mode, a disabled switch, or a stamp equal to today each return null; the stamp is
        // compared as text with Tr.Bugun.
        if (_app.TestKipi || _app.Ayar("posta_gunluk_ozet", "0") != "1" || _app.Ayar("posta_son_ozet", "") == Tr.Bugun())
        {
            return null;
        }

        // Example: a check at 06:59 does nothing, and the first check at or after 07:00 sends the
        // digest.
        if (Saat.Simdi.Hour < 7)
        {
            return null;
        }

        // Today is stamped before sending, so even if GunlukOzet throws, later checks that day
        // return null.
        _app.AyarYaz("posta_son_ozet", Tr.Bugun());
        return GunlukOzet();
    }

    /// <summary>Test e-postası gönderir; geçersiz alıcıda başarısız sonuç döner.</summary>
    public PostaSonucu TestGonder(string alici, PostaAyarlari? ayarDegis = null)
    {
        // The address is trimmed for both the check and the send; an invalid address returns
        // without adding a send log row.
        if (!Alan.EpostaGecerli(alici?.Trim()))
        {
            return new(false, "atlandi", "Test için geçerli bir alıcı adresi girin.");
        }

        // ayarDegis lets the current form values be tested before they are saved; the body shows
        // the send time taken from Tr.Simdi.
        return Gonder([alici!.Trim()], _app.Tanim.Ad + " — test e-postası",
            "<p>Bu bir test e-postasıdır. E-posta ayarlarınız doğru çalışıyor.</p>" +
            "<p>Gönderim zamanı: " + Tr.H(Tr.TarihSaatBicim(Tr.Simdi())) + "</p>", "test", ayarDegis);
    }

    /// <summary>Son gönderimler ekranı için.</summary>
    public List<Kayit> GonderimKayitlari(int adet = 50)
        => _app.Db.Satirlar("SELECT * FROM sistem_posta_kayit ORDER BY id DESC LIMIT " + Math.Max(1, adet));

    /// <summary>Durum sistem değeridir, liste/rapor görünümünde Türkçe okunur.</summary>
    public static string DurumAdi(string durum) => durum switch
    {
        "gonderildi" => "Gönderildi",
        "basarisiz" => "Başarısız",
        "atlandi" => "Atlandı",
        _ => durum
    };

    /// <summary>Ayar ekranının okuduğu/yazdığı anahtarlar ve öntanımlı değerleri.</summary>
    public static readonly IReadOnlyDictionary<string, string> Anahtarlar = new Dictionary<string, string>
    {
        ["posta_sunucu"] = "",
        ["posta_port"] = "587",
        ["posta_guvenlik"] = "tls",
        ["posta_kullanici"] = "",
        ["posta_sifre"] = "",
        ["posta_ssl_dogrula"] = "1",
        ["posta_gonderen"] = "",
        ["posta_gonderen_ad"] = "",
        ["posta_alicilar"] = "",
        ["posta_gunluk_ozet"] = "0",
        ["posta_otomatik_yanit"] = "0"
    };
}
