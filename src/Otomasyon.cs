/*
 * Runs a timer that regularly asks the mail component whether the daily digest is due, and keeps
 * secrets protected with Windows DPAPI bound to the current user. Baslat creates the timer, each
 * tick calls Denetle, and Denetle forwards to _app.Posta.GunlukOzetGerekirse, stores any result
 * and raises Gonderildi. EPosta stores and reads the SMTP password through SirKasasi.Koru and Coz.
 */
#pragma warning disable CA1031

namespace ALMERO.Veri;

using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

/// <summary>Uygulama zamanlayıcısı. Ayakta olduğu süre içinde günlük özetin gerekip gerekmediğini denetler.</summary>
public sealed class OtomatikGunlukOzet : IDisposable
{
    private readonly Uygulama _app;
    private System.Threading.Timer? _zamanlayici;
    /// <summary>
    /// Holds 1 while Denetle is running and 0 otherwise; it is switched with Interlocked so that
    /// ticks never overlap.
    /// </summary>
    private int _calisiyor;

    public OtomatikGunlukOzet(Uygulama app) => _app = app;

    public event EventHandler<PostaSonucu>? Gonderildi;

    public PostaSonucu? SonSonuc { get; private set; }

    /// <summary>İlk denetim hemen yapılmaz; verilen gecikmeden sonra başlar.</summary>
    public void Baslat(TimeSpan? ilkGecikme = null, TimeSpan? aralik = null)
    {
        // Any previous timer is disposed first, so calling Baslat again restarts the schedule
        // instead of adding a second timer. By default the first check comes after one minute and
        // then every 30 minutes.
        _zamanlayici?.Dispose();
        _zamanlayici = new System.Threading.Timer(_ => Denetle(), null,
            ilkGecikme ?? TimeSpan.FromMinutes(1), aralik ?? TimeSpan.FromMinutes(30));
    }

    public void Durdur()
    {
        _zamanlayici?.Dispose();
        _zamanlayici = null;
    }

    public PostaSonucu? Denetle()
    {
        // If a check is still running, this call returns null at once instead of waiting.
        if (Interlocked.Exchange(ref _calisiyor, 1) == 1)
        {
            return null;
        }

        try
        {
            var sonuc = _app.Posta.GunlukOzetGerekirse();
            // SonSonuc changes and Gonderildi fires only when a digest was attempted; the handler
            // runs on the thread that called Denetle, which is a thread-pool thread for timer
            // ticks.
            if (sonuc is not null)
            {
                SonSonuc = sonuc;
                Gonderildi?.Invoke(this, sonuc);
            }

            return sonuc;
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than thrown, because an unhandled exception in a timer
            // callback would end the process.
            _app.GunlukYaz("Günlük özet gönderilemedi: " + ex);
            return null;
        }
        finally
        {
            Volatile.Write(ref _calisiyor, 0);
        }
    }

    public void Dispose() => Durdur();
}

/// <summary>Sırları DPAPI ile Windows kullanıcı profiline bağlı olarak saklar.</summary>
[SupportedOSPlatform("windows")]
public static class SirKasasi
{
    private const string Onek = "dpapi:";

    private static readonly byte[] Entropi = Encoding.UTF8.GetBytes("ALMERO.Veri.Sir");

    public static string? Koru(string? duz)
    {
        if (string.IsNullOrEmpty(duz))
        {
            return null;
        }
        // The result is bound to the current Windows user and to Entropi; Unprotect needs the same
        // user and the same bytes.
        var sifreli = ProtectedData.Protect(Encoding.UTF8.GetBytes(duz), Entropi, DataProtectionScope.CurrentUser);
        return Onek + Convert.ToBase64String(sifreli);
    }

    public static string? Coz(string? saklanan)
    {
        if (string.IsNullOrEmpty(saklanan))
        {
            return null;
        }
        // A value without the "dpapi:" prefix is returned unchanged, so plain stored values can
        // still be read.
        if (!saklanan.StartsWith(Onek, StringComparison.Ordinal))
        {
            return saklanan;
        }
        try
        {
            var bayt = ProtectedData.Unprotect(Convert.FromBase64String(saklanan[Onek.Length..]),
                Entropi, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bayt);
        }
        catch (CryptographicException)
        {
            // A value protected under another user profile, or text that is not valid Base64,
            // reads as null instead of throwing.
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string? Oku(Uygulama app, string anahtar) => Coz(app.Ayar(anahtar, null));

    public static void Yaz(Uygulama app, string anahtar, string? duz) => app.AyarYaz(anahtar, Koru(duz));
}
