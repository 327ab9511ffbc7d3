using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Arka planda belirli aralıklarla koşullu otomatik yedek alır; kapanışta da bir
/// yedek alabilir. Tek zamanlayıcı ve tek bayrak (<c>_calisiyor</c>) kullanılır; hatalar
/// kaydedilip yutulur, zamanlayıcı sonraki denemeyi yapar.</summary>
public sealed class OtomatikYedekleyici : IDisposable
{
    private readonly Uygulama _app;
    private System.Threading.Timer? _zamanlayici;
    private int _calisiyor;

    public OtomatikYedekleyici(Uygulama app) => _app = app;

    /// <summary>Yedekleme başladığında ve bittiğinde tetiklenir.</summary>
    public event EventHandler? DurumDegisti;

    /// <summary>
    /// Volatile read pairs with the Interlocked/Volatile writes in SimdiAlAsync, since the timer
    /// callback runs on a thread-pool thread.
    /// </summary>
    public bool Calisiyor => Volatile.Read(ref _calisiyor) == 1;
    public string? SonHata { get; private set; }
    public YedekSonucu? SonSonuc { get; private set; }

    /// <summary>"yedek_otomatik" ayarı; varsayılanı açık.</summary>
    public bool Acik => _app.AyarBool("yedek_otomatik", varsayilan: true);

    /// <summary>8 saniye sonra başlayıp her 15 dakikada bir <see cref="DenetleAsync"/>'i çağırır;
    /// asıl aralık <c>yedek_aralik_saat</c> ayarıdır.</summary>
    public void Baslat()
    {
        _zamanlayici?.Dispose();
        _zamanlayici = new System.Threading.Timer(
            _ => _ = DenetleAsync(),
            null,
            dueTime: TimeSpan.FromSeconds(8),   // program açılışının bitmesini bekler
            period: TimeSpan.FromMinutes(15));
    }

    /// <summary>Zamanlayıcıyı durdurur.</summary>
    public void Durdur()
    {
        _zamanlayici?.Dispose();
        _zamanlayici = null;
    }

    /// <summary>Koşulu tutuyorsa (<c>Acik</c>, <c>yedek_aralik_saat</c> geçmiş, son yedekten beri
    /// değişiklik var) yedek alır. Alınamazsa son otomatik yedek zamanı ilerletilmez, 15 dakikalık
    /// zamanlayıcı sonraki denemeyi kendiliğinden yapar.</summary>
    public async Task DenetleAsync()
    {
        if (Calisiyor || !Acik) return;
        // Values below 1 are raised to 1 hour, so a zero or negative setting cannot trigger a
        // backup on every 15-minute tick.
        var aralikSaat = Math.Max(1, _app.AyarTam("yedek_aralik_saat", 24));
        // If the timestamp is missing or unparsable, the interval check is skipped and the change
        // check decides.
        if (DateTime.TryParse(_app.Ayar("son_otomatik_yedek"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var son)
            && (DateTime.Now - son) < TimeSpan.FromHours(aralikSaat)) return;
        if (!_app.Yedekleme.SonYedektenBeriDegisiklikVar()) return;
        await SimdiAlAsync(Yedekleme.OtomatikEtiket).ConfigureAwait(false);
    }

    /// <summary>Arka planda bir yedek alır. Başka bir yedek sürüyorsa hemen null döner; hata
    /// olursa <see cref="SonHata"/>'ya yazılır ve null döner.</summary>
    public async Task<YedekSonucu?> SimdiAlAsync(string etiket)
    {
        // Exchange both tests and sets the flag in one step, so a timer tick and a manual request
        // cannot start two backups together.
        if (Interlocked.Exchange(ref _calisiyor, 1) == 1) return null;
        DurumDegisti?.Invoke(this, EventArgs.Empty);
        try
        {
            var sonuc = await Task.Run(() => _app.Yedekleme.YedekAl(etiket)).ConfigureAwait(false);
            SonHata = sonuc.IkinciKonumHatasi is null ? null : "İkinci konuma kopyalanamadı: " + sonuc.IkinciKonumHatasi;
            SonSonuc = sonuc;
            return sonuc;
        }
        catch (Exception ex)
        {
            SonHata = ex.Message;
            _app.GunlukYaz("Otomatik yedek alınamadı: " + ex);   // zamanlayıcı 15 dk'da bir tekrar dener; hata yüzünden onu durdurmak yedeklemeyi kapatmak olur
            return null;
        }
        finally
        {
            Volatile.Write(ref _calisiyor, 0);
            DurumDegisti?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Program kapanırken, ayar açıksa ve son yedekten beri değişiklik varsa eşzamanlı
    /// olarak bir kapanış yedeği alır.</summary>
    public void KapanistaAl()
    {
        if (!Acik || !_app.AyarBool("yedek_kapanista", varsayilan: true)) return;
        if (!_app.Yedekleme.SonYedektenBeriDegisiklikVar()) return;
        // Runs synchronously on purpose: the process is closing and a background task could be cut
        // off. It does not check the _calisiyor flag; the lock in YedekAl makes it wait for a
        // running backup.
        try { SonSonuc = _app.Yedekleme.YedekAl(Yedekleme.KapanisEtiket); }
        catch (Exception ex) { SonHata = ex.Message; _app.GunlukYaz("Kapanış yedeği alınamadı: " + ex); }
    }

    public void Dispose() => Durdur();
}
