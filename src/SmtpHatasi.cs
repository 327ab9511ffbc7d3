namespace ALMERO.Veri;

/// <summary>
/// SMTP bağlantı/oturum hatası; arayüz hata türüne göre Türkçe açıklamayı gösterir.
/// </summary>
public sealed class SmtpHatasi(SmtpHataTuru tur, string mesaj, int? kod = null, Exception? ic = null)
    : Exception(mesaj, ic)
{
    /// <summary>Taşıma hata türü.</summary>
    public SmtpHataTuru Tur { get; } = tur;

    /// <summary>SMTP cevap kodu (varsa).</summary>
    public int? Kod { get; } = kod;

    /// <summary>Türe göre kullanıcıya gösterilen Türkçe açıklama.</summary>
    public string TurkceAciklama => Tur switch
    {
        SmtpHataTuru.KimlikDogrulama =>
            "SMTP kullanıcı adı veya şifresi hatalı.",
        SmtpHataTuru.Sertifika =>
            "SSL sertifikası doğrulanamadı; 'SSL doğrulamasını atla' seçeneğini deneyin.",
        SmtpHataTuru.ZamanAsimi =>
            "SMTP sunucusu zamanında yanıt vermedi; sunucu/port/güvenlik türünü kontrol edin.",
        SmtpHataTuru.Baglanti =>
            "SMTP sunucusuna bağlanılamadı; sunucu adı, port ve güvenlik türünü kontrol edin.",
        SmtpHataTuru.BaglantiReddedildi =>
            "SMTP sunucusu bağlantıyı reddetti; port ve güvenlik türünü kontrol edin.",
        SmtpHataTuru.AdCozumleme =>
            "SMTP sunucu adı çözümlenemedi; sunucu adını kontrol edin.",
        SmtpHataTuru.Gonderen =>
            "Gönderen adresi reddedildi; gönderen adres SMTP kullanıcısıyla aynı olmalı.",
        SmtpHataTuru.Alici =>
            "Alıcı adresi reddedildi.",
        SmtpHataTuru.Veri =>
            "SMTP sunucusu iletiyi kabul etmedi.",
        _ => "E-posta gönderilemedi."
    };
}
