/*
 * Checks the read-side features built on stored records and the permissions that trim them per
 * role. The Is tests run on the default or demo definition. The other tests use the inline
 * definition through Ortam, which adds a list condition limiting non-admin users to bolge A and a
 * custom report function. Those tests usually pin the clock with Saat.Sabitle and check results as
 * the setup administrator. They then log in a personel user with PersonelGir and check what that
 * role no longer sees.
 */
namespace ALMERO.Veri.Tests;

/// <summary>Pano, raporlar, takvim, hatırlatmalar, arama, menü, işlem geçmişi ve ayarlar.</summary>
public class GorunumTestleri
{
    /// <summary>
    /// kisi is read-only for personel and gizli is denied to them, while is has no izinler entry
    /// yet still reaches personel. Several reports and one dashboard card refer to a field yok that
    /// does not exist, so their error handling can be checked. dogum reminds 10 days ahead, up to 3
    /// days late, and only for aktif records.
    /// </summary>
    private const string Tanim = """
    {
      "ad": "Görünüm Deneme",
      "roller": { "personel": "Personel" },
      "varliklar": {
        "kisi": { "baslik": "Kişiler", "tekil": "Kişi", "ikon": "kisi", "gorunum": "ad", "izinler": { "personel": "oku" },
          "alanlar": {
            "ad": { "tip": "metin" }, "bolge": { "tip": "metin", "etiket": "Bölge" }, "tutar": { "tip": "para" },
            "puan": { "tip": "sayi" }, "tarih": { "tip": "tarih" }, "aktif": { "tip": "evethayir", "varsayilan": true },
            "dogum": { "tip": "tarih", "hatirlat": 10, "geciken_gun": 3, "hatirlat_kosul": { "aktif": 1 }, "hatirlat_etiketi": "Doğum günü" },
            "grup": { "tip": "sayi" }
          } },
        "is": { "baslik": "İşler", "tekil": "İş", "ikon": "cekic", "gorunum": "konu",
          "alanlar": { "konu": { "tip": "metin" }, "bas": { "tip": "tarihsaat", "takvim": true } },
          "kalemler": { "varlik": "is_kalem", "alan": "is_id" } },
        "is_kalem": { "alanlar": { "is_id": { "tip": "iliski", "varlik": "is" }, "aciklama": { "tip": "metin" } } },
        "gizli": { "baslik": "Gizliler", "tekil": "Gizli", "izinler": { "personel": "yok" },
          "alanlar": { "ad": { "tip": "metin" }, "son": { "tip": "tarih", "hatirlat": 30 } } }
      },
      "raporlar": {
        "bolgeye": { "varlik": "kisi", "grupla": "bolge", "tarih_alani": "tarih", "olcumler": { "*": "say", "tutar": "topla", "puan": "ortalama" } },
        "aylik": { "varlik": "kisi", "grupla": "ay:tarih", "tarih_alani": "tarih", "olcumler": { "tutar": "en_cok", "puan": "en_az" } },
        "yillik": { "varlik": "kisi", "grupla": "yil:tarih", "olcumler": { "tutar": "topla" } },
        "gunluk": { "varlik": "kisi", "grupla": "gun:tarih", "olcumler": { "tutar": "topla" } },
        "olcumsuz": { "varlik": "kisi", "grupla": "bolge", "olcumler": {} },
        "yasak": { "varlik": "gizli", "grupla": "ad", "kosul": { "yok": 1 } },
        "ozel": { "baslik": "Özel rapor", "fn": { "$fn": "ozel" } }
      },
      "pano": [
        { "tip": "sayi", "baslik": "Aktif", "varlik": "kisi", "kosul": { "aktif": 1 } },
        { "tip": "toplam", "baslik": "Tutar", "varlik": "kisi", "alan": "tutar", "kosul": { "aktif": 1 } },
        { "tip": "grafik", "baslik": "Aylık", "varlik": "kisi", "tarih": "tarih", "alan": "tutar", "ay": 3 },
        { "tip": "liste", "baslik": "Son", "varlik": "kisi", "alanlar": ["bolge", "tutar"], "sirala": "id DESC", "adet": 2 },
        { "tip": "sayi", "baslik": "Bozuk", "varlik": "kisi", "kosul": { "yok": 1 } },
        { "tip": "sayi", "baslik": "Gizli", "varlik": "gizli" }
      ],
      "menu": [
        { "grup": "Kayıtlar", "ogeler": ["kisi", "is", "gizli"] },
        { "grup": "Saklı", "ogeler": ["gizli", "rapor:yasak"] },
        { "grup": "Araçlar", "ogeler": ["takvim", "rapor:bolgeye", { "etiket": "Site", "url": "https://ornek.test", "ikon": "dunya", "roller": ["yonetici"] }] }
      ],
      "hizli": ["kisi", "is", "gizli"],
      "ayarlar": { "esik": { "tip": "sayi", "varsayilan": 5 }, "acik": "evethayir" }
    }
    """;

