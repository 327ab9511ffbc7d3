/*
 * Holds SMTP sending settings, defaulting to port 587, "tls" and certificate checking on. Kopya
 * returns a memberwise copy; since every property is a string or bool, nothing mutable is shared.
 * PostaSonucu carries a send's outcome, status and optional error.
 */
namespace ALMERO.Veri;

/// <summary>E-posta (SMTP) ayarları.</summary>
public sealed class PostaAyarlari
{
    public string Sunucu { get; set; } = "";
    public string Port { get; set; } = "587";
    public string Guvenlik { get; set; } = "tls";
    public string Kullanici { get; set; } = "";
    public string Sifre { get; set; } = "";
    public bool SslDogrula { get; set; } = true;
    public string Gonderen { get; set; } = "";
    public string GonderenAd { get; set; } = "";
    public string Alicilar { get; set; } = "";
    public bool GunlukOzet { get; set; }
    public bool OtomatikYanit { get; set; }
    public PostaAyarlari Kopya() => (PostaAyarlari)MemberwiseClone();
}

/// <summary>Gönderim sonucu.</summary>
public sealed record PostaSonucu(bool Ok, string Durum, string? Hata);
