using ALMERO.Veri.Ornek;

namespace ALMERO.Veri.Tests;

public class OrnekTestleri
{
    [Fact]
    public void OrnekSektorunOzTestiHatasizVeUyarisizGecer()
    {
        var sonuc = new OzTest(new OrnekSektor()).Calistir();
        var sorunlu = sonuc.Satirlar.Where(s => s.Durum is "hata" or "uyari").Select(s => $"{s.Baslik}: {s.Mesaj}").ToList();
        Assert.Empty(sorunlu);
        Assert.Equal(0, sonuc.CikisKodu);
    }
}