    /// <summary>Bölge A ile sınırlı personel kapsamı ve özel rapor fonksiyonuyla ortam.</summary>
    private static TestOrtami Ortam() => new(Tanim, d => d
        .ListeKosul("kisi", app => app.Kimlik.Yonetici ? null : new Kosul { ["bolge"] = "A" })
        .Rapor("ozel", (app, b) => 42));

    /// <summary>Personel rolünde bir kullanıcı oluşturup oturumunu açar.</summary>
    private static void PersonelGir(TestOrtami o)
        => o.App.Kimlik.OturumAc(o.App.KullaniciOlustur("Per Sonel", "per", TestOrtami.Sifre, "personel"));

    /// <summary>
    /// Saves a kisi and returns its id. Every call sets all seven listed fields, so unset ones go
    /// in with their defaults (region A, zero, active) or as null.
    /// </summary>
    private static long Kisi(TestOrtami o, string ad, string bolge = "A", decimal tutar = 0, string? tarih = null, bool aktif = true, int puan = 0, string? dogum = null)
        => o.App.Kaydet("kisi", new Kayit { ["ad"] = ad, ["bolge"] = bolge, ["tutar"] = tutar, ["tarih"] = tarih, ["aktif"] = aktif, ["puan"] = puan, ["dogum"] = dogum });

    // --- İşler (örnek sektör, demo verisiyle)

    [Fact]
    public void Is14_GenelArama()
    {
        using var o = new TestOrtami();
        o.App.Kaydet("musteri", new Kayit { ["ad"] = "Işıl Çelik" });
        // Search follows Turkish case rules, so IŞIL finds a name written Işıl. Results come
        // grouped per entity under the entity title.
        var g = Assert.Single(o.App.Arama.Ara("IŞIL"));
        Assert.Equal("Müşteriler", g.Baslik);
        Assert.Equal("Işıl Çelik", Assert.Single(g.Sonuclar).Ad);
    }

    [Fact]
    public void Is15_PanoHesaplanir()
    {
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        using var o = new TestOrtami(demo: true);
        // Demo data with a fixed clock. The first box counts five customers, and the first card's
        // six-point series sums to the same value as all invoice genel_toplam. The second card
        // lists five rows.
        var p = o.App.Pano.Hesapla();
        Assert.Equal(["Müşteri", "Ödenmemiş"], p.Kutucuklar.Select(k => k.Baslik));
        Assert.Equal("5", p.Kutucuklar[0].Deger);
        Assert.All(p.Kartlar, k => Assert.Null(k.Hata));
        Assert.Equal(6, p.Kartlar[0].Seri!.Count);
        Assert.Equal(o.App.Topla("fatura", "genel_toplam"), p.Kartlar[0].Seri!.Sum(s => s.Deger));
        Assert.Equal(5, p.Kartlar[1].Satirlar!.Count);
        Assert.NotEmpty(p.SonIslemler);
        Assert.Equal(["musteri", "fatura"], p.Hizli.Select(h => h.Varlik));
    }

    [Fact]
    public void Is16_Raporlar()
    {
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        using var o = new TestOrtami(demo: true);
        Assert.Equal(2, o.App.Raporlar.Erisilebilir().Count);
        // musteri_ciro counts 6 records. Its sum equals aylik_ciro's first total, so both reports
        // cover the same invoices.
        var r = o.App.Raporlar.Calistir("musteri_ciro");
        Assert.Equal(["Müşteri", "Kayıt sayısı", "Toplam genel toplam"], r.Basliklar);
        Assert.Equal(6m, r.Toplamlar[0]);
        var a = o.App.Raporlar.Calistir("aylik_ciro");
        Assert.Equal(r.Toplamlar[1], a.Toplamlar[0]);
    }

