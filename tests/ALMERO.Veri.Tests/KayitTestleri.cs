/*
 * Exercises record saving and deletion through the app object built on the shared definition
 * above. The tests cover defaults, two chained money formulas, syncing of line rows and their
 * totals, yearly auto numbers, validation errors collected from one save, save and delete hooks,
 * and the cleanup of rows, attachments, notes and stored files. Each test builds its own
 * environment with Ortam, which installs a default of "K1" for the order's kod field and then
 * applies any extra hooks the test passes. Kaydet returns the record id, and Bul reads the stored
 * record back for the assertions.
 */
namespace ALMERO.Veri.Tests;

public class KayitTestleri
{
    // Kayıt, ekran ve not/ek testlerinin ortak tanımı: kalemli sipariş (varsayılanlar, ters sırada iki formül,
    // yıla göre numara), dövizli ödeme listesi, salt okunur arşiv, rol ve koşullu işlem/belgeler.
    internal const string Tanim = """
    {"roller":{"personel":"Personel"},"varliklar":{
     "musteri":{"gorunum":"ad","alanlar":{"ad":{"tip":"metin","zorunlu":true,"benzersiz":true},"vip":"evethayir",
       "etiketler":{"tip":"coklusecim","secenekler":["a","b"]}}},
     "arsiv":{"salt_okunur":true,"alanlar":{"ad":"metin"}},
     "odeme":{"alanlar":{"aciklama":"metin","tarih":"tarih","tutar":{"tip":"para","toplam":true,"doviz_alani":"doviz"},
       "doviz":"metin","musteri_id":{"tip":"iliski","varlik":"musteri"}}},
     "siparis":{"gorunum":"no","izinler":{"personel":"oku"},
      "islemler":[{"etiket":"Onayla","roller":["yonetici"]},{"etiket":"Kapat","kosul":{"$fn":"k"}}],"alanlar":{
       "no":{"tip":"otomatik_no","onek":"SP","hane":3},
       "musteri_id":{"tip":"iliski","varlik":"musteri","zorunlu":true},
       "tarih":{"tip":"tarih","varsayilan":"bugun"},
       "teslim":{"tip":"tarih","varsayilan":"bugun+3"},
       "sorumlu":{"tip":"kullanici","varsayilan":"kullanici"},
       "kod":{"tip":"metin","varsayilan":{"$fn":"kod"}},
       "belge":"dosya","durum":{"tip":"secim","secenekler":["acik","iptal"]},
       "neden":{"tip":"metin","goster_eger":{"alan":"durum","deger":"iptal"}},"notu":{"tip":"uzunmetin","grup":"Ek"},
       "ara":"para",
       "genel":{"tip":"para","formul":"ara + kdv"},
       "kdv":{"tip":"para","formul":"ara * 20 / 100"}},
      "kalemler":{"varlik":"siparis_kalem","alan":"siparis_id","en_az":1,"toplamlar":{"ara":"tutar"}}},
     "siparis_kalem":{"alanlar":{"siparis_id":{"tip":"iliski","varlik":"siparis"},"sira":"sayi",
       "ad":{"tip":"metin","zorunlu":true},"tutar":"para","teslim":{"tip":"evethayir","formdan_gizle":true},
       "durum":{"tip":"secim","secenekler":["acik","kapali"],"varsayilan":"acik","formdan_gizle":true}}}},
     "belgeler":{"fis":{"varlik":"siparis","dosya":"fis.html","roller":["yonetici"]},
       "irsaliye":{"varlik":"siparis","dosya":"irs.html","kosul":{"$fn":"k"}}}}
    """;

    /// <summary>
    /// The kod default is registered before the caller's configuration runs, so a test's own hooks
    /// are added on top of it; the assertions expecting "K1" depend on this default.
    /// </summary>
    internal static TestOrtami Ortam(Action<Davranis>? ek = null) =>
        new(Tanim, d => { d.Varsayilan("siparis", "kod", _ => "K1"); ek?.Invoke(d); });

