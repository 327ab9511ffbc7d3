/*
 * Runs the self-test runner OzTest against the sample sector and against small inline definitions,
 * then checks its result rows and exit code. The first test expects a clean run; the others check
 * where a failure is reported and how it is labelled.
 */
using ALMERO.Veri.Ornek;

namespace ALMERO.Veri.Tests;

public class OrnekTestleri
{
    [Fact]
    public void OrnekSektorunOzTestiHatasizVeUyarisizGecer()
    {
        var sonuc = new OzTest(new OrnekSektor()).Calistir();
        // Every row marked hata or uyari is collected together with its title and message, so a
        // failed assertion shows which check went wrong.
        var sorunlu = sonuc.Satirlar.Where(s => s.Durum is "hata" or "uyari").Select(s => $"{s.Baslik}: {s.Mesaj}").ToList();
        Assert.Empty(sorunlu);
        Assert.Equal(0, sonuc.CikisKodu);
    }

    [Fact]
    public void OzTestHataKonumuCekirdegiDegilSektorKodunuGosterir()
    {
        // Saving an empty Kayit breaks the required ad field, so the sector test "bozuk" fails,
        // and its message must point to a location in this test file.
        var sonuc = new OzTest(() => TanimYukleyici.Yukle("""{ "ad": "K", "varliklar": { "kisi": { "alanlar": { "ad": { "tip": "metin", "zorunlu": true } } } } }"""),
            () => new Davranis().Test("bozuk", app => app.Kaydet("kisi", new Kayit()))).Calistir();
        Assert.Contains("(sektör kodu: OrnekTestleri.cs:", sonuc.Satirlar.Single(s => s.Baslik == "Sektör testi: bozuk").Mesaj);
        // Demo adımının hatası çekirdekte doğar; sektör kodu konumu yoktur.
        Assert.DoesNotContain("sektör kodu", sonuc.Satirlar.Single(s => s.Baslik == "Örnek veri (demo)").Mesaj);
    }

    [Fact]
    public void OzTest_RolListeKosuluHatasiniBildirirVeBiter()
    {
        // The list condition throws for non-admin sessions, and the runner reports that error in
        // the row for role personel and entity kisi.
        var sonuc = new OzTest(() => TanimYukleyici.Yukle("""{ "ad": "K", "roller": { "personel": "Personel" }, "varliklar": { "kisi": { "alanlar": { "ad": "metin" } } } }"""),
            () => new Davranis().ListeKosul("kisi", app => app.Kimlik.Yonetici ? null : throw new Hata("kapsam bozuk"))).Calistir();
        Assert.Contains("kapsam bozuk", sonuc.Satirlar.Single(s => s.Baslik == "Rol personel liste kisi").Mesaj);
    }
}
