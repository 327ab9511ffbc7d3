/*
 * Checks that the Demo generator is reproducible from a seed and that its generated numbers pass
 * the Tr validators.
 */
namespace ALMERO.Veri.Tests;

public class DemoTestleri
{
    /// <summary>
    /// Reseeds with 7, then draws names, a company, a phone, an address, a plate, a shuffle and a
    /// decimal, so two calls must give equal lists.
    /// </summary>
    private static List<string> Akis()
    {
        Demo.Tohum(7);
        var liste = new List<string> { Demo.AdSoyad(), Demo.Firma(), Demo.Telefon(), Demo.Adres("Ankara"), Demo.Plaka() };
        var karisik = Enumerable.Range(0, 10).ToList();
        Demo.Karistir(karisik);
        liste.Add(string.Join(",", karisik));
        liste.Add(Demo.Ondalik(10, 20).Metin());
        return liste;
    }

    [Fact]
    public void AyniTohumAyniAkis()
    {
        Assert.Equal(Akis(), Akis());
        Demo.Tohum(1);
        Assert.Equal(895547922, Demo.MtRand());
    }

    [Fact]
    public void UretilenNumaralarDenetimdenGecer()
    {
        // Every one of 300 draws after seed 3 must validate, and each IBAN must also be 26
        // characters long.
        Demo.Tohum(3);
        for (int i = 0; i < 300; i++)
        {
            var tckn = Demo.Tckn();
            Assert.True(Tr.TcknGecerli(tckn, nihaiTuketiciKabul: false), tckn);
            var vkn = Demo.Vkn();
            Assert.True(Tr.VknGecerli(vkn), vkn);
            var iban = Demo.Iban();
            Assert.True(iban.Length == 26 && Tr.IbanGecerli(iban), iban);
        }
    }
}
