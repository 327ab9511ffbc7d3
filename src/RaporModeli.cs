/*
 * Holds the result of running one report: its definition and entity, the visible measure columns,
 * a list of grouped rows with values and their text forms, totals, chart points and an optional
 * date range.
 */
namespace ALMERO.Veri;

/// <summary>Görünür ölçüm sütunu (etiketli).</summary>
public sealed record RaporOlcumu(string Alan, string Islem, string Etiket);

/// <summary>Bir rapor satırı: grup değeri ve ölçüm değerleri.</summary>
public sealed class RaporSatiri
{
    public object? GrupDegeri { get; init; }
    public required string GrupEtiketi { get; init; }
    public required decimal[] Degerler { get; init; }
    public required string[] Metinler { get; init; }
}

public sealed class RaporSonucu
{
    public required RaporTanim Rapor { get; init; }
    public required VarlikTanim Varlik { get; init; }
    public required string GrupBasligi { get; init; }
    public required List<RaporOlcumu> Olcumler { get; init; }
    /// <summary>
    /// The header row starts with the group heading and then lists each measure's label in Olcumler
    /// order, giving Olcumler.Count + 1 entries.
    /// </summary>
    public IEnumerable<string> Basliklar => new[] { GrupBasligi }.Concat(Olcumler.Select(o => o.Etiket));
    public required List<RaporSatiri> Satirlar { get; init; }
    public required decimal?[] Toplamlar { get; init; }
    public required string[] ToplamMetinleri { get; init; }
    /// <summary>
    /// Defaults to "sayi" when not set.
    /// </summary>
    public string GrafikBicimi { get; init; } = "sayi";
    public required List<(string Ad, decimal Deger)> Grafik { get; init; }
    /// <summary>
    /// Bas and Bit default to empty strings rather than null.
    /// </summary>
    public string Bas { get; init; } = string.Empty;
    public string Bit { get; init; } = string.Empty;

    public bool TarihFiltreli { get; init; }
}
