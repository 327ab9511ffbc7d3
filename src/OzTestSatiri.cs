namespace ALMERO.Veri;

/// <summary>Bir özdenetim satırı.</summary>
/// <param name="Durum">ok | uyari | hata.</param>
public sealed record OzTestSatiri(string Durum, string Baslik, string Mesaj);