    [Fact]
    public void Is17_Takvim()
    {
        using var o = new TestOrtami();
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        o.App.Kaydet("randevu", new Kayit { ["konu"] = "Bakım", ["tarih"] = "2026-03-12" });
        // With no argument, the calendar shows the clock's current month, and the appointment is
        // keyed by its ISO date.
        var ay = o.App.Takvim.Ay();
        Assert.Equal("Mart 2026", ay.Baslik);
        var olay = Assert.Single(ay.Olaylar["2026-03-12"]);
        Assert.Equal("Bakım", olay.Ad);
    }

    [Fact]
    public void Is18_Hatirlatmalar()
    {
        using var o = new TestOrtami();
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        var m = o.App.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        o.App.Kaydet("fatura", new Kayit { ["musteri_id"] = m, ["vade"] = "2026-03-15" });
        // An invoice due five days after the fixed clock gives a single reminder within the 30-day
        // window, labelled with its remaining days.
        var h = Assert.Single(o.App.Hatirlatmalar(30));
        Assert.Equal(("Fatura vadesi", 5, "5 gün kaldı"), (h.Etiket, h.Gun, h.DurumMetni));
    }

    [Fact]
    public void Is19_MenuVeHizli()
    {
        using var o = new TestOrtami();
        // The default menu has two groups, and the quick actions come from the hizli list as
        // new-record labels.
        var menu = o.App.MenuGruplari();
        Assert.Equal(["Kayıtlar", "Görünümler"], menu.Select(g => g.Grup));
        Assert.Equal(["Pano", "Takvim", "Müşteriye göre ciro", "Aylık ciro"], menu[1].Ogeler.Select(x => x.Baslik));
        Assert.Equal(["Yeni müşteri", "Yeni fatura"], o.App.HizliOgeler().Select(h => h.Etiket));
    }

    [Fact]
    public void Is20_IslemGecmisi()
    {
        using var o = new TestOrtami();
        var id = o.App.Kaydet("musteri", new Kayit { ["ad"] = "Ali" });
        // Saving a record writes one audit row carrying the record id and the acting user's name.
        // That row is also the newest entry in SonIslemler.
        var g = o.App.IslemGecmisi(new IslemGecmisiFiltresi { Varlik = "musteri" });
        var s = Assert.Single(g.Satirlar);
        Assert.Equal(id, s.Tam("kayit_id"));
        Assert.Equal("Yönetici Kişi", s.Metin("kullanici_ad"));
        Assert.Equal(s.Id, o.App.SonIslemler(1)[0].Id);
    }

    [Fact]
    public void Is21_Ayarlar()
    {
        using var o = new TestOrtami();
        // The company phone set with AyarYaz is read back through Firma. A missing key returns the
        // default passed in.
        o.App.AyarYaz("firma_telefon", "0212 555 00 00");
        Assert.Equal(("Test Firma", "0212 555 00 00"), (o.App.Firma.Ad, o.App.Firma.Telefon));
        Assert.Equal("x", o.App.Ayar("yok", "x"));
    }

    // --- Kurallar

