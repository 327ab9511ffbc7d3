/*
 * Tests the screen layer of Motor on KayitTestleri.Ortam. It covers form preparation and saving
 * with role checks, and list queries with filters, search, sorting, paging, totals and row
 * colours. It also covers relation pickers that switch to search mode for large tables, and the
 * detail and print views. Davranis hooks passed to Ortam shape what these calls return, and
 * Personel logs in a personel-role user to check what that user loses.
 */
namespace ALMERO.Veri.Tests;

public class EkranTestleri
{
    private static long Personel(Uygulama app) => app.KullaniciOlustur("Per Sonel", "per", TestOrtami.Sifre, "personel");

    [Fact]
    public void FormHazirla_OnDegerVarsayilanVeYetki()
    {
        using var o = KayitTestleri.Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // Prefill values arrive as form text. The id string becomes a number, the null date
        // becomes today, and the array given for kod is replaced by K1.
        var f = o.Motor.FormHazirla("siparis", null, new Kayit { ["musteri_id"] = m.ToString(), ["tarih"] = null, ["kod"] = new[] { "x" } });
        Assert.Equal(m, f.Kayit["musteri_id"]);
        Assert.Equal(Tr.Bugun(), f.Kayit["tarih"]);
        Assert.Equal("K1", f.Kayit["kod"]);
        Assert.Equal(["ad", "tutar"], f.KalemSutunlari!.Select(a => a.Anahtar));
        var id = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }, null, [KayitTestleri.Satir("A", 1m)]);
        f = o.Motor.FormHazirla("siparis", id);
        Assert.Single(f.Kalemler);
        Assert.EndsWith(" — düzenle", f.Baslik);

        // arsiv is refused with YetkiYokMesaji even in the starting session, both when preparing
        // and when saving a form.
        Assert.Equal(Motor.YetkiYokMesaji, Assert.Throws<Hata>(() => o.Motor.FormHazirla("arsiv")).Message);
        Assert.Throws<Hata>(() => o.Motor.FormKaydet("arsiv", null, new Kayit { ["ad"] = "x" }));
        app.Kimlik.OturumAc(Personel(app));
        // As personel, preparing or saving the existing siparis fails and its kod stays K1, while
        // the musteri form can still be prepared.
        Assert.Throws<Hata>(() => o.Motor.FormHazirla("siparis", id));
        Assert.Throws<Hata>(() => o.Motor.FormKaydet("siparis", id, new Kayit { ["kod"] = "x" }));
        Assert.Equal("K1", app.Bul("siparis", id)!["kod"]);
        o.Motor.FormHazirla("musteri");
    }

    [Fact]
    public void FormKaydet_IsaretsizKutuBosCokluSecimKalemlerDegisir()
    {
        using var o = KayitTestleri.Ortam();
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali", ["vip"] = true, ["etiketler"] = new[] { "a", "b" } });
        // A form that omits vip and etiketler clears them: the unchecked box saves 0 and the empty
        // multi-select saves null.
        o.Motor.FormKaydet("musteri", m, new Kayit { ["ad"] = "Ali Can" });
        var k = app.Bul("musteri", m)!;
        Assert.Equal(0L, k["vip"]);
        Assert.Null(k["etiketler"]);
        app.Kaydet("musteri", new Kayit { ["vip"] = null }, m);
        Assert.Equal(0L, app.Bul("musteri", m)!["vip"]);
        var id = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m }, null, [KayitTestleri.Satir("A", 1m), KayitTestleri.Satir("B", 2m)]);
        // Saving the form with one kalem row replaces both existing rows. Its tutar 3,50 parses as
        // 3.5 and becomes the parent's ara.
        o.Motor.FormKaydet("siparis", id, new Kayit { ["musteri_id"] = m.ToString() }, [new Kayit { ["ad"] = "C", ["tutar"] = "3,50" }]);
        Assert.Equal(["C"], o.Motor.Kalemler("siparis", id).Select(s => s.Metin("ad")));
        Assert.Equal(3.5m, app.Bul("siparis", id)!["ara"]);
        // Formda gösterilmeyen kalem alanları var olan satırda korunur.
        var c = o.Motor.Kalemler("siparis", id)[0].Id;
        app.Kaydet("siparis_kalem", new Kayit { ["teslim"] = true, ["durum"] = "kapali" }, c);
        // Passing the row's id updates that row in place. teslim and durum, which the form does
        // not show, keep their values, while tutar becomes 4.
        o.Motor.FormKaydet("siparis", id, new Kayit { ["musteri_id"] = m.ToString() }, [new Kayit { ["id"] = c.ToString(), ["ad"] = "C", ["tutar"] = "4" }]);
        var satir = app.Bul("siparis_kalem", c)!;
        Assert.Equal((1L, "kapali", 4m), (satir["teslim"], satir["durum"], satir["tutar"]));
    }

    [Fact]
    public void ListeSorgula_FiltreAramaSiralamaSayfaKapsam()
    {
        // ListeKosul hides every odeme whose aciklama is gizli from all the queries below.
        using var o = KayitTestleri.Ortam(d => d.ListeKosul("odeme", _ => new Kosul { ["aciklama !="] = "gizli" }));
        var app = o.App;
        long Ode(string aciklama, string? tarih, decimal tutar) =>
            app.Kaydet("odeme", new Kayit { ["aciklama"] = aciklama, ["tarih"] = tarih, ["tutar"] = tutar });
        Ode("kira ocak", "2025-01-10", 30m);
        var subat = Ode("kira şubat", "2025-02-10", 10m);
        var bos = Ode("avans", null, 20m);
        Ode("fatura", "2025-03-01", 5m);
        Ode("gizli", "2025-02-11", 99m);
        List<long> Idler(ListeIstegi i) => o.Motor.ListeSorgula("odeme", i).Kayitlar.Select(k => k.Id).ToList();

        // A null filter value selects only the row whose date is empty.
        Assert.Equal([bos], Idler(new ListeIstegi().Filtre("tarih", null)));
        var aralik = new ListeIstegi();
        // The __bas and __bit bounds accept both day.month.year and ISO text. The hidden gizli row
        // falls inside this range but stays excluded.
        aralik.Filtreler["tarih__bas"] = "01.02.2025";
        aralik.Filtreler["tarih__bit"] = "2025-02-28";
        Assert.Equal([subat], Idler(aralik));
        Assert.Equal(2, Idler(new ListeIstegi { Arama = "kira" }).Count);
        // A numeric search term also matches the record id.
        Assert.Equal([bos], Idler(new ListeIstegi { Arama = bos.ToString() }));
        var sirali = o.Motor.ListeSorgula("odeme", new ListeIstegi { Siralama = "-tutar" });
        // -tutar sorts in descending order. The hidden 99 is absent, so the total is 30 + 20 + 10
        // + 5 = 65.
        Assert.Equal([30m, 20m, 10m, 5m], sirali.Kayitlar.Select(k => k["tutar"]));
        Assert.Equal(65m, sirali.Toplamlar["tutar"]);
        // A sort key with other characters is not used, and the order falls back to id DESC.
        Assert.Equal("id DESC", o.Motor.ListeSorgula("odeme", new ListeIstegi { Siralama = "tutar;--" }).Siralama);
        // Four visible rows at 3 per page give 2 pages. The requested page 9 is clamped to 2,
        // which holds the one remaining row.
        var sayfa = o.Motor.ListeSorgula("odeme", new ListeIstegi { Adet = 3, Sayfa = 9 });
        Assert.Equal((2, 2, 4), (sayfa.Sayfa, sayfa.SayfaSayisi, sayfa.Toplam));
        Assert.Single(sayfa.Kayitlar);
    }

    [Fact]
    public void ListeSorgula_DovizliToplamVeSatirRengi()
    {
        // SatirRengi colours rows whose tutar is above 7, so only the 10 row appears in
        // SatirRenkleri.
        using var o = KayitTestleri.Ortam(d => d.SatirRengi("odeme", (k, _) => k.Ondalik("tutar") > 7 ? "kirmizi" : null));
        var app = o.App;
        var a = app.Kaydet("odeme", new Kayit { ["tutar"] = 10m, ["doviz"] = "USD" });
        app.Kaydet("odeme", new Kayit { ["tutar"] = 5m, ["doviz"] = "USD" });
        app.Kaydet("odeme", new Kayit { ["tutar"] = 0m, ["doviz"] = "EUR" });
        var l = o.Motor.ListeSorgula("odeme");
        // The zero-amount EUR row does not make the total mixed, so 10 + 5 = 15 is shown with the
        // USD symbol. A non-zero EUR row changes the total to Karışık döviz.
        Assert.Equal(Tr.ParaBicim(15m, Tr.DovizSimgesi("USD")), l.ToplamMetni("tutar", app));
        Assert.Equal(new Dictionary<long, string> { [a] = "kirmizi" }, l.SatirRenkleri);
        app.Kaydet("odeme", new Kayit { ["tutar"] = 1m, ["doviz"] = "EUR" });
        Assert.Equal("Karışık döviz", o.Motor.ListeSorgula("odeme").ToplamMetni("tutar", app));
    }

    [Fact]
    public void IliskiSecenekleri_AramaKipiVeMevcutDeger()
    {
        using var o = KayitTestleri.Ortam();
        var app = o.App;
        var ali = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali 10" });
        app.Kaydet("musteri", new Kayit { ["ad"] = "Ali 9" });
        var a = app.Varlik("siparis").Alanlar["musteri_id"];
        // Options are sorted by the number inside the name, so 9 comes before 10.
        Assert.Equal(["Ali 9", "Ali 10"], o.Motor.IliskiFiltreSecenekleri(a)!.Select(s => s.Ad));
        var f = o.Motor.FormIliskiSecenekleri(a);
        Assert.False(f.AramaKipi);
        Assert.Equal(2, f.Secenekler.Count);

        // Inserts 400 more customers, making 402 rows in total.
        app.Db.Sorgu("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 400) INSERT INTO musteri (ad, vip) SELECT 'Veli ' || i, 0 FROM n");
        // With this many rows the filter gets no option list. The form switches to search mode and
        // offers only the current value, while Toplam still counts every row.
        Assert.Null(o.Motor.IliskiFiltreSecenekleri(a));
        f = o.Motor.FormIliskiSecenekleri(a, ali);
        Assert.True(f.AramaKipi);
        Assert.Equal(402, f.Toplam);
        Assert.Equal([(ali, "Ali 10")], f.Secenekler.Select(s => (s.Id, s.Ad)));
        Assert.Equal(["Veli 399"], o.Motor.IliskiAra("musteri", "eli 399").Select(s => s.Ad));
    }

    [Fact]
    public void Detay_VeDokum_BolumKalemAltListeIslemBelgeNotEkGecmis()
    {
        // Operation 1 of siparis is offered only while durum is acik, and the irsaliye document is
        // never offered.
        using var o = KayitTestleri.Ortam(d => d
            .IslemKosulu("siparis", 1, (k, _) => k.Metin("durum") == "acik")
            .BelgeKosulu("irsaliye", (k, _) => false));
        var app = o.App;
        var m = app.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        app.Kaydet("odeme", new Kayit { ["musteri_id"] = m, ["tutar"] = 1m });
        var id = app.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["durum"] = "acik", ["neden"] = "x", ["notu"] = "uzun not" },
            null, [KayitTestleri.Satir("A", 1m), KayitTestleri.Satir("B", 2m)]);
        var dosya = Path.Combine(o.Klasor, "a.txt");
        File.WriteAllText(dosya, "x");
        app.Notlar.Ekle("siparis", id, "not");
        app.Ekler.Ekle("siparis", id, dosya);

        var d = o.Motor.Detay("siparis", id);
        Assert.Equal(["", "Ek"], d.Bolumler.Select(b => b.Baslik));
        Assert.DoesNotContain(d.Bolumler[0].Alanlar, x => x.Alan.Anahtar == "neden");
        Assert.Equal(2, d.Kalemler!.Satirlar.Count);
        Assert.Equal(("siparis", id), o.Motor.Detay("siparis_kalem", d.Kalemler.Kayitlar[0].Id).UstKayit);
        // The total row leaves the first column empty and shows ara formatted by Alan.Goster, here
        // 1 + 2 = 3.
        Assert.Equal([null, Alan.Goster(d.Varlik.Alanlar["ara"], 3m, app)], d.Kalemler.ToplamSatiri!);
        Assert.Empty(d.AltListeler);
        Assert.Equal(["Onayla", "Kapat"], d.Islemler.Select(i => i.Etiket));
        Assert.Equal(["fis"], d.Belgeler.Select(b => b.Anahtar));
        Assert.Equal("Yönetici Kişi", Assert.Single(d.Notlar)["kullanici_ad"]);
        Assert.Single(d.Ekler);
        // The newest history entry is the attachment, which was added last.
        Assert.Equal("ek", d.Gecmis[0]["islem"]);
        // A siparis has no child lists, while the customer lists both its payments and its orders.
        Assert.Equal(["odeme", "siparis"], o.Motor.Detay("musteri", m).AltListeler.Select(a => a.Varlik.Anahtar));

        var dk = o.Motor.Dokum("siparis", id);
        // The print view drops the Belge and Neden fields, lists the long text separately and
        // collects the total fields.
        Assert.DoesNotContain(dk.Ciftler, c => c.Etiket is "Belge" or "Neden");
        Assert.Equal([("Notu", "uzun not")], dk.UzunMetinler);
        Assert.Equal(["Ara", "Genel", "Kdv"], dk.Toplamlar.Select(t => t.Etiket));
        Assert.Equal(2, dk.Kalemler!.Satirlar.Count);

        app.Kimlik.OturumAc(Personel(app));
        d = o.Motor.Detay("siparis", id);
        // As personel, only Kapat remains, no documents are offered and the record cannot be
        // edited.
        Assert.Equal(["Kapat"], d.Islemler.Select(i => i.Etiket));
        Assert.Empty(d.Belgeler);
        Assert.False(d.Yazabilir);
    }
}
