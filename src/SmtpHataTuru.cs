/*
 * Names the kinds of failure an SMTP send can end in.
 */
namespace ALMERO.Veri;

public enum SmtpHataTuru
{
    Baglanti,
    BaglantiReddedildi,
    ZamanAsimi,
    AdCozumleme,
    Sertifika,
    KimlikDogrulama,
    Gonderen,
    Alici,
    Veri,
    Protokol,
}