    [Fact]
    public void Pano_KosulKapsamGrafikListeHataVeYetki()
    {
        using var o = Ortam();
        // The definition loads with no errors even though some cards and reports refer to the
        // missing field yok.
        Assert.Empty(o.App.Tanim.Hatalar);
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        Kisi(o, "Ali", "A", 10, "2026-01-05");
        Kisi(o, "Veli", "B", 20, "2026-03-02");
        Kisi(o, "Can", "A", 40, "2026-03-09", aktif: false);
        Kisi(o, "Eski", "A", 80, "2025-12-31");
        o.App.Kaydet("gizli", new Kayit { ["ad"] = "x" });

        // As admin, Aktif skips the inactive record (3) and Tutar sums the active ones: 10 + 20 +
        // 80 = 110. The three-month chart has no condition, so its last month holds 20 + 40 = 60.
        // The previous year's record falls outside and the empty month shows 0. The card on yok
        // reports its own error instead of failing the whole dashboard.
        var p = o.App.Pano.Hesapla();
        Assert.Equal(["Aktif", "Tutar", "Gizli"], p.Kutucuklar.Select(k => k.Baslik));
        Assert.Equal((3m, 110m), (p.Kutucuklar[0].HamDeger, p.Kutucuklar[1].HamDeger));
        var grafik = p.Kartlar.Single(k => k.Baslik == "Aylık");
        Assert.Equal([("Oca 26", 10m), ("Şub 26", 0m), ("Mar 26", 60m)], grafik.Seri!);
        Assert.Equal("para", grafik.Bicim);
        var liste = p.Kartlar.Single(k => k.Baslik == "Son");
        Assert.Equal(["Kişi", "Bölge", "Tutar"], liste.Basliklar!);
        // The list card sorts by id DESC and keeps 2 rows, so the two newest records show. Their
        // cells follow the card's alanlar order.
        Assert.Equal(["Eski", "Can"], liste.Satirlar!.Select(r => r.Gosterge));
        Assert.Equal("A", liste.Satirlar![0].Hucreler[0]);
        Assert.Contains("yok", p.Kartlar.Single(k => k.Baslik == "Bozuk").Hata);
        Assert.NotEmpty(p.SonIslemler);

        // Personel: yalnız A bölgesi, gizli varlığın öğesi yok, son işlemler boş.
        PersonelGir(o);
        // As personel, the list condition keeps only bolge A, so Aktif drops to 2 and Tutar to 10
        // + 80 = 90. The gizli box disappears and the recent-activity list is empty.
        p = o.App.Pano.Hesapla();
        Assert.Equal(["Aktif", "Tutar"], p.Kutucuklar.Select(k => k.Baslik));
        Assert.Equal((2m, 90m), (p.Kutucuklar[0].HamDeger, p.Kutucuklar[1].HamDeger));
        // Kapsam kullanıcının aynı alandaki süzgecinin yerini almaz: B bölgesi süzgeci boş döner.
        Assert.Empty(o.Motor.ListeSorgula("kisi", new ListeIstegi().Filtre("bolge", "B")).Kayitlar);
        // Only bolge A records within the window remain in the chart: 10 + 40 = 50.
        Assert.Equal(50m, p.Kartlar.Single(k => k.Baslik == "Aylık").Seri!.Sum(s => s.Deger));
        Assert.Empty(p.SonIslemler);
    }

    [Fact]
    public void Rapor_GruplarOlcumlerToplamlarPencereVeYetki()
    {
        using var o = Ortam();
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        Kisi(o, "a", "A", 10, "2026-01-05", puan: 4);
        Kisi(o, "b", "A", 30, "2026-01-05", puan: 1);
        Kisi(o, "c", "B", 5, "2025-04-01", puan: 3);
        Kisi(o, "d", "B", 99, "2025-03-31", puan: 9);

        // bolgeye has tarih_alani, so with no range it covers the year ending at the fixed clock,
        // and the record one day before that year is left out. That leaves A (2 records, 40,
        // average 2.5) and B (1, 5). Totals add the counts and sums but leave the average null.
        var r = o.App.Raporlar.Calistir("bolgeye");
        Assert.Equal(("2025-04-01", "2026-03-10"), (r.Bas, r.Bit));
        Assert.Equal(["Bölge", "Kayıt sayısı", "Toplam tutar", "Ortalama puan"], r.Basliklar);
        Assert.Equal(["A", "B"], r.Satirlar.Select(s => s.GrupEtiketi));
        Assert.Equal([2m, 40m, 2.5m], r.Satirlar[0].Degerler);
        Assert.Equal("2,50", r.Satirlar[0].Metinler[2]);
        Assert.Equal([3m, 45m, null], r.Toplamlar);

        // An explicit range includes all four records, and month groups sort in time order. Ocak
        // 2026 has a top tutar of 30 and a lowest puan of 1, and min/max measures get no total.
        var ay = o.App.Raporlar.Calistir("aylik", "2025-01-01", "2026-12-31");
        Assert.Equal(["Tarih", "En yüksek tutar", "En düşük puan"], ay.Basliklar);
        Assert.Equal(["Mart 2025", "Nisan 2025", "Ocak 2026"], ay.Satirlar.Select(s => s.GrupEtiketi));
        Assert.Equal([30m, 1m], ay.Satirlar[2].Degerler);
        Assert.Equal([null, null], ay.Toplamlar);
        // yillik and gunluk have no tarih_alani, so every record appears, grouped by year or by
        // day written day-first. olcumsuz still groups without measure columns.
        Assert.Equal(["2025", "2026"], o.App.Raporlar.Calistir("yillik").Satirlar.Select(s => s.GrupEtiketi));
        Assert.Equal(["31.03.2025", "01.04.2025", "05.01.2026"], o.App.Raporlar.Calistir("gunluk").Satirlar.Select(s => s.GrupEtiketi));
        Assert.Equal(["A", "B"], o.App.Raporlar.Calistir("olcumsuz").Satirlar.Select(s => s.GrupEtiketi));

        // The custom report returns whatever the function registered in Ortam returns.
        Assert.Equal(42, o.App.Raporlar.Ozel("ozel"));
        // "yasak" raporunun koşulu sorguda hata verirdi; personel ondan önce reddedilir.
        PersonelGir(o);
        // Erisilebilir also leaves out the report that personel may not run.
        Assert.Contains("yetkiniz", Assert.Throws<Hata>(() => o.App.Raporlar.Calistir("yasak")).Message);
        Assert.DoesNotContain(o.App.Raporlar.Erisilebilir(), x => x.Anahtar == "yasak");
    }

