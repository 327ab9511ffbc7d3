namespace ALMERO.Veri;

/// <summary>SMTP bağlantı ayarları.</summary>
public sealed class SmtpAyarlari
{
    public string Sunucu { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string Guvenlik { get; set; } = "tls";
    public string Kullanici { get; set; } = string.Empty;
    public string Sifre { get; set; } = string.Empty;
    public bool SslDogrula { get; set; } = true;
    /// <summary>
    /// Used as the connection timeout; SmtpGonder always sets 15.
    /// </summary>
    public int ZamanAsimiSaniye { get; set; } = 15;

    /// <summary>HELO/EHLO adı.</summary>
    public string? Hostname { get; set; }
}
