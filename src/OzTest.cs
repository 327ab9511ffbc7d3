using System.Data;
using System.Diagnostics;
using System.Globalization;

namespace ALMERO.Veri;

/// <summary>
/// Seçili sektör için otomatik test: tanım önce demo kayıtlarıyla yüklenir, sonra liste, form, detay,
/// döküm, Excel, rapor, pano, takvim, arama ve sektör testleri çalışır. Örnek kaydı olmayan her varlık
/// için uyarı verilir. Fonksiyon karşılıkları (d.Fonksiyon) ve tanım bütünlüğü de denetlenir.
/// </summary>
public sealed class OzTest
{
    private readonly System.Func<Tanim> _tanimUret;
    private readonly System.Func<Davranis> _davranisUret;
    private readonly Marka? _marka;
    private OzTestSonucu _sonuc = new();
    private Uygulama? _app;

    public OzTest(Sektor sektor)
        : this(sektor.TanimYukle, sektor.DavranislariOlustur, sektor.Marka)
    {
    }

    public OzTest(System.Func<Tanim> tanimUret, System.Func<Davranis> davranisUret, Marka? marka = null)
    {
        _tanimUret = tanimUret;
        _davranisUret = davranisUret;
        _marka = marka;
    }

    /// <summary>Her varlığın demo kayıt sayısını da listeler.</summary>
    public bool Ayrinti { get; set; }

    /// <summary>Geçici veritabanı klasörü (ayarlanmazsa sistem geçicisi; test sonunda silinir).</summary>
    public string? GeciciKlasor { get; set; }

    /// <summary>Sektörün kendi arayüz testleri (<see cref="OzTestBaglami"/> ile gerçek model üzerinde
    /// çalıştırılır).</summary>
    public System.Action<OzTestBaglami>? EkranTestleri { get; set; }

    /// <summary>Rol bazında arayüz testleri (o rolün kullanıcısıyla oturum açıkken çalıştırılır).</summary>
    public System.Action<OzTestBaglami, string>? RolEkranTestleri { get; set; }

    /// <summary>Tanımdaki fonksiyonların davranışta karşılığı olup olmadığını denetler. Denetimi kapatmak için
    /// <see langword="false"/> yapın.</summary>
    public bool FonksiyonKontrolu { get; set; } = true;

    public OzTestSonucu Calistir()
    {
        // A new result object per call keeps rows from an earlier run out of this one.
        _sonuc = new OzTestSonucu();
        var sayac = Stopwatch.StartNew();

        var klasor = GeciciKlasor
            ?? Path.Combine(Path.GetTempPath(), "cy_test_" + Guid.NewGuid().ToString("N")[..12]);
        var yollar = new VeriYollari(klasor);
        // The folder is wiped before use so that files left by an earlier run cannot feed old data
        // into this one.
        Temizle(yollar.Kok); // GeciciKlasor verilmiş olsa bile kalan dosya taşımasın

        Tanim tanim;
        Davranis davranis;
        try
        {
            tanim = _tanimUret();
            davranis = _davranisUret();
        }
        catch (System.Exception e)
        {
            // If the definition or behavior cannot be built, nothing else can run; the temporary
            // folder is still removed.
            Kaydet("hata", "Tanım yüklenemedi", HataMetni(e));
            return Bitir(sayac, null, yollar);
        }

        foreach (var h in tanim.Hatalar)
        {
            Kaydet("hata", "Tanım", h);
        }

        Kaydet("ok", "Tanım", $"{tanim.Varliklar.Count} varlık, {tanim.Sayfalar.Count} özel sayfa, {tanim.Raporlar.Count} rapor");

        // Tanımda karşılığı olmayan davranış ölü koddur (uyarı)
        foreach (var anahtar in davranis.FazlaDavranislar(tanim))
        {
            Kaydet("uyari", "Davranış", "Tanımda karşılığı olmayan davranış: " + anahtar);
        }

        // Rol kısıtlı alanlardaki rol adları tanımdaki roller listesinde kayıtlı olmalı
        int rolluAlan = 0;
        foreach (var (vk, v) in tanim.Varliklar)
        {
            foreach (var (ak, a) in v.Alanlar)
            {
                if (!a.RolKisitli)
                {
                    continue;
                }
                rolluAlan++;
                // The yonetici role does not have to be listed in the definition, so it is left
                // out of this check. A missing list counts as empty.
                foreach (var rol in (a.GorurRoller ?? new List<string>()).Concat(a.DuzenlerRoller ?? new List<string>()).Distinct().Where(
                             r => r != "yonetici" && !tanim.Roller.ContainsKey(r)))
                {
                    Kaydet("hata", "KVKK alan gizliliği", $"{vk}.{ak}: tanımda olmayan rol '{rol}' (gorur_roller/duzenler_roller)");
                }
            }
        }

        if (rolluAlan > 0)
        {
            Kaydet("ok", "KVKK alan gizliliği", rolluAlan + " rol kısıtlı alan");
        }

        Uygulama app;
        try
        {
            // The constructor can already fail while building the schema, so a failure here is
            // reported as a setup error and the run ends.
            app = new Uygulama(tanim, davranis, yollar, true, _marka)
            {
                // testte otomatik e-posta bildirimi gönderilmez
                PostaBildirimiOtomatik = false
            };
            _app = app;
        }
        catch (System.Exception e)
        {
            Kaydet("hata", "Kurulum ve şema", HataMetni(e));
            return Bitir(sayac, null, yollar);
        }

        // The application is disposed even if a step throws outside Adim, so that the cleanup in
        // Bitir can delete the database files.
        try { CalistirIc(app, tanim, davranis); }
        finally { app.Dispose(); }

        return Bitir(sayac, app, yollar);
    }

