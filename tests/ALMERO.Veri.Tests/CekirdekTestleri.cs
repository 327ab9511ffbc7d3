/*
 * Checks the core path from a JSON definition to stored records. TanimYukleyici parses and
 * validates definitions, and Uygulama builds or migrates the tables in a data folder. Kaydet,
 * FormKaydet and the Motor then read back computed totals, numbering, audit rows and masked
 * values. The schema test reopens the same folder with a second Uygulama, so it disposes the first
 * application before doing so.
 */
namespace ALMERO.Veri.Tests;

public class CekirdekTestleri
{
    /// <summary>
    /// Despite its name, this defines three entities. siparis lists siparis_kalem rows through
    /// siparis_id and sums their tutar into its toplam, which makes siparis the parent of
    /// siparis_kalem.
    /// </summary>
    private const string IkiVarlik = """
        { "varliklar": {
            "cari": { "alanlar": { "ad": { "tip": "metin", "zorunlu": true } } },
            "siparis": { "alanlar": {
                "cari_id": { "tip": "iliski", "varlik": "cari" },
                "toplam": { "tip": "para" } },
              "kalemler": { "varlik": "siparis_kalem", "alan": "siparis_id", "toplamlar": { "toplam": "tutar" } } },
            "siparis_kalem": { "alanlar": {
                "siparis_id": { "tip": "iliski", "varlik": "siparis" },
                "tutar": { "tip": "para" } } } } }
        """;

    [Fact]
    public void TanimYuklenir_YapisalHatalarBildirilir()
    {
        var t = TanimYukleyici.Yukle(IkiVarlik);
        Assert.Empty(t.Hatalar);
        Assert.Equal("siparis", t.Varlik("siparis_kalem").KalemUst);

        // Each field carries exactly one structural fault. The four messages below therefore
        // account for every error, and the count check catches any extra one.
        var bozuk = TanimYukleyici.Yukle("""
            { "varliklar": { "cari": { "alanlar": {
                "ad": { "tip": "yazi" },
                "not": { "tip": "metin", "genislik": "genis" },
                "tur": { "tip": "secim" },
                "grup_id": { "tip": "iliski", "varlik": "grup" } } } } }
            """);
        var h = string.Join("\n", bozuk.Hatalar);
        Assert.Contains("cari.ad: bilinmeyen alan tipi 'yazi'", h);
        Assert.Contains("cari.not.genislik", h);
        Assert.Contains("cari.tur: secim alanı için 'secenekler' gerekli", h);
        Assert.Contains("cari.grup_id: ilişki hedefi bulunamadı ('grup')", h);
        Assert.Equal(4, bozuk.Hatalar.Count);
        // Bozuk alanlar kullanılabilir bir değere düşer.
        Assert.Equal("metin", bozuk.Varlik("cari").Alan("ad")!.Tip);
        Assert.Equal("yarim", bozuk.Varlik("cari").Alan("not")!.Genislik);
    }

    [Fact]
    public void Uygulama_TablolariKurar_YeniAlaninKolonunuEkler()
    {
        using var o = new TestOrtami(IkiVarlik, kur: false);
        foreach (var tablo in new[] { "sistem_kullanici", "sistem_ayar", "sistem_kayit", "sistem_sayac", "cari", "siparis", "siparis_kalem" })
            Assert.True(o.App.Db.TabloVar(tablo), tablo);
        o.App.Db.Ekle("cari", new Kayit { ["ad"] = "Eski" });
        o.App.Dispose();

        // The string replace adds a telefon field to cari, so the second Uygulama sees one more
        // column than the tables built above.
        var yeni = TanimYukleyici.Yukle(IkiVarlik.Replace("""{ "ad": { "tip": "metin", "zorunlu": true } }""",
            """{ "ad": { "tip": "metin", "zorunlu": true }, "telefon": { "tip": "telefon" } }"""));
        // Opening the same folder with the new definition must add the missing column and keep the
        // row written earlier. It must also store the new definition's fingerprint under
        // sema_parmak.
        using var app = new Uygulama(yeni, new Davranis(), new VeriYollari(o.Klasor), true);
        Assert.Contains("telefon", app.Db.Kolonlar("cari"));
        Assert.Equal("Eski", app.Listele("cari").Single().Metin("ad"));
        Assert.Equal(Dalmenia.Parmak(yeni), app.Ayar("sema_parmak"));
    }