    [Fact]
    public void Takvim_AySinirlariVeGecersizAy()
    {
        using var o = Ortam();
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        foreach (var (konu, bas) in new[] { ("once", "2026-02-28 23:00:00"), ("ilk", "2026-03-01 00:00:00"), ("son", "2026-03-31 22:30:00"), ("sonra", "2026-04-01 00:00:00") })
            o.App.Kaydet("is", new Kayit { ["konu"] = konu, ["bas"] = bas });
        Kisi(o, "Doğan", dogum: "2026-03-20");
        Kisi(o, "Pasif", dogum: "2026-03-21", aktif: false);
        o.App.Kaydet("gizli", new Kayit { ["ad"] = "g", ["son"] = "2026-03-05" });

        // An invalid month string falls back to the clock's month. Only events inside that month
        // are keyed, so the late-evening event of the previous day and the one at next month's
        // midnight are left out. hatirlat_kosul drops the inactive person's birthday, and gizli's
        // son date still shows for the admin.
        var ay = o.App.Takvim.Ay("2025-13");
        Assert.Equal((2026, 3), (ay.Yil, ay.Ay));
        Assert.Equal(["2026-03-01", "2026-03-05", "2026-03-20", "2026-03-31"], ay.Olaylar.Keys);
        var son = Assert.Single(ay.Olaylar["2026-03-31"]);
        // Date-time events carry their time as HH:mm. Their label joins the entity's singular name
        // with the capitalised field key.
        Assert.Equal(("son", "22:30", "İş · Bas"), (son.Ad, son.Saat, son.Etiket));
        Assert.Equal("Doğan", Assert.Single(ay.Olaylar["2026-03-20"]).Ad);

        PersonelGir(o);
        // For personel, the gizli source is gone and only the kisi and is sources remain.
        Assert.Equal(["Kişi · Dogum", "İş · Bas"], o.App.Takvim.Ay("2026-03").Kaynaklar.Select(k => k.Etiket));
    }

