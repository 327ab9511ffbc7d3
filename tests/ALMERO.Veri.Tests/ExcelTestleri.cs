/*
 * Checks the Excel service end to end. Most tests build a test environment from the inline
 * definition, save records, then export to or import from files in the temp folder. The files are
 * reopened with ClosedXML to check cell values, number formats and header text. Import tests send
 * CSV text or a hand-built workbook through preview, import, row conversion and header matching.
 * The static CSV reader is also checked directly on raw bytes. Each temp file is deleted in a
 * finally block, so a failed assertion leaves nothing behind.
 */
using System.Text;
using ClosedXML.Excel;

namespace ALMERO.Veri.Tests;

public class ExcelTestleri
{
    /// <summary>
    /// Definition shared by the tests. The order entity covers the field types the exporter
    /// formats: money, number, date, choice, yes/no, relation and user. It keeps totals on tutar
    /// and adet and a minimum of 0 on tutar, which import and preview reject. A cost field is
    /// visible only to yonetici, and one report groups orders by durum.
    /// </summary>
    const string Tanim = """
    {
      "ad": "Excel Test", "renk": "#0f766e", "roller": { "personel": "Personel" },
      "varliklar": {
        "musteri": { "baslik": "Müşteriler", "gorunum": "ad", "izinler": { "personel": "yaz" },
          "alanlar": { "ad": { "tip": "metin", "zorunlu": true } } },
        "siparis": { "baslik": "Siparişler", "gorunum": "konu", "izinler": { "personel": "yaz" },
          "alanlar": {
            "konu": { "tip": "metin", "zorunlu": true },
            "tutar": { "tip": "para", "toplam": true, "min": 0 },
            "adet": { "tip": "sayi", "toplam": true },
            "tarih": { "tip": "tarih" },
            "durum": { "tip": "secim", "secenekler": { "acik": "Açık", "kapali": "Kapalı" } },
            "onayli": { "tip": "evethayir", "etiket": "Onaylı" },
            "musteri_id": { "tip": "iliski", "varlik": "musteri", "etiket": "Müşteri" },
            "sorumlu": { "tip": "kullanici", "varsayilan": "kullanici" },
            "maliyet": { "tip": "para", "gorur_roller": ["yonetici"] }
          } }
      },
      "raporlar": { "durum_ozet": { "baslik": "Duruma göre", "varlik": "siparis", "grupla": "durum", "olcumler": { "*": "say", "tutar": "topla" } } }
    }
    """;

    /// <summary>
    /// Builds a unique path in the system temp folder. The first ten hex characters of a new GUID
    /// keep tests from colliding, and the extension decides which reader the service uses.
    /// </summary>
    static string GeciciDosya(string uzanti) =>
        Path.Combine(Path.GetTempPath(), "almero_excel_" + Guid.NewGuid().ToString("N")[..10] + uzanti);

    /// <summary>
    /// Writes the text in the given encoding, or UTF-8 without a byte-order mark by default, so the
    /// reader must cope with BOM-less input. It returns the path for the caller to delete.
    /// </summary>
    static string CsvYaz(string metin, Encoding? kod = null)
    {
        var yol = GeciciDosya(".csv");
        File.WriteAllBytes(yol, (kod ?? new UTF8Encoding(false)).GetBytes(metin));
        return yol;
    }