    /// <summary>
    /// Builds one line row. A null id makes it a new row, while an id of a row already under the
    /// same order keeps that row.
    /// </summary>
    internal static Kayit Satir(string ad, decimal? tutar = null, long? id = null) =>
        new() { ["id"] = id, ["ad"] = ad, ["tutar"] = tutar };

    [Fact]
    public void Kaydet_VarsayilanlarYalnizYenideFormullerIkiTurdaDenetimFarki()
    {
        using var o = Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // The second row has an empty name and no amount, so it is dropped rather than rejected,
        // and only one line row is stored.
        var id = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }, null, [Satir("A", 100m), Satir("", null)]);
        var k = app.Bul("siparis", id)!;
        Assert.Empty(app.Tanim.Hatalar);
        // tarih gets "bugun", teslim gets "bugun+3" (today plus three days as yyyy-MM-dd) and
        // sorumlu gets the logged-in user's id.
        Assert.Equal(Tr.Bugun(), k["tarih"]);
        Assert.Equal(Saat.Bugun.AddDays(3).ToString("yyyy-MM-dd"), k["teslim"]);
        Assert.Equal(app.Kimlik.KullaniciId, k.TamVeyaNull("sorumlu"));
        Assert.Equal("K1", k["kod"]);
        // ara comes from the line totals, here only row A at 100. Then kdv = 100 * 20 / 100 = 20
        // and genel = 100 + 20 = 120, even though genel is declared before kdv in the definition.
        Assert.Equal(100m, k["ara"]);
        Assert.Equal(120m, k["genel"]);
        Assert.Single(app.Motor.Kalemler("siparis", id));

        // This update passes an explicit null for tarih and a new kod, with no row list. Defaults
        // apply only to new records, so tarih stays null instead of being refilled, and genel
        // stays 120.
        app.Kaydet("siparis", new Kayit { ["tarih"] = null, ["kod"] = "K2" }, id);
        k = app.Bul("siparis", id)!;
        Assert.Null(k["tarih"]);
        Assert.Equal(120m, k["genel"]);
        // The audit summary of the update lists changed fields only: kod moved from K1 to K2,
        // while ara, whose value did not change, is absent.
        var ozet = app.SonIslemler(1)[0];
        Assert.Equal("guncelle", ozet["islem"]);
        Assert.Contains("Kod: K1 → K2", ozet.Metin("ozet"));
        Assert.DoesNotContain("Ara", ozet.Metin("ozet"));
    }

    [Fact]
    public void Kaydet_KalemSatirlariEsitlenir()
    {
        using var o = Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // Order a gets rows X and Y, and order b gets row Z, whose id is later passed under order
        // a.
        var a = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }, null, [Satir("X", 10m), Satir("Y", 20m)]);
        var b = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }, null, [Satir("Z", 5m)]);
        var y = app.Motor.Kalemler("siparis", a)[1].Id;
        var z = app.Motor.Kalemler("siparis", b)[0].Id;

        // Passing null for the record saves only the rows. The first row has a blank name and an
        // empty-string amount and is dropped. Z2 carries the id of a row of order b, Y2 carries
        // the id of a's row Y, and X is not listed.
        app.Kaydet("siparis", null, a, [new Kayit { ["ad"] = " ", ["tutar"] = "" }, Satir("Z2", 1m, z), Satir("Y2", 7m, y)]);
        var satirlar = app.Motor.Kalemler("siparis", a);
        // sira is renumbered 1 and 2 from the positions of the rows that survive, ignoring the
        // dropped blank row.
        Assert.Equal([("Z2", 1L), ("Y2", 2L)], satirlar.Select(s => (s.Metin("ad"), s.Tam("sira"))));
        Assert.Equal(y, satirlar[1].Id);
        // A row id from another order is not reused, so Z2 becomes a new row and b's row Z keeps
        // its name "Z".
        Assert.NotEqual(z, satirlar[0].Id);
        // ara is recomputed from the new rows: 1 + 7 = 8.
        Assert.Equal(8m, app.Bul("siparis", a)!["ara"]);
        Assert.Equal("Z", app.Bul("siparis_kalem", z)!["ad"]);
        // X was removed from a, which leaves a's two rows plus b's one row.
        Assert.Equal(3, app.Say("siparis_kalem"));

        // An all-empty row is dropped, which leaves zero rows against en_az 1. The error is keyed
        // under _kalemler, and the existing rows stay untouched.
        var h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("siparis", null, a, [Satir("")]));
        Assert.Equal("En az 1 satır girilmelidir.", h.Hatalar["_kalemler"]);
        Assert.Equal(2, app.Motor.Kalemler("siparis", a).Count);
    }

    [Fact]
    public void Kaydet_OtomatikNoYilaGoreVeElleGirileniAtlar()
    {
        using var o = Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // Saves an order with the clock fixed to March 1 of the given year and returns its stored
        // number; a null no leaves the number to be generated.
        string No(object? no = null, int yil = 2025)
        {
            using var _ = Saat.Sabitle(new DateTime(yil, 3, 1));
            return app.Bul("siparis", app.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["no"] = no }))!.Metin("no");
        }
        // A number entered by hand is kept as given, taking sequence 2 of 2025.
        Assert.Equal("SP-2025-002", No("SP-2025-002"));
        // Generation starts at 1, and the next call skips 2, already taken by the manual entry, to
        // give 3. hane 3 pads the sequence to three digits.
        Assert.Equal("SP-2025-001", No());
        Assert.Equal("SP-2025-003", No());
        // The sequence is counted per year, so 2026 restarts at 001.
        Assert.Equal("SP-2026-001", No(yil: 2026));

        // {sira}'sız biçim her turda aynı numarayı verir; sayaç döngüsü takılmaz.
        using var o2 = new TestOrtami("""{"varliklar":{"belge":{"alanlar":{"no":{"tip":"otomatik_no","onek":"B","bicim":"{onek}-{yil}"}}}}}""");
        o2.App.Kaydet("belge", new Kayit());
        // The assertion is on the second save, made after the first has already taken the same
        // number.
        Assert.Equal("B-" + Saat.Simdi.Year, o2.App.Bul("belge", o2.App.Kaydet("belge", new Kayit()))!["no"]);
    }

    [Fact]
    public void Kaydet_TumHatalarBirlikteHicbirSeyYazilmaz()
    {
        using var o = Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // One failing save reports every problem together: the missing customer, an unknown user
        // id in sorumlu and a row without a name. The all-empty first row is dropped, so the row
        // with amount 5 is reported as row 0, "1. satır".
        var h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("siparis", new Kayit { ["sorumlu"] = 999 }, null, [Satir(""), Satir("", 5m)]));
        Assert.Equal("Bu alan zorunludur.", h.Hatalar["musteri_id"]);
        Assert.Equal("Seçilen kullanıcı bulunamadı.", h.Hatalar["sorumlu"]);
        Assert.StartsWith("1. satır, Ad:", h.Hatalar["kalem.0.ad"]);
        // A musteri_id that points to no record gets its own message, distinct from the
        // required-field one.
        h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("siparis", new Kayit { ["musteri_id"] = 999 }));
        Assert.Equal("Seçilen kayıt bulunamadı.", h.Hatalar["musteri_id"]);
        // Neither failing save wrote an order or a line row.
        Assert.Equal(0, app.Say("siparis") + app.Say("siparis_kalem"));

        var m2 = app.Kaydet("musteri", new Kayit { ["ad"] = "Veli" });
        // ad is unique, so renaming m2 to a name already in use fails.
        h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" }, m2));
        Assert.Equal("Bu değer başka bir kayıtta zaten kullanılıyor.", h.Hatalar["ad"]);
        // Re-saving m with its own name passes, because the uniqueness check excludes the record
        // being saved.
        app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" }, m);
    }

    [Fact]
    public void Kaydet_KancaKaydiDegistirirSonrakiHataHepsiniGeriAlir()
    {
        // The before-save hook replaces the record with a copy whose ara is 50. The after-save
        // hook throws when kod is HATA.
        using var o = Ortam(d => d
            .KaydetOnce("siparis", (k, e, app, kl) => new Kayit(k) { ["ara"] = 50m, ["kod"] = k["kod"] })
            .KaydetSonra("siparis", (k, e, app, kl) => { if (k.Metin("kod") == "HATA") throw new Hata("kanca"); }));
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        var id = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m });
        // With the hook's ara of 50, kdv = 50 * 20 / 100 = 10 and genel = 60, so the formulas run
        // on the record the hook returns.
        Assert.Equal(60m, app.Bul("siparis", id)!["genel"]);
        var islem = app.SonIslemler(100).Count;

        // The after-save hook fails both a new order with rows and an update of the existing
        // order.
        Assert.Throws<Hata>(() => app.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["kod"] = "HATA" }, null, [Satir("A", 1m)]));
        Assert.Throws<Hata>(() => app.Kaydet("siparis", new Kayit { ["kod"] = "HATA" }, id, [Satir("A", 1m)]));
        // Everything from the failed saves is rolled back: there is no second order and no line
        // rows, kod is still K1, and no audit entries were added.
        Assert.Equal(1, app.Say("siparis"));
        Assert.Equal(0, app.Say("siparis_kalem"));
        Assert.Equal("K1", app.Bul("siparis", id)!["kod"]);
        Assert.Equal(islem, app.SonIslemler(100).Count);
        // The failed insert did not use up a number, so after 001 the next order gets 002.
        Assert.Equal("SP-" + Saat.Simdi.Year + "-002", app.Bul("siparis", app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }))!["no"]);
    }

    [Fact]
    public void Sil_BagliKayitReddedilirEkNotKalemDosyaSilinirBagliDosyaKalir()
    {
        // The before-delete hook blocks deleting an order whose kod is KILIT.
        using var o = Ortam(d => d.SilOnce("siparis", (k, app) => { if (k.Metin("kod") == "KILIT") throw new Hata("kilitli"); }));
        var app = o.App;
        var kaynak = Path.Combine(o.Klasor, "kaynak.txt");
        File.WriteAllText(kaynak, "x");
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // Registers kaynak as a stored file for the belge field. DosyaYolu resolves the value
        // until the owning order is deleted.
        var belge = app.DosyaKaydet(kaynak, "belge");
        var id = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["belge"] = belge, ["kod"] = "KILIT" }, null, [Satir("A", 1m), Satir("B", 2m)]);
        var ek = app.Ekler.TamYol(app.Ekler.Ekle("siparis", id, kaynak))!;
        app.Notlar.Ekle("siparis", id, "not");
        // A second order refers to kaynak through DosyaKaydet with the third argument true. The
        // end of the test shows that deleting this order leaves kaynak on disk.
        var bagli = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["belge"] = app.DosyaKaydet(kaynak, "x", true) });

        // The customer is still referenced by orders, so deleting it is refused.
        Assert.Contains("bu kayda bağlı", Assert.Throws<Hata>(() => app.Sil("musteri", m)).Message);
        // The hook's refusal leaves the attachment file and the stored belge in place.
        Assert.Throws<Hata>(() => app.Sil("siparis", id));
        Assert.True(File.Exists(ek) && app.DosyaYolu(belge) != null);
        // Deleting a line row is checked against its parent entity, which YetkiliSil reports as
        // siparis.
        Assert.Equal("siparis", app.Motor.YetkiliSil("siparis_kalem", app.Motor.Kalemler("siparis", id)[0].Id));

        // Clearing kod lets the delete hook pass.
        app.Kaydet("siparis", new Kayit { ["kod"] = "" }, id);
        // Deleting the order also removes its line rows, attachments and notes, the attachment
        // file and the stored belge file.
        app.Sil("siparis", id);
        Assert.Null(app.Bul("siparis", id));
        Assert.Equal(0, app.Say("siparis_kalem"));
        Assert.Empty(app.Ekler.Listele("siparis", id));
        Assert.Empty(app.Notlar.Listele("siparis", id));
        Assert.False(File.Exists(ek));
        Assert.Null(app.DosyaYolu(belge));
        // Deleting the second order removes the record, but the kaynak file it referred to
        // remains.
        app.Sil("siparis", bagli);
        Assert.True(File.Exists(kaynak));
    }
}
