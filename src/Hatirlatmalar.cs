namespace ALMERO.Veri;

/// <summary>Tarihi olan ve yaklaşan kayıt.</summary>
public sealed record Hatirlatma(string Varlik, long Id, string Alan, string Tarih, int Gun, string Etiket, string Ad)
{
    /// <summary>"3 gün kaldı" / "Bugün" / "5 gün gecikti"</summary>
    public string DurumMetni => Gun > 0 ? $"{Gun} gün kaldı" : Gun == 0 ? "Bugün" : $"{System.Math.Abs(Gun)} gün gecikti";

    /// <summary>Gecikmiş kırmızı, bugün turuncu, 7 güne kadar sarı, sonrası gri.</summary>
    public string Renk => Gun < 0 ? "kirmizi" : Gun == 0 ? "turuncu" : Gun <= 7 ? "sari" : "gri";
}

/// <summary>
/// Every criterion is nullable so an unset one can stand for no value; only the paging members have
/// defaults.
/// </summary>
public sealed class IslemGecmisiFiltresi
{
    public string? Islem { get; set; }
    public string? Varlik { get; set; }
    public long? KullaniciId { get; set; }
    public long? KayitId { get; set; }
    public string? Arama { get; set; }
    public string? Bas { get; set; }
    public string? Bit { get; set; }
    /// <summary>
    /// Paging starts at page 1 with 50 rows per page.
    /// </summary>
    public int Sayfa { get; set; } = 1;
    public int Adet { get; set; } = 50;
}

/// <summary>
/// Sayfa is the page returned, SayfaSayisi the page count, and Satirlar that page's rows.
/// </summary>
public sealed record IslemGecmisiSonucu(int Toplam, int Sayfa, int SayfaSayisi, IReadOnlyList<Kayit> Satirlar);