    /// <summary>
    /// Two orders are exported, and only the first sets every field. Columns start with No, follow
    /// definition order and end with creation time. The row after the data holds totals only for
    /// toplam fields: 1250.5 + 100 = 1350.5 and 2 + 3 = 5.
    /// </summary>
    [Fact]
    public void ListeAktarKayitlariGercekHucrelerleVeToplamlaYazar()
    {
        using var o = new TestOrtami(Tanim);
        var m = o.App.Kaydet("musteri", new Kayit { ["ad"] = "Ayşe Kaya" });
        // The environment's logged-in administrator sees maliyet unmasked. sorumlu takes its
        // kullanici default, which is why column 9 shows that user's display name.
        o.App.Kaydet("siparis", new Kayit { ["konu"] = "Birinci", ["tutar"] = 1250.5m, ["adet"] = 2, ["tarih"] = "2026-03-15", ["durum"] = "acik", ["onayli"] = 1, ["musteri_id"] = m, ["maliyet"] = 40m });
        o.App.Kaydet("siparis", new Kayit { ["konu"] = "İkinci", ["tutar"] = 100m, ["adet"] = 3 });
        var yol = GeciciDosya(".xlsx");
        try
        {
            Assert.Equal(2, o.App.Excel.ListeAktar("siparis", yol));
            using var wb = new XLWorkbook(yol);
            var ws = wb.Worksheets.First();
            var basliklar = Enumerable.Range(1, 11).Select(c => ws.Cell(1, c).GetString()).ToList();
            Assert.Equal(["No", "Konu", "Tutar", "Adet", "Tarih", "Durum", "Onaylı", "Müşteri", "Sorumlu", "Maliyet", "Oluşturma"], basliklar);
            // Export row order is not asserted, so the test finds the first order by its subject
            // among rows 2 and 3.
            var ilk = Enumerable.Range(2, 2).First(r => ws.Cell(r, 2).GetString() == "Birinci");
            Assert.Equal(1250.5, ws.Cell(ilk, 3).GetDouble());
            // Money cells keep a numeric value with a lira-symbol number format rather than
            // preformatted text. Dates are real date cells with a day-first format.
            Assert.Contains("₺", ws.Cell(ilk, 3).Style.NumberFormat.Format);
            Assert.Equal(new DateTime(2026, 3, 15), ws.Cell(ilk, 5).GetDateTime());
            Assert.Equal("dd.mm.yyyy", ws.Cell(ilk, 5).Style.DateFormat.Format);
            Assert.Equal("Açık", ws.Cell(ilk, 6).GetString());
            Assert.Equal("Evet", ws.Cell(ilk, 7).GetString());
            Assert.Equal("Ayşe Kaya", ws.Cell(ilk, 8).GetString());
            Assert.Equal("Yönetici Kişi", ws.Cell(ilk, 9).GetString());
            Assert.Equal(40.0, ws.Cell(ilk, 10).GetDouble());
            Assert.Equal(XLDataType.DateTime, ws.Cell(ilk, 11).DataType);
            // Row 4 is the totals row, directly under the two data rows.
            Assert.Equal("Toplam", ws.Cell(4, 1).GetString());
            Assert.Equal(1350.5, ws.Cell(4, 3).GetDouble());
            Assert.Equal(5, ws.Cell(4, 4).GetDouble());
            // Export also writes an audit entry with action disa for the entity.
            Assert.Contains(o.App.SonIslemler(5), k => k.Metin("islem") == "disa" && k.Metin("varlik") == "siparis");
        }
        finally { File.Delete(yol); }
    }

    [Fact]
    public void CsvIceAktarKayitlariKaydeder()
    {
        using var o = new TestOrtami(Tanim);
        // Semicolon-separated CSV in Turkish formats. 1.250,50 must parse as 1250.50 and the
        // day-first date must be stored in ISO form. The second row's empty date is accepted, so
        // both rows import.
        var yol = CsvYaz("Konu;Tutar;Tarih\nBirinci;1.250,50;15.03.2026\nİkinci;100;\n");
        try
        {
            var sonuc = o.App.Excel.IceAktar("siparis", yol);
            Assert.Equal(2, sonuc.Basarili);
            var k = o.App.Bul("siparis", sonuc.EklenenIdler[0])!;
            Assert.Equal(("Birinci", 1250.50m, "2026-03-15"), (k.Metin("konu"), k.Ondalik("tutar"), k.Metin("tarih")));
        }
        finally { File.Delete(yol); }
    }

    /// <summary>
    /// A personel user logs in, with Giris expected to return null here, and then exports. personel
    /// is not in maliyet's gorur_roller, so the cost cell must hold exactly the text Alan.Maskele
    /// gives for 40.
    /// </summary>
    [Fact]
    public void ListeAktarGoremedigiAlaniMaskeler()
    {
        using var o = new TestOrtami(Tanim);
        o.App.Kaydet("siparis", new Kayit { ["konu"] = "Birinci", ["maliyet"] = 40m });
        o.App.KullaniciOlustur("Personel Kişi", "per@ornek.com", TestOrtami.Sifre, "personel");
        Assert.Null(o.App.Kimlik.Giris("per@ornek.com", TestOrtami.Sifre));
        var yol = GeciciDosya(".xlsx");
        try
        {
            o.App.Excel.ListeAktar("siparis", yol);
            using var wb = new XLWorkbook(yol);
            // Column 10 is maliyet, matching the header order checked in the first test.
            Assert.Equal(Alan.Maskele(o.App.Varlik("siparis").Alan("maliyet")!, 40m), wb.Worksheets.First().Cell(2, 10).GetString());
        }
        finally { File.Delete(yol); }
    }