    [Fact]
    public void Hatirlatmalar_PencereGecikenKosulEtiketVeDurum()
    {
        using var o = Ortam();
        using var _ = Saat.Sabitle(new DateTime(2026, 3, 10, 9, 0, 0));
        foreach (var g in new[] { "2026-03-06", "2026-03-07", "2026-03-10", "2026-03-15", "2026-03-20", "2026-03-21" })
            Kisi(o, g, dogum: g);
        Kisi(o, "pasif", dogum: "2026-03-12", aktif: false);
        o.App.Kaydet("gizli", new Kayit { ["ad"] = "g", ["son"] = "2026-03-11" });

        // Even with a 365-day request, each field keeps its own window. dogum runs from 3 days
        // late to 10 days ahead, so the records 4 days late and 11 days ahead drop, and the
        // inactive one fails hatirlat_kosul. gizli's son uses its own 30 days and a default label.
        var h = o.App.Hatirlatmalar(365);
        Assert.Equal(["2026-03-07", "2026-03-10", "2026-03-11", "2026-03-15", "2026-03-20"], h.Select(x => x.Tarih));
        Assert.Equal(("Doğum günü", "Gizli · Son"), (h[0].Etiket, h[2].Etiket));
        // Text and colour follow the day difference: 3 days late is kirmizi, today turuncu, 1 and
        // 5 days ahead sari, 10 days gri.
        Assert.Equal(["3 gün gecikti", "Bugün", "1 gün kaldı", "5 gün kaldı", "10 gün kaldı"], h.Select(x => x.DurumMetni));
        Assert.Equal(["kirmizi", "turuncu", "sari", "sari", "gri"], h.Select(x => x.Renk));
        // A 7-day request narrows the window further, so the 10-day reminder is cut and the 5-day
        // one is last.
        Assert.Equal("2026-03-15", o.App.Hatirlatmalar(7)[^1].Tarih);

        PersonelGir(o);
        // personel gets no reminders from the entity it cannot read.
        Assert.DoesNotContain(o.App.Hatirlatmalar(365), x => x.Varlik == "gizli");
    }

    [Fact]
    public void Arama_TurkceHarfKisaSorguKalemVeYetki()
    {
        using var o = Ortam();
        Kisi(o, "IŞIK İnce");
        o.App.Kaydet("is", new Kayit { ["konu"] = "ışık tamiri" }, null, [new Kayit { ["aciklama"] = "ışık kalemi" }]);
        o.App.Kaydet("gizli", new Kayit { ["ad"] = "ışık gizli" });

        // Lowercase ışık matches the uppercase IŞIK in a name, and also matches the is and gizli
        // records, using Turkish case rules.
        Assert.Equal(["Kişiler", "İşler", "Gizliler"], o.App.Arama.Ara("ışık").Select(g => g.Baslik));
        Assert.Equal("IŞIK İnce", Assert.Single(o.App.Arama.Ara("ince")).Sonuclar[0].Ad);
        Assert.Empty(o.App.Arama.Ara("INCE"));
        Assert.Empty(o.App.Arama.Ara(" ı "));
        PersonelGir(o);
        Assert.Equal(["Kişiler", "İşler"], o.App.Arama.Ara("IŞIK").Select(g => g.Baslik));
    }

    [Fact]
    public void Menu_VeHizli_YetkiBaslikIkonBosGrup()
    {
        using var o = Ortam();
        // As admin, all three groups show, and the url item becomes a baglanti entry with its own
        // label and icon.
        Assert.Equal(["Kayıtlar", "Saklı", "Araçlar"], o.App.MenuGruplari().Select(g => g.Grup));
        var site = o.App.MenuGruplari()[2].Ogeler[^1];
        Assert.Equal(("baglanti", "Site", "dunya", "https://ornek.test"), (site.Tur, site.Baslik, site.Ikon, site.Url));

        PersonelGir(o);
        var menu = o.App.MenuGruplari();
        // For personel, the gizli item and the yasak report vanish, which leaves Saklı empty, so
        // the group is dropped. The url item limited to yonetici goes too. Entity items use the
        // entity's baslik and ikon. kisi is read-only for personel, so only is keeps a quick-add
        // item.
        Assert.Equal(["Kayıtlar", "Araçlar"], menu.Select(g => g.Grup));
        Assert.Equal([("Kişiler", "kisi"), ("İşler", "cekic")], menu[0].Ogeler.Select(x => (x.Baslik, x.Ikon)));
        Assert.Equal(["takvim", "rapor"], menu[1].Ogeler.Select(x => x.Tur));
        Assert.Equal(new HizliOge("is", "Yeni iş", "cekic"), Assert.Single(o.App.HizliOgeler()));
    }

