namespace ALMERO.Veri;

/// <summary>Bir özdenetim satırı.</summary>
/// <param name="Durum">tamam | dikkat | hata.</param>
public sealed record OzTestSatiri(string Durum, string Baslik, string Mesaj);
