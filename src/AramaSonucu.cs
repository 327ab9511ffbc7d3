namespace ALMERO.Veri;

/// <summary>Genel aramanın tek satırı.</summary>
public sealed record AramaSonucu(long Id, string Ad, string Ek);