    /// <summary>
    /// Report export. Two acik orders (10 + 15.5 = 25.5) and one kapali (4) give two group rows and
    /// a totals row of 3 records and 29.5. The count column gets an integer format and the sum
    /// column a currency format.
    /// </summary>
    [Fact]
    public void RaporVeTabloAktarVerilenSatirVeToplamlariYazar()
    {
        using var o = new TestOrtami(Tanim);
        o.App.Kaydet("siparis", new Kayit { ["konu"] = "A", ["durum"] = "acik", ["tutar"] = 10m });
        o.App.Kaydet("siparis", new Kayit { ["konu"] = "B", ["durum"] = "acik", ["tutar"] = 15.5m });
        o.App.Kaydet("siparis", new Kayit { ["konu"] = "C", ["durum"] = "kapali", ["tutar"] = 4m });
        var rapor = GeciciDosya(".xlsx");
        var tablo = GeciciDosya(".xlsx");
        try
        {
            var r = o.App.Raporlar.Calistir("durum_ozet");
            o.App.Excel.RaporAktar(r, rapor);
            using (var wb = new XLWorkbook(rapor))
            {
                var ws = wb.Worksheets.First();
                Assert.Equal([.. r.Basliklar], Enumerable.Range(1, 3).Select(c => ws.Cell(1, c).GetString()));
                var acik = Enumerable.Range(2, 2).First(s => ws.Cell(s, 1).GetString() == "Açık");
                Assert.Equal((2.0, 25.5), (ws.Cell(acik, 2).GetDouble(), ws.Cell(acik, 3).GetDouble()));
                Assert.Equal(("Toplam", 3.0, 29.5), (ws.Cell(4, 1).GetString(), ws.Cell(4, 2).GetDouble(), ws.Cell(4, 3).GetDouble()));
                Assert.Equal("#,##0", ws.Cell(4, 2).Style.NumberFormat.Format);
                Assert.Contains("₺", ws.Cell(4, 3).Style.NumberFormat.Format);
            }
            // Generic table export with rows of uneven length. A sixth value beyond the five
            // headers is not written, and a short row leaves its missing cells empty. DateTime,
            // decimal and long become typed cells, and true is written as Evet.
            o.App.Excel.TabloAktar(tablo, "Bağımlılıklar", ["Ad", "Tarih", "Tutar", "Adet", "Var"],
                [["x", new DateTime(2026, 1, 2), 3.5m, 7L, true, "fazla"], ["y"]]);
            using (var wb = new XLWorkbook(tablo))
            {
                var ws = wb.Worksheets.First();
                Assert.Equal("Bağımlılıklar", ws.Name);
                Assert.Equal(new DateTime(2026, 1, 2), ws.Cell(2, 2).GetDateTime());
                Assert.Equal((3.5, 7.0, "Evet"), (ws.Cell(2, 3).GetDouble(), ws.Cell(2, 4).GetDouble(), ws.Cell(2, 5).GetString()));
                Assert.True(ws.Cell(2, 6).IsEmpty());
                Assert.Equal("y", ws.Cell(3, 1).GetString());
                Assert.True(ws.Cell(3, 2).IsEmpty());
            }
        }
        finally { File.Delete(rapor); File.Delete(tablo); }
    }

