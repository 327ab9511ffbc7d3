/*
 * Builds a sample sector whose brand and behaviours drive a small demo. Davranislar registers a
 * demo loader and one self-test, and both write through Uygulama.Kaydet. The demo saves customers
 * and products first, because the invoices and appointments that follow take their musteri_id and
 * urun_id from the ids those saves return.
 */
namespace ALMERO.Veri.Ornek;

/// <summary>Örnek ürün: küçük bir teknik servisin müşteri, fatura ve randevu kayıtları.</summary>
public sealed class OrnekSektor : Sektor
{
    public override Marka Marka { get; } = new()
    {
        Ad = "Örnek Servis", AsciiAd = "OrnekServis", UrunKodu = "ORN", Sektor = "Teknik Servis", Renk = "#0f766e",
    };

    public override void Davranislar(Davranis d)
    {
        d.Demo(DemoYukle);
        // Registers a named test that fails by throwing DogrulamaBasarisizHatasi.
        d.Test("fatura_toplami", app =>
        {
            var musteri = app.Kaydet("musteri", new Kayit { ["ad"] = "Test Müşteri" });
            var urun = app.Kaydet("urun", new Kayit { ["ad"] = "Test Ürün", ["fiyat"] = 100m });
            // The invoice is saved with a null id and one line item. Two units at 100 make a line
            // total of 200, while the check below expects a genel_toplam of 240 on the stored
            // record.
            var id = app.Kaydet("fatura", new Kayit { ["musteri_id"] = musteri }, null,
                [new Kayit { ["urun_id"] = urun, ["miktar"] = 2, ["birim_fiyat"] = 100m }]);
            var toplam = Cevir.Ondalik(app.Bul("fatura", id)!["genel_toplam"]);
            if (toplam != 240m)
            {
                throw new DogrulamaBasarisizHatasi($"genel toplam 240 olmalıydı, {toplam} bulundu");
            }
        });
    }

    /// <summary>
    /// Ids are collected into lists so that later saves can point at rows that already exist.
    /// Demo.Tohum runs before any other Demo call.
    /// </summary>
    private static void DemoYukle(Uygulama app)
    {
        Demo.Tohum();
        var musteriler = new List<long>();
        for (var i = 0; i < 5; i++)
        {
            musteriler.Add(app.Kaydet("musteri", new Kayit
            {
                ["ad"] = Demo.AdSoyad(), ["telefon"] = Demo.Telefon(), ["eposta"] = Demo.Eposta(),
                ["tur"] = Demo.Olasilik(30) ? "kurumsal" : "bireysel", ["tckn"] = Demo.Tckn(),
            }));
        }
        var urunler = new List<long>();
        foreach (var ad in new[] { "Bakım", "Filtre", "Gaz dolumu", "Montaj" })
        {
            urunler.Add(app.Kaydet("urun", new Kayit { ["ad"] = ad, ["fiyat"] = Demo.Ondalik(100, 2500) }));
        }
        for (var i = 0; i < 6; i++)
        {
            var kalemler = Enumerable.Range(0, (int)Demo.Sayi(1, 3)).Select(_ => new Kayit
            {
                ["urun_id"] = Demo.Sec(urunler), ["miktar"] = Demo.Sayi(1, 4), ["birim_fiyat"] = Demo.Ondalik(100, 2500),
            });
            app.Kaydet("fatura", new Kayit
            {
                ["musteri_id"] = Demo.Sec(musteriler), ["tarih"] = Demo.Tarih(-150, 0), ["vade"] = Demo.Tarih(-5, 20),
                ["odendi"] = Demo.Olasilik(50),
            }, null, kalemler);
        }
        for (var i = 0; i < 4; i++)
        {
            app.Kaydet("randevu", new Kayit
            {
                ["konu"] = Demo.Cumle(), ["musteri_id"] = Demo.Sec(musteriler), ["tarih"] = Demo.Tarih(0, 20), ["saat"] = Demo.Saat(),
            });
        }
    }
}