    [Fact]
    public void KalemliKayit_FormulToplamNumaraVeDenetim()
    {
        using var o = new TestOrtami();
        var app = o.App;
        var musteri = app.Kaydet("musteri", new Kayit { ["ad"] = "Ayşe Yılmaz" });
        var urun = app.Kaydet("urun", new Kayit { ["ad"] = "Filtre", ["fiyat"] = 100m });
        // The second row's unit price arrives as the comma-decimal text 50,5. The rows give 2 ×
        // 100 = 200 and 1 × 50.5 = 50.5, so the subtotal is 250.5.
        var id = app.Kaydet("fatura", new Kayit { ["musteri_id"] = musteri }, null,
        [
            new Kayit { ["urun_id"] = urun, ["miktar"] = 2, ["birim_fiyat"] = 100m },
            new Kayit { ["urun_id"] = urun, ["miktar"] = 1, ["birim_fiyat"] = "50,5" },
        ]);
        var f = app.Bul("fatura", id)!;
        Assert.Equal(250.5m, f.Ondalik("ara_toplam"));
        // The asserted tax is exactly one fifth of 250.5, and 250.5 + 50.1 gives the grand total
        // of 300.6.
        Assert.Equal(50.1m, f.Ondalik("kdv"));
        Assert.Equal(300.6m, f.Ondalik("genel_toplam"));
        Assert.Equal([200m, 50.5m], app.Motor.Kalemler("fatura", id).Select(k => k.Ondalik("tutar")));
        var yil = Saat.Simdi.Year;
        // The number is the prefix, the current year and a four-digit counter. The next invoice
        // takes the following counter value.
        Assert.Equal($"FTR-{yil}-0001", f.Metin("no"));
        var ikinci = app.Kaydet("fatura", new Kayit { ["musteri_id"] = musteri });
        Assert.Equal($"FTR-{yil}-0002", app.Bul("fatura", ikinci)!.Metin("no"));

        // Of the two most recent audit entries, the last one belongs to the first invoice, and its
        // summary is that invoice's number.
        var denetim = app.SonIslemler(2).Last();
        Assert.Equal(("ekle", "fatura", id, "Yönetici Kişi"),
            (denetim.Metin("islem"), denetim.Metin("varlik"), denetim.Tam("kayit_id"), denetim.Metin("kullanici_ad")));
        Assert.Equal($"FTR-{yil}-0001", denetim.Metin("ozet"));
    }

    [Fact]
    public void FormKaydet_TurkceGirdiDogrulamaVeMaske()
    {
        using var o = new TestOrtami();
        var m = o.Motor;
        // Form input is Turkish-formatted text: dot thousands and comma decimals parse to 1250.50,
        // and the detail view formats the value back with the currency sign.
        var urun = m.FormKaydet("urun", null, new Kayit { ["ad"] = "Montaj", ["fiyat"] = "1.250,50" });
        Assert.Equal(1250.50m, o.App.Bul("urun", urun)!.Ondalik("fiyat"));
        Assert.Equal("1.250,50 ₺", m.Detay("urun", urun).Bolumler.SelectMany(b => b.Alanlar).Single(a => a.Alan.Anahtar == "fiyat").Metin);
        // A day.month.year date entered on the form is stored in ISO order.
        var randevu = m.FormKaydet("randevu", null, new Kayit { ["konu"] = "Bakım", ["tarih"] = "15.10.2026" });
        Assert.Equal("2026-10-15", o.App.Bul("randevu", randevu)!.Metin("tarih"));

        // A single DogrulamaHatasi carries one message for each failing field, here both tckn and
        // tur.
        var hata = Assert.Throws<DogrulamaHatasi>(() =>
            m.FormKaydet("musteri", null, new Kayit { ["ad"] = "Ali", ["tckn"] = "12345678901", ["tur"] = "kamu" })).Hatalar;
        Assert.Equal("Geçerli bir T.C. kimlik numarası girin.", hata["tckn"]);
        Assert.Equal("Listede olmayan bir seçenek girildi.", hata["tur"]);
        Assert.Equal("En az 0 olmalıdır.", Assert.Throws<DogrulamaHatasi>(() =>
            m.FormKaydet("urun", null, new Kayit { ["ad"] = "Eksi", ["fiyat"] = "-5" })).Hatalar["fiyat"]);

        // Personel TCKN'yi göremez: detaydaki maskeli metni formla geri gönderince saklı değer kalır.
        var tckn = Demo.Tckn();
        var musteri = m.FormKaydet("musteri", null, new Kayit { ["ad"] = "Ali", ["tckn"] = tckn });
        // From here the session belongs to a personel user, whose detail view shows the TCKN only
        // as masked text, with no raw value.
        o.App.Kimlik.OturumAc(o.App.KullaniciOlustur("Personel Kişi", "personel", TestOrtami.Sifre, "personel"));
        var maskeli = m.Detay("musteri", musteri).Bolumler.SelectMany(b => b.Alanlar).Single(a => a.Alan.Anahtar == "tckn");
        Assert.Null(maskeli.Deger);
        Assert.NotEqual(tckn, maskeli.Metin);
        // Posting the masked text back unchanged must not overwrite the stored number, while the
        // other edited fields are saved.
        m.FormKaydet("musteri", musteri, new Kayit { ["ad"] = "Ali Veli", ["tckn"] = maskeli.Metin, ["tur"] = "bireysel" });
        var k = o.App.Bul("musteri", musteri)!;
        Assert.Equal(("Ali Veli", tckn), (k.Metin("ad"), k.Metin("tckn")));
    }
}