    /// <summary>
    /// Template built without setup data. Required fields get a trailing asterisk and row 2 holds
    /// example values in Turkish formats. The second sheet lists the options of each choice field.
    /// </summary>
    [Fact]
    public void SablonZorunluSutunlariOrnekleriVeSecenekleriYazar()
    {
        using var o = new TestOrtami(Tanim, kur: false);
        var yol = GeciciDosya(".xlsx");
        try
        {
            o.App.Excel.SablonOlustur("siparis", yol);
            using (var wb = new XLWorkbook(yol))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal("Konu *", ws.Cell(1, 1).GetString());
                Assert.Equal("Tutar", ws.Cell(1, 2).GetString());
                Assert.Equal(["1250,50", "Açık", "Evet"], new[] { 2, 5, 6 }.Select(c => ws.Cell(2, c).GetString()));
                Assert.Contains("Durum: Açık, Kapalı", wb.Worksheet(2).Column(1).CellsUsed().Select(c => c.GetString()));
            }
            // Şablonun başlıkları alanlara geri eşlenir.
            var (basliklar, _) = ExcelHizmeti.DosyaOku(yol);
            // Matching the template's own headers must give exactly the importable fields in
            // column order. This shows that the asterisk and the labels map back to their fields.
            Assert.Equal(o.App.Excel.IceAktarilacakAlanlar("siparis").Select(a => a.Anahtar), o.App.Excel.Eslestir("siparis", basliklar).OrderBy(e => e.Key).Select(e => e.Value));
        }
        finally { File.Delete(yol); }
    }

    /// <summary>
    /// A UTF-8 BOM is skipped, and quoted fields may hold the separator, doubled quotes and
    /// newlines. Rows whose cells are all empty are dropped. SatirNolari counts records rather than
    /// physical lines: header 1, quoted record 2, the bare ';' 3, blank 4, so the last row is 5.
    /// </summary>
    [Fact]
    public void CsvAyraclariTirnaklariVeKodlamalariOkur()
    {
        var bom = ExcelHizmeti.CsvOkuAyrintili([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("Ad;Not\r\n\"Kaya; Ayşe\";\"dedi \"\"evet\"\"\nsonra\"\r\n;\r\n\r\nAli;x\r\n")]);
        Assert.Equal(["Ad", "Not"], bom.Basliklar);
        Assert.Equal(["Kaya; Ayşe", "dedi \"evet\"\nsonra"], bom.Satirlar[0]);
        Assert.Equal(["Ali", "x"], bom.Satirlar[1]);
        Assert.Equal([2, 5], bom.SatirNolari);

        // The separator is detected per input. With commas, a quoted 1,5 stays one cell. With
        // tabs, semicolons inside cells stay as plain text.
        Assert.Equal(["Şişli", "1,5"], ExcelHizmeti.CsvOkuAyrintili(Encoding.UTF8.GetBytes("Ad,Tutar\nŞişli,\"1,5\"")).Satirlar[0]);
        Assert.Equal(["a;b", "c"], ExcelHizmeti.CsvOkuAyrintili(Encoding.UTF8.GetBytes("Ad\tNot\na;b\tc\n")).Satirlar[0]);

        // Bytes in the Turkish Windows code page 1254 still decode to the right dotted and dotless
        // letters.
        var ansi = CodePagesEncodingProvider.Instance.GetEncoding(1254)!.GetBytes("Ünvan;İl\nIşık Ğüç;Muş\n");
        var (b, s) = ExcelHizmeti.CsvOku(ansi);
        Assert.Equal(["Ünvan", "İl"], b);
        Assert.Equal(["Işık Ğüç", "Muş"], s[0]);

        // A file whose extension is not supported is refused with a Hata whose message starts with
        // Desteklenmeyen.
        var pdf = GeciciDosya(".pdf");
        File.WriteAllText(pdf, "x");
        try { Assert.StartsWith("Desteklenmeyen", Assert.Throws<Hata>(() => ExcelHizmeti.DosyaOku(pdf)).Message); }
        finally { File.Delete(pdf); }
    }

    /// <summary>
    /// Result keys are zero-based column indexes, and each field is taken once. A label match beats
    /// a key match, which beats a loose name: Müşteri at 4 beats musteri_id at 2 and MUSTERI at 3,
    /// and odendi at 6 beats ODENDI at 5. The asterisk in Tarih * is ignored, and unknown headers
    /// and Oluşturma stay unmapped. Of the two No headers, only index 1 is mapped.
    /// </summary>
    [Fact]
    public void EslestirEtiketAnahtarVeGevsekAdSirasiylaEslerNoVeOlusturmaEslenmez()
    {
        using var o = new TestOrtami(kur: false);
        var es = o.App.Excel.Eslestir("fatura", ["No", "No", "musteri_id", "MUSTERI", "Müşteri", "ODENDI", "odendi", "Bilinmeyen", "Tarih *", "Oluşturma"]);
        Assert.Equal(new Dictionary<int, string> { [1] = "no", [4] = "musteri_id", [6] = "odendi", [8] = "tarih" }, es);
    }

    /// <summary>
    /// Row conversion turns display text back into stored values. A choice label becomes its key
    /// and Var/Hayır become 1/0 as long. A relation name, matched regardless of case, becomes the
    /// record id, and a user name becomes the user id.
    /// </summary>
    [Fact]
    public void SatirCevirSecenekEvetHayirIliskiVeKullaniciyiCozer()
    {
        using var o = new TestOrtami(Tanim);
        var ayse = o.App.Kaydet("musteri", new Kayit { ["ad"] = "Ayşe Kaya" });
        var yonetici = o.App.Kimlik.KullaniciId!.Value;
        var es = new Dictionary<int, string> { [0] = "durum", [1] = "onayli", [2] = "musteri_id", [3] = "sorumlu" };
        var k = o.App.Excel.SatirCevir("siparis", ["Kapalı", "Var", "AYŞE KAYA", "yönetici kişi"], es);
        Assert.Equal<object?>(["kapali", 1L, ayse, yonetici], new[] { "durum", "onayli", "musteri_id", "sorumlu" }.Select(a => k[a]));
        // Values already in stored form pass through, and an id given as text stays a string. An
        // empty user cell leaves the key out of the record entirely.
        k = o.App.Excel.SatirCevir("siparis", ["acik", "Hayır", ayse.ToString(), ""], es);
        Assert.Equal<object?>(["acik", 0L, ayse.ToString()], new[] { "durum", "onayli", "musteri_id" }.Select(a => k[a]));
        Assert.False(k.ContainsKey("sorumlu"));
        // IliskiBul also finds a record from part of its display name, and returns null when
        // nothing matches.
        Assert.Equal(ayse, o.App.Excel.IliskiBul("musteri", "Kaya"));
        Assert.Null(o.App.Excel.IliskiBul("musteri", "Yok Böyle"));
    }

    [Fact]
    public void OnizleGecerliVeHataliSatirlariBildirirKayitBirakmaz()
    {
        using var o = new TestOrtami(Tanim);
        var yol = CsvYaz("Konu;Tutar\nA;5\n;7\n\nB;-1\n");
        try
        {
            var on = o.App.Excel.Onizle("siparis", yol);
            Assert.Equal((3, 1, 2), (on.ToplamSatir, on.GecerliSatir, on.HataliSatir));
            Assert.Equal([3, 5], on.HataliSatirlar.Select(h => h.SatirNo));
            Assert.Equal(0, o.App.Say("siparis"));
        }
        finally { File.Delete(yol); }
    }

    /// <summary>
    /// Hand-built workbook with typed cells (double, DateTime, bool) and an empty row 3. The bad
    /// row keeps its sheet row number 4 in the result, in the error text and in the error report.
    /// </summary>
    [Fact]
    public void XlsxIceAktarHataliSatiriDosyaSatirNosuylaRaporlar()
    {
        using var o = new TestOrtami(Tanim);
        var yol = GeciciDosya(".xlsx");
        var rapor = GeciciDosya(".xlsx");
        try
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("S");
                ws.Cell(1, 1).Value = "Konu"; ws.Cell(1, 2).Value = "Tutar"; ws.Cell(1, 3).Value = "Tarih"; ws.Cell(1, 4).Value = "Onaylı";
                ws.Cell(2, 1).Value = "İyi"; ws.Cell(2, 2).Value = 1250.5; ws.Cell(2, 3).Value = new DateTime(2026, 3, 15); ws.Cell(2, 4).Value = true;
                ws.Cell(4, 1).Value = "Kötü"; ws.Cell(4, 2).Value = -3;
                wb.SaveAs(yol);
            }
            var sonuc = o.App.Excel.IceAktar("siparis", yol);
            Assert.Equal((1, 1), (sonuc.Basarili, sonuc.HataliSatir));
            var k = o.App.Bul("siparis", sonuc.EklenenIdler[0])!;
            // The bool true cell is stored as 1 and the DateTime as an ISO date string.
            Assert.Equal((1250.5m, "2026-03-15", 1L), (k.Ondalik("tutar"), k.Metin("tarih"), k.Tam("onayli")));
            Assert.Equal(4, sonuc.HataliSatirlar[0].SatirNo);
            Assert.StartsWith("4. satır:", sonuc.Hatalar[0]);
            Assert.Contains(o.App.SonIslemler(5), s => s.Metin("islem") == "ice" && s.Metin("varlik") == "siparis");

            // The error report has a leading Satır column, then the source headers, then the error
            // message for each failed row.
            o.App.Excel.HataRaporuYaz(sonuc, rapor);
            using var hr = new XLWorkbook(rapor);
            var h = hr.Worksheets.First();
            Assert.Equal(["Satır", "Konu", "Tutar", "Tarih", "Onaylı", "Hata"], Enumerable.Range(1, 6).Select(c => h.Cell(1, c).GetString()));
            Assert.Equal((4.0, "Kötü", sonuc.HataliSatirlar[0].Hata), (h.Cell(2, 1).GetDouble(), h.Cell(2, 2).GetString(), h.Cell(2, 6).GetString()));
        }
        finally { File.Delete(yol); File.Delete(rapor); }
    }
}
