namespace ALMERO.Veri;

/// <summary>Oluşturulan yedeğin özeti.</summary>
public sealed record YedekSonucu(string DosyaYolu, string? IkinciKonumYolu, string? IkinciKonumHatasi, long Boyut);
