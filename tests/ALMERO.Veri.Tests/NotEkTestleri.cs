/*
 * Tests the note and attachment services that hang off a record, the scope rules that limit
 * deletion and line-item access, and display names for a self-referencing relation. Each test
 * builds a fresh environment, saves records through the app, switches the session with OturumAc,
 * and then checks the returned ids, the listings and the files on disk.
 */
namespace ALMERO.Veri.Tests;

public class NotEkTestleri
{
    [Fact]
    public void Notlar_BosYazilmazAdlaListelenirYalnizSahibiYaDaYoneticiSiler()
    {
        using var o = KayitTestleri.Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // A whitespace-only note is not stored; Ekle returns 0 instead of a new id.
        Assert.Equal(0, app.Notlar.Ekle("musteri", m, "   "));
        // The text is listed below as "ilk not", so surrounding whitespace is trimmed before
        // saving.
        var yonetici = app.Notlar.Ekle("musteri", m, " ilk not ");
        var per = app.KullaniciOlustur("Per Sonel", "per", TestOrtami.Sifre, "personel");
        // The current user id is captured before the session switch so the test can log back in as
        // the administrator later.
        var admin = app.Kimlik.KullaniciId!.Value;
        app.Kimlik.OturumAc(per);
        var kendi = app.Notlar.Ekle("musteri", m, "benim");
        var notlar = app.Notlar.Listele("musteri", m);
        // Notes come back newest first, and each row carries its author's display name in
        // kullanici_ad next to the text.
        Assert.Equal([("benim", "Per Sonel"), ("ilk not", "Yönetici Kişi")], notlar.Select(n => (n.Metin("metin"), n.Metin("kullanici_ad"))));

        // A staff user cannot delete a note written by someone else and gets Hata, but deleting
        // their own note on the next line succeeds.
        Assert.Throws<Hata>(() => app.Notlar.Sil(yonetici));
        app.Notlar.Sil(kendi);
        app.Kimlik.OturumAc(admin);
        var ikinci = app.Notlar.Ekle("musteri", m, "x");
        app.Kimlik.OturumAc(per);
        app.Notlar.Ekle("musteri", m, "y");
        app.Kimlik.OturumAc(admin);
        // After "x" from the admin and "y" from staff, the newest listed note is "y"; the admin
        // deletes it, which shows an administrator may remove other users' notes.
        app.Notlar.Sil(app.Notlar.Listele("musteri", m)[0].Id);
        Assert.Equal([ikinci, yonetici], app.Notlar.Listele("musteri", m).Select(n => n.Id));
    }

    [Fact]
    public void Ekler_MedyaAltinaKopyalanirBoyutVeYolListelenirSilinceDosyaGider()
    {
        using var o = KayitTestleri.Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        var kaynak = Path.Combine(o.Klasor, "rapor.pdf");
        File.WriteAllBytes(kaynak, new byte[2048]);
        // Without a name argument the copy keeps the source file name; the second call names its
        // copy explicitly.
        var ilk = app.Ekler.Ekle("musteri", m, kaynak);
        var ikinci = app.Ekler.Ekle("musteri", m, kaynak, "Sözleşme.pdf");
        var ekler = app.Ekler.Listele("musteri", m);
        // Attachments are also listed newest first.
        Assert.Equal([ikinci, ilk], ekler.Select(e => e.Id));
        // Copies go under the media folder in a subfolder named "ekler_" plus the entity name, and
        // the row stores both the full path and a forward-slash relative path.
        var yol = Path.Combine(app.Yollar.MedyaKlasoru, "ekler_musteri", "rapor.pdf");
        Assert.Equal(yol, ekler[1]["tam_yol"]);
        Assert.Equal("ekler_musteri/rapor.pdf", ekler[1]["yol"]);
        // For the .pdf source the stored type is application/pdf, the size is the byte count 2048,
        // and the size text matches Tr.BoyutBicim for the same number.
        Assert.Equal(("application/pdf", 2048L, Tr.BoyutBicim(2048)), (ekler[1].Metin("tur"), ekler[1].Tam("boyut"), ekler[1].Metin("boyut_metni")));
        Assert.Equal(Path.Combine(app.Yollar.MedyaKlasoru, "ekler_musteri", "Sözleşme.pdf"), app.Ekler.TamYol(ikinci));

        // Deleting an attachment removes its copy under media but leaves the original source file
        // untouched.
        app.Ekler.Sil(ilk);
        Assert.False(File.Exists(yol));
        Assert.True(File.Exists(kaynak));
        Assert.Equal([ikinci], app.Ekler.Listele("musteri", m).Select(e => e.Id));
    }

    [Fact]
    public void EkSilme_VeKalemErisimi_KaydinKapsaminaBagli()
    {
        // For non-admin sessions the list conditions narrow musteri to rows whose ad matches and
        // siparis to rows whose kod matches; administrators get null, meaning no narrowing.
        using var o = KayitTestleri.Ortam(d => d
            .ListeKosul("musteri", app => app.Kimlik.Yonetici ? null : new Kosul { ["ad"] = "Veli" })
            .ListeKosul("siparis", app => app.Kimlik.Yonetici ? null : new Kosul { ["kod"] = "ACIK" }));
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        var kaynak = Path.Combine(o.Klasor, "a.txt");
        File.WriteAllText(kaynak, "x");
        var ek = app.Ekler.Ekle("musteri", m, kaynak);
        var acik = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["kod"] = "ACIK" }, null, [KayitTestleri.Satir("A", 1m)]);
        // This order has no kod, so it falls outside the staff scope while the first order stays
        // inside it.
        var kapali = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }, null, [KayitTestleri.Satir("B", 1m)]);
        app.Kimlik.OturumAc(app.KullaniciOlustur("Per Sonel", "per", TestOrtami.Sifre, "personel"));

        // Personel müşteriye yazabilir ama Ali kapsamı dışında: eki silemez.
        Assert.Throws<Hata>(() => app.Ekler.Sil(ek));
        Assert.True(File.Exists(app.Ekler.TamYol(ek)));
        // Kalem satırı üst siparişin kapsamını izler.
        Assert.Equal("A", o.Motor.Detay("siparis_kalem", app.Motor.Kalemler("siparis", acik)[0].Id).Kayit["ad"]);
        // A line item whose parent order is out of scope throws, even though the item is requested
        // directly by its own id.
        Assert.Throws<Hata>(() => o.Motor.Detay("siparis_kalem", app.Motor.Kalemler("siparis", kapali)[0].Id));
    }

    [Fact]
    public void GorunumAdi_KendineDonenIliskideDurur()
    {
        // The birim view template refers to its own parent relation, so rendering a name can
        // recurse into another birim.
        using var o = new TestOrtami("""
            {"varliklar":{"birim":{"tekil":"Birim","gorunum":"{ad} / {ust_id}",
              "alanlar":{"ad":"metin","ust_id":{"tip":"iliski","varlik":"birim"}}}}}
            """);
        var app = o.App;
        var a = app.Kaydet("birim", new Kayit { ["ad"] = "A" });
        var b = app.Kaydet("birim", new Kayit { ["ad"] = "B", ["ust_id"] = a });
        // Setting a's parent to b closes the cycle a → b → a; the prefix check shows the name
        // expands through b, and the test only passes if the rendering stops instead of looping.
        app.Kaydet("birim", new Kayit { ["ust_id"] = b }, a);
        Assert.StartsWith("A / B / ", o.Motor.GorunumAdi("birim", a));
    }
}