    private void CalistirIc(Uygulama app, Tanim tanim, Davranis davranis)
    {
        // 1) Kurulum ve tam şema (demo ayrıca yüklenir)
        if (!Adim("Kurulum ve şema", () => app.Kur(new KurulumBilgisi
            {
                Firma = "Test İşletmesi", YoneticiAd = "Test Yönetici", KullaniciAdi = "test",
                Eposta = "test@ornek.com", Sifre = "Test1234", Demo = false
            })))
        {
            return;
        }

        var kayit = app.Db.Satir("SELECT * FROM sistem_kullanici ORDER BY id LIMIT 1");
        // The first user, normally the one created during setup, becomes the session that later
        // steps return to.
        app.Kimlik.OturumAc(kayit);

        // 2) Demo veri; örnek kaydı olmayan görünür varlıklar uyarı olarak raporlanır
        Adim("Örnek veri (demo)", () =>
            {
                if (davranis.DemoFn == null)
                {
                    // Without a demo function the step fails with a clear message; the
                    // empty-entity check below still runs.
                    throw new System.InvalidOperationException("Tanımda 'demo' fonksiyonu yok (d.Demo kaydedilmemiş).");
                }

                app.DemoYukle();
            });

        // The cache is cleared so that the counts below reflect the rows just loaded by the demo
        // step.
        app.Motor.OnbellekTemizle();
        var bosVarliklar = new List<string>();
        foreach (var (vk, v) in tanim.Varliklar)
        {
            int adet = app.Say(vk, null);
            // Hidden entities are left out of the warning even when they have no rows.
            if (adet == 0 && !v.Gizli)
            {
                bosVarliklar.Add(vk);
            }

            if (Ayrinti)
            {
                Kaydet("ok", "Demo sayısı", $"{vk}: {adet}");
            }
        }

        if (bosVarliklar.Count > 0)
        {
            Kaydet("uyari", "Örnek veri", "Örnek kaydı olmayan varlıklar: " + string.Join(", ", bosVarliklar));
        }

        // Demo loading may change the session, so the first user is logged in again before the
        // shared steps.
        app.Kimlik.OturumAc(kayit);

        // 3) Pano, takvim, arama, hatırlatma, işlem geçmişi
        Adim("Pano verisi", () => app.Pano.Hesapla());
        Adim("Takvim (bu ay)", () => app.Takvim.Ay());
        Adim("Takvim (gelecek ay)", () => app.Takvim.Ay(Saat.Bugun.AddMonths(1).ToString("yyyy-MM", CultureInfo.InvariantCulture)));
        Adim("Arama: a", () => app.Arama.Ara("a"));
        Adim("Hatırlatmalar", () => app.Hatirlatmalar(365));
        Adim("İşlem geçmişi", () => app.IslemGecmisi());
        Adim("Menü", () => app.MenuGruplari());
        Adim("E-posta ayarları", () => { app.Posta.Sorunlar(); app.Posta.GonderimKayitlari(50); });
        Adim("Kullanıcılar", () => app.Kimlik.TumKullanicilar());
        Adim("Firma ve program ayarları", () =>
            {
                _ = app.Firma;
                foreach (var anahtar in tanim.Ayarlar.Keys)
                {
                    app.SektorAyar(anahtar);
                }
            });
        Adim("Hızlı menü", () => app.HizliOgeler());
        Adim("Yedekler", () => app.Yedekleme.Yedekler());

        // 4) Raporlar
        foreach (var (rk, r) in tanim.Raporlar)
        {
            if (r.Ozel)
            {
                continue;
            }
            Adim("Rapor " + rk, () => app.Raporlar.Calistir(rk));
            Adim("Rapor " + rk + " (yıl)", () =>
            {
                var sonuc = app.Raporlar.Calistir(rk, Saat.Bugun.ToString("yyyy-01-01", CultureInfo.InvariantCulture), Saat.Bugun.ToString("yyyy-12-31", CultureInfo.InvariantCulture));
                app.Excel.RaporAktar(sonuc, Path.Combine(app.Yollar.AktarimKlasoru, "rapor-" + rk + ".xlsx"));
            });
        }

        // 5) Tüm varlıklar: liste, aktarım, şablon, ilişki araması, kayıt gösterimi, form, detay, döküm
        foreach (var (vk, v) in tanim.Varliklar)
        {
            Adim("Liste " + vk, () => app.Motor.ListeSorgula(vk));
            Adim("Liste " + vk + " (ara: a, -id)", () => app.Motor.ListeSorgula(vk, new ListeIstegi { Arama = "a", Siralama = "-id" }));
            Adim("Excel " + vk, () => app.Excel.ListeAktar(vk, Path.Combine(app.Yollar.AktarimKlasoru, vk + ".xlsx")));
            // Read-only entities and line-item entities (those with a parent) get no form or
            // import template.
            if (!v.SaltOkunur && v.KalemUst is null)
            {
                Adim("Yeni form " + vk, () => app.Motor.FormHazirla(vk));
                Adim("İçe aktarma şablonu " + vk, () => app.Excel.SablonOlustur(vk, Path.Combine(app.Yollar.AktarimKlasoru, vk + "-sablon.xlsx")));
            }

            Adim("İlişki arama " + vk, () => app.Motor.IliskiAra(vk, "a"));
            // Detail, edit form and printout steps only run when the entity has at least one row. A
            // failing list query was already reported by the list step, so it only skips them.
            Kayit? ilk = null;
            try { ilk = app.Listele(vk, null, null, 1).FirstOrDefault(); } catch (System.Exception) { }
            if (ilk is not null)
            {
                Adim("Detay " + vk, () =>
                    {
                        var detay = app.Motor.Detay(vk, ilk.Id);
                        foreach (var belge in detay.Belgeler)
                        {
                            app.Davranis.BelgeKosuluFn(belge.Anahtar)?.Invoke(detay.Kayit, app);
                        }

                        app.Motor.SatirRengi(vk, detay.Kayit);
                    });
                if (!v.SaltOkunur && v.KalemUst is null)
                {
                    Adim("Düzenleme formu " + vk, () => app.Motor.FormHazirla(vk, ilk.Id));
                }

                Adim("Döküm " + vk, () => app.Motor.Dokum(vk, ilk.Id));
            }
        }

        // 6) Sektörün arayüz testleri (gerçek model üzerinde)
        if (EkranTestleri is not null)
        {
            Adim("Arayüz ekranları", () => EkranTestleri(new OzTestBaglami(this, app)));
        }

        // 7) CRUD döngüsü (otomatik değer üretilen üst varlıklarda: ekle → oku → güncelle → sil)
        foreach (var (vk, v) in tanim.Varliklar)
        {
            // Line items are exercised through their parent's save, so they are skipped here
            // together with read-only entities.
            if (v.KalemUst is not null || v.SaltOkunur)
            {
                continue;
            }
            // Each CRUD pass starts under the first user, because an earlier step may have changed
            // the session.
            app.Kimlik.OturumAc(kayit);
            CrudDene(app, vk, v);
            FormGonder(app, vk, v);
        }

        // 8) Sektör testleri: önce tanımdaki testler, sonra yalnızca davranışta kayıtlı olanlar; her biri bir kez
        var uygulananlar = new HashSet<string>(StringComparer.Ordinal);
        // Tests from the definition come first, in their own order, then tests that exist only in
        // the behavior. The list is built in full before the loop starts.
        foreach (var anahtar in tanim.Testler.Keys.Concat(davranis.TestAdlari.Where(t => !tanim.Testler.ContainsKey(t))).ToList())
        {
            // A test with no function in the behavior is skipped. A key seen twice runs only once,
            // because Add returns false for it.
            if (davranis.TestFn(anahtar) is not { } fn || !uygulananlar.Add(anahtar))
            {
                continue;
            }
            // Each test starts from the first user's session, with the cache cleared inside the
            // step, so one test's state does not leak into the next.
            app.Kimlik.OturumAc(kayit);
            // Keys that are all digits are treated as positions in a list and shown as "#n"
            // counting from 1; e.g. key "0" shows as "#1".
            Adim("Sektör testi: " + (anahtar.All(char.IsAsciiDigit) ? "#" + (Cevir.Tam(anahtar) + 1) : anahtar),
                () =>
                {
                    app.Motor.OnbellekTemizle();
                    fn(app);
                });
        }

        // 9) Roller: her sektör rolü için kullanıcı → pano/menü → (izin görürse) liste/detay,
        // (kayıt erişimi kısıtlıysa) erişim denetimi → rol raporları → rol arayüz testleri.
        foreach (var rol in tanim.Roller.Keys.Where(r => r != "yonetici"))
        {
            long uid = 0;
            // If the role's user cannot be created, the rest of that role's steps are skipped,
            // because they would run under the wrong session.
            if (!Adim("Rol " + rol + ": kullanıcı", () => uid = app.KullaniciOlustur("Test " + rol, "test." + rol + "@ornek.com", "Test1234", rol)))
            {
                continue;
            }

            app.Kimlik.OturumAc(uid);
            Adim("Rol " + rol + " pano", () => app.Pano.Hesapla());
            Adim("Rol " + rol + " menü", () => app.MenuGruplari());
            Adim("Rol " + rol + " hatırlatmalar, takvim, arama", () =>
                {
                    app.Hatirlatmalar(365);
                    app.Takvim.Ay();
                    app.Arama.Ara("a");
                });
            foreach (var (vk, v) in tanim.Varliklar)
            {
                // Entities the role cannot read, and line items, are skipped; line items are
                // reached through their parent's detail view.
                if (!app.Kimlik.Izin(vk, "oku") || v.KalemUst is not null)
                {
                    continue;
                }

                Adim("Rol " + rol + " liste " + vk, () =>
                    {
                        var ilkKayit = app.Motor.ListeSorgula(vk, new ListeIstegi { Adet = 1 }).Kayitlar.FirstOrDefault();
                        if (ilkKayit is not null)
                        {
                            app.Motor.Detay(vk, ilkKayit.Id);
                        }
                    });

                // Tek kayıt erişim denetimi, liste koşulunun sonuç kümesiyle uyuşmalı. Liste koşulu
                // hata verirse bunu yukarıdaki liste adımı bildirdi; denetim atlanır.
                Kosul erisim;
                try { erisim = app.Motor.ErisimKosulu(vk); } catch (System.Exception) { continue; }
                if (!erisim.Bos)
                {
                    Adim("Rol " + rol + " kayıt erişimi " + vk, () =>
                    {
                        // The list condition gives the set of rows this role may see; 100000 is a
                        // limit high enough to take all demo rows. Each of the first 200 rows must
                        // then agree between the single-record check and that set.
                        var kume = app.Listele(vk, erisim, "id ASC", 100000).Select(k => k.Id).ToHashSet();
                        foreach (var kayit in app.Listele(vk, null, "id ASC", 200))
                        {
                            if (app.Motor.ErisimVar(vk, kayit.Id) != kume.Contains(kayit.Id))
                            {
                                throw new Hata($"liste_kosul ile kayıt erişimi uyuşmuyor: {vk} #{kayit.Id} (listede {(kume.Contains(kayit.Id) ? "var" : "yok")}).");
                            }
                        }
                    });
                }
            }
            foreach (var (rk, r) in tanim.Raporlar)
            {
                if (!r.Ozel && app.Raporlar.Erisebilir(r))
                {
                    Adim("Rol " + rol + " rapor " + rk, () => app.Raporlar.Calistir(rk));
                }
            }
            if (RolEkranTestleri is not null)
            {
                Adim("Rol " + rol + " arayüz", () => RolEkranTestleri(new OzTestBaglami(this, app), rol));
            }
        }

        // The role loop leaves the last role logged in, so the first user is restored before the
        // final checks.
        app.Kimlik.OturumAc(kayit);

        // 10) Fonksiyon karşılıkları: tanımdaki her fonksiyonun davranışta karşılığı olmalı.
        if (FonksiyonKontrolu)
        {
            var tasinmayan = davranis.TasinmamisFonksiyonlar(tanim);
            foreach (var f in tasinmayan)
            {
                Kaydet("hata", "Taşınmamış fonksiyon", f);
            }

            if (tasinmayan.Count == 0)
            {
                Kaydet("ok", "Davranışlar", tanim.FonksiyonYollari.Count + " fonksiyon karşılığı kayıtlı");
            }
        }
    }

