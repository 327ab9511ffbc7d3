using ALMERO.Veri.Ornek;
using Microsoft.Data.Sqlite;

// Demo'nun üreteci ve ortam değişkenleri süreç boyunca tek: test sınıfları sırayla çalışır.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALMERO.Veri.Tests;

/// <summary>
/// Geçici klasörde açılmış uygulama: tanım verilmezse örnek sektörün tanımı ve davranışları kullanılır;
/// kurulum yapılır ve yönetici oturum açar. Dispose uygulamayı kapatıp klasörü siler.
/// </summary>
public sealed class TestOrtami : IDisposable
{
    public const string Sifre = "Gizli.Sifre1";

    public Uygulama App { get; }
    public string Klasor { get; }

    public TestOrtami(string? tanimJson = null, Action<Davranis>? davranislar = null, bool demo = false, bool kur = true)
    {
        Klasor = Path.Combine(Path.GetTempPath(), "almero_test_" + Guid.NewGuid().ToString("N")[..12]);
        var sektor = new OrnekSektor();
        var tanim = tanimJson == null ? sektor.TanimYukle() : TanimYukleyici.Yukle(tanimJson);
        var d = tanimJson == null ? sektor.DavranislariOlustur() : new Davranis();
        davranislar?.Invoke(d);
        App = new Uygulama(tanim, d, new VeriYollari(Klasor), true) { PostaBildirimiOtomatik = false };
        if (kur)
        {
            App.Kur(new KurulumBilgisi { Firma = "Test Firma", YoneticiAd = "Yönetici Kişi", Sifre = Sifre, Demo = demo });
        }
    }

    public Motor Motor => App.Motor;

    public void Dispose()
    {
        App.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
