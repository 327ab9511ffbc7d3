/*
 * Plain data shapes that carry first-login setup choices, company details, notifications, menu
 * entries grouped under titles, and quick-add items; they hold values and run no logic, with
 * non-nullable strings starting empty and optional fields left null.
 */
namespace ALMERO.Veri;

/// <summary>Kullanıcının ilk girişte yaptığı seçimler.</summary>
public sealed class KurulumBilgisi
{
    public string Firma { get; set; } = string.Empty;
    public string YoneticiAd { get; set; } = string.Empty;
    public string? Eposta { get; set; }
    public string? Telefon { get; set; }
    /// <summary>
    /// Unless set, the login name is "yonetici" rather than empty.
    /// </summary>
    public string KullaniciAdi { get; set; } = "yonetici";
    public string Sifre { get; set; } = string.Empty;
    /// <summary>
    /// False unless set.
    /// </summary>
    public bool Demo { get; set; }
}

/// <summary>Firma bilgilerinin bellek modeli.</summary>
public sealed class FirmaBilgisi
{
    /// <summary>
    /// Ad is the only field here that starts non-null; every other company field stays null until
    /// assigned.
    /// </summary>
    public string Ad { get; set; } = string.Empty;
    public string? Yetkili { get; set; }
    public string? Telefon { get; set; }
    public string? Eposta { get; set; }
    public string? Web { get; set; }
    public string? VergiDairesi { get; set; }
    public string? VergiNo { get; set; }
    public string? Mersis { get; set; }
    public string? Iban { get; set; }
    public string? Adres { get; set; }
    /// <summary>Belgelerin altına yazılacak serbest dipnot.</summary>
    public string? BelgeAltNotu { get; set; }
    /// <summary>Logonun bulunduğu yol.</summary>
    public string? LogoYolu { get; set; }
}

/// <summary>Türü ve mesajı olan bildirim.</summary>
public sealed record Bildirim(string Tur, string Mesaj);

/// <summary>Menüdeki gezinme maddesi.</summary>
public sealed record MenuOgesi(string Tur, string Anahtar, string Baslik, string Ikon, string? Url = null, bool YeniSekme = false);

/// <summary>
/// Each group holds its menu items behind a read-only list interface.
/// </summary>
public sealed record MenuGrubu(string Grup, IReadOnlyList<MenuOgesi> Ogeler);

/// <summary>Hızlı ekle öğesi.</summary>
public sealed record HizliOge(string Varlik, string Etiket, string Ikon);