    /// <summary>Varlığın yazılabilir alanları için örnek değerlerden bir kayıt üretir. Koşullu gösterilen
    /// zorunlu alanların koşul alanı uyumlu değere çekilir; benzersiz metin alanları her çağrıda farklı
    /// bir ek alır.</summary>
    private Kayit OrnekVeri(Uygulama app, VarlikTanim v, int sira)
    {
        var veri = new Kayit();
        foreach (var (ad, a) in v.Alanlar)
        {
            // Virtual, formula and total fields are computed by the system, and the link to the
            // parent is set on save. Sending them would conflict with those values.
            if (a.Sanal || !string.IsNullOrEmpty(a.Formul) || !string.IsNullOrEmpty(a.ToplamKaynak)
                || ad == v.KalemBaglanti)
            {
                continue;
            }

            if (Alan.OrnekDeger(a, app, sira) is { } deger)
            {
                veri[ad] = deger;
            }
        }

        // Zorunlu ve koşullu gösterilen alanın koşul alanı, alanı görünür kılan bir değer taşır
        foreach (var (ad, a) in v.Alanlar)
        {
            // Only required fields with a display condition are adjusted, and only when the
            // example data already holds the condition field. Otherwise the required field would
            // stay hidden and fail validation.
            if (a.GosterEger is { } j && a.Zorunlu && veri.ContainsKey(j.Alan)
                && !j.Deger.Contains(Cevir.Metin(veri[j.Alan])))
            {
                // Only the first allowed value is used. If the condition lists no values, the
                // current value stays and the field may still be hidden.
                veri[j.Alan] = j.Deger.FirstOrDefault() ?? veri[j.Alan];
            }
        }

        // Benzersiz alanlar her çağrıda farklı değer taşır: tek sabit değer tekrar eklemelerde çakışmaya yol açardı
        foreach (var (ad, a) in v.Alanlar)
        {
            if (a.Benzersiz && veri[ad] is string s && a.Tip is "metin" or "otomatik_no")
            {
                // The suffix is the row number plus four hex characters from a hash of the current
                // ticks, e.g. "Ad T900" followed by four characters. This keeps a unique text
                // field distinct across runs and across repeated calls with the same number.
                veri[ad] = s + " T" + sira + Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture)))).ToLowerInvariant()[..4];
            }
        }

        return veri;
    }

    /// <summary>Üste kaydet (ekle) → oku → güncelle → sil. Otomatik üretilen değerler iş kuralına
    /// takılırsa (ör. sözleşme karşı tarafsız olamaz) bu bir sektör tanım değil otomatik test sınırıdır —
    /// uyarı verilir, hata değil; asıl fonksiyon doğruluğu sektörün kendi testlerinde sınanır.</summary>
    private void CrudDene(Uygulama app, string vk, VarlikTanim v)
    {
        List<Kayit>? kalemler = null;
        if (v.Kalemler is { } kt)
        {
            var altV = app.Varlik(kt.Varlik);
            // Two sample line items, numbered 1 and 2, are saved with the parent. The update below
            // sends back only the first one.
            kalemler = [OrnekVeri(app, altV, 1), OrnekVeri(app, altV, 2)];
        }

        var veri = OrnekVeri(app, v, 900);
        long id = 0;
        Adim("CRUD " + vk + ": ekle", () =>
        {
            try { id = app.Kaydet(vk, veri, null, kalemler, KaydetSecenek.SessizSecenek); }
            catch (DogrulamaHatasi e) { Kaydet("uyari", "CRUD " + vk + ": ekle", "Otomatik örnek veri kabul edilmedi (iş kuralı olabilir): " + e.Ozet()); }
            catch (Hata e) { Kaydet("uyari", "CRUD " + vk + ": ekle", "İş kuralı: " + e.Message); }
        });
        // If adding failed or only produced a warning, the id stays 0 and there is nothing to
        // read, update or delete.
        if (id == 0)
        {
            return;
        }

        Adim("CRUD " + vk + ": oku/güncelle", () =>
        {
            var kayit = app.Bul(vk, id) ?? throw new System.InvalidOperationException("Eklenen kayıt okunamadı.");
            app.GorunumAdi(vk, kayit);
            // Bir metin alanını değiştir ve kaydet (kalemlerle birlikte); iş kuralı reddederse uyarı.
            var degisen = new Kayit();
            foreach (var (ad, a) in v.Alanlar)
            {
                // The first plain text field that is not computed and not unique is changed. If
                // none exists, an empty update is sent.
                if (a.Tip == "metin" && !a.Sanal && string.IsNullOrEmpty(a.Formul) && !a.Benzersiz)
                {
                    degisen[ad] = "Güncellendi";
                    break;
                }
            }
            try
            {
                app.Kaydet(vk, degisen, id, kalemler?.Take(1).ToList(), KaydetSecenek.SessizSecenek);
            }
            catch (Hata e)
            {
                Kaydet("uyari", "CRUD " + vk + ": güncelle", "İş kuralı: " + e.Message);
            }

            app.Motor.Detay(vk, id);
            app.Motor.Dokum(vk, id);
        });
        Adim("CRUD " + vk + ": sil", () =>
        {
            if (v.Silinemez)
            {
                return;
            }
            try
            {
                app.Sil(vk, id);
                // A delete that returns without error but leaves the row in place is an error, not
                // a warning.
                if (app.Bul(vk, id) is not null)
                {
                    throw new System.InvalidOperationException("Silinen kayıt hâlâ duruyor.");
                }
            }
            catch (Hata e)
            {
                Kaydet("uyari", "CRUD " + vk + ": sil", "İş kuralı: " + e.Message);
            }
        });
    }

    /// <summary>Formdan yeni kayda giden yolu sınar: örnek değerler formdan gelmiş gibi metne çevrilip
    /// FormKaydet ile gönderilir. Doğrulama veya iş kuralı reddi sınama sınırıdır — uyarı verilir,
    /// hata değil.</summary>
    private void FormGonder(Uygulama app, string vk, VarlikTanim v)
    {
        var veri = new Kayit();
        foreach (var (ad, deger) in OrnekVeri(app, v, 950))
        {
            var a = v.Alanlar[ad];
            veri[ad] = a.Tip switch
            {
                // Formda sayısal alanlar için aynı kültürden yazılan metin girilir (ör. TR virgülü)
                "para" or "ondalik" or "yuzde" => Cevir.Metin(deger).Replace('.', ','),
                // Çoklu alan listeyle gelir
                "coklusecim" => new List<string> { Cevir.Metin(deger) },
                _ => deger is bool b ? (b ? "1" : "0") : Cevir.Metin(deger)
            };
        }

        List<Kayit>? kalemler = null;
        if (v.Kalemler is { } kt)
        {
            var altV = app.Varlik(kt.Varlik);
            var kalem = new Kayit();
            foreach (var (ad, deger) in OrnekVeri(app, altV, 3))
            {
                // List values, such as multi-select fields, are passed through as lists;
                // everything else is turned into text.
                kalem[ad] = Cevir.ListeMi(deger) ? deger : Cevir.Metin(deger);
            }

            kalemler = [kalem];
        }

        Adim("Form " + vk + ": yeni kayıt gönder", () =>
        {
            try
            {
                app.Motor.FormKaydet(vk, null, veri, kalemler);
            }
            catch (DogrulamaHatasi e)
            {
                // Only the first four validation messages are shown, to keep the line short.
                Kaydet("uyari", "Form " + vk, "Otomatik form verisi doğrulamadan geçmedi: " + string.Join(" | ", e.Hatalar.Take(4).Select(h => h.Key + ": " + h.Value)));
            }
            catch (Hata e)
            {
                Kaydet("uyari", "Form " + vk, "İş kuralı: " + e.Message);
            }
        });
    }

    internal bool Adim(string baslik, System.Action fn)
    {
        try
        {
            fn();
            Kaydet("ok", baslik, string.Empty);
            return true;
        }
        catch (System.Exception e)
        {
            Kaydet("hata", baslik, HataMetni(e));
            // aktif işlem kalırsa sonraki adımlar da hatalı kalır; yarım kalan işlem geri alınır.
            if (_app is { Db.IslemdeMi: true })
            {
                _app.Db.IslemiGeriAl();
            }
            return false;
        }
    }

    internal void Kaydet(string durum, string baslik, string mesaj)
        => _sonuc.Satirlar.Add(new OzTestSatiri(durum, baslik, mesaj));

    private static string HataMetni(System.Exception e)
    {
        // Çekirdek dışındaki ilk yığın karesi (sektör kodu) hatanın konumu olarak eklenir
        var kare = new StackTrace(e, true).GetFrames().FirstOrDefault(
            f => f.GetFileName() is not null && f.GetMethod()?.DeclaringType?.Assembly != typeof(OzTest).Assembly);
        var konum = kare is null
            ? string.Empty
            : " (sektör kodu: " + Path.GetFileName(kare.GetFileName()) + ":" + kare.GetFileLineNumber() + ")";
        if (e is DogrulamaHatasi d)
        {
            return "Doğrulama: " + d.Ozet() + konum;
        }

        return e.GetType().Name + ": " + e.Message + konum;
    }

    private OzTestSonucu Bitir(Stopwatch sayac, Uygulama? app, VeriYollari yollar)
    {
        // The field is cleared first, so a later Adim call made after this run cannot roll back a
        // transaction on a disposed application.
        _app = null;
        Temizle(yollar.Kok);
        _sonuc.Sure = sayac.Elapsed;
        return _sonuc;
    }

    private static void Temizle(string klasor)
    {
        try
        {
            // Pooled SQLite connections can keep the database files open, so the pools are cleared
            // before the delete; otherwise the folder often cannot be removed.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (Directory.Exists(klasor))
            {
                Directory.Delete(klasor, recursive: true);
            }
        }
        catch (IOException)
        {
            // geçici klasör temizliği best-effort: kilitli dosya varsa test sonucu yine raporlanır
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