    [Fact]
    public void IslemGecmisi_FiltrelerSayfalamaVeSonIslemler()
    {
        using var o = Ortam();
        using (Saat.Sabitle(new DateTime(2026, 3, 1, 10, 0, 0))) { Kisi(o, "Ayşe"); Kisi(o, "Fatma"); }
        long is1;
        using (Saat.Sabitle(new DateTime(2026, 3, 5, 10, 0, 0))) is1 = o.App.Kaydet("is", new Kayit { ["konu"] = "Boya" });
        using (Saat.Sabitle(new DateTime(2026, 3, 9, 10, 0, 0))) o.App.Kaydet("is", new Kayit { ["konu"] = "Sıva" }, is1);
        PersonelGir(o);
        o.App.KayitEkle("ozel", "is", is1, "ŞANTİYE notu");

        IslemGecmisiSonucu G(IslemGecmisiFiltresi f) => o.App.IslemGecmisi(f);
        // There are five entries: two kisi adds, an is add, its update and the custom note. Adet 0
        // still reports the total.
        Assert.Equal(5, G(new() { Adet = 0 }).Toplam);
        // Filtered results are newest first, so the is add comes before the two kisi adds.
        Assert.Equal(["is", "kisi", "kisi"], G(new() { Islem = "ekle" }).Satirlar.Select(s => s.Metin("varlik")));
        Assert.Equal(3, G(new() { Varlik = "is" }).Toplam);
        // Record id 2 is the second kisi, and its ozet holds that record's display name.
        Assert.Equal("Fatma", Assert.Single(G(new() { KayitId = 2 }).Satirlar).Metin("ozet"));
        Assert.Equal("ozel", Assert.Single(G(new() { KullaniciId = o.App.Kimlik.KullaniciId }).Satirlar).Metin("islem"));
        // Text search ignores Turkish case in both directions. Lowercase şantiye finds the note
        // written in capitals, and YÖNETİCİ finds the four entries made by the setup admin.
        Assert.Equal("ozel", Assert.Single(G(new() { Arama = "şantiye" }).Satirlar).Metin("islem"));
        Assert.Equal(4, G(new() { Arama = "YÖNETİCİ" }).Toplam);
        // Both end days of Bas and Bit are included, and the rows come newest first.
        Assert.Equal(["guncelle", "ekle"], G(new() { Bas = "2026-03-05", Bit = "2026-03-09" }).Satirlar.Select(s => s.Metin("islem")));

        // Page 9 of 2 is clamped to the last page, which holds the single oldest is entry.
        var sayfa = G(new() { Varlik = "is", Adet = 2, Sayfa = 9 });
        Assert.Equal((3, 2, 2), (sayfa.Toplam, sayfa.Sayfa, sayfa.SayfaSayisi));
        Assert.Equal("ekle", Assert.Single(sayfa.Satirlar).Metin("islem"));
        Assert.Equal(["ozel", "guncelle"], o.App.SonIslemler(2).Select(s => s.Metin("islem")));
    }

    [Fact]
    public void Ayarlar_GidisDonusFirmaVeSektorAyari()
    {
        using var o = Ortam();
        o.App.AyarYaz("a", "1");
        o.App.AyarYaz("a", "12");
        // Writing a key twice keeps the last value, which AyarTam parses as 12. AyarBool returns
        // its default for a key never written.
        Assert.Equal(("12", 12L, true), (o.App.Ayar("a"), o.App.AyarTam("a", 0), o.App.AyarBool("b", true)));
        o.App.AyarYaz("b", "0");
        o.App.AyarYaz("c", "true");
        // 0 reads as false and true as true. A non-numeric value makes AyarTam return its default,
        // 7.
        Assert.Equal((false, true, 7L), (o.App.AyarBool("b", true), o.App.AyarBool("c"), o.App.AyarTam("c", 7)));

        o.App.AyarYaz("firma_vergi_no", "1234567890");
        // An empty firma_adi falls back to the definition's ad, and an IBAN that was never set
        // reads as null.
        o.App.AyarYaz("firma_adi", "");
        var f = o.App.Firma;
        Assert.Equal(("Görünüm Deneme", "1234567890", null), (f.Ad, f.VergiNo, f.Iban));

        // SektorAyar returns the definition default: 5 for esik, null for a bare evethayir with no
        // default. Stored values are parsed as numbers, and a key not declared under ayarlar
        // throws.
        Assert.Equal((5L, null), (o.App.SektorAyar("esik"), o.App.SektorAyar("acik")));
        o.App.AyarYaz("esik", "9");
        o.App.AyarYaz("acik", "1");
        Assert.Equal((9L, 1L), (o.App.SektorAyar("esik"), o.App.SektorAyar("acik")));
        Assert.Throws<Hata>(() => o.App.SektorAyar("yok"));
    }
}
