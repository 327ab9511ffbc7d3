namespace ALMERO.Veri;

/// <summary>Kayıt yazdırma hesabı: üst bilgi çiftleri + uzun metinler + kalemler + toplamlar.</summary>
public sealed class KayitDokumu
{
    public required VarlikTanim Varlik { get; init; }
    public required Kayit Kayit { get; init; }
    public required string Baslik { get; init; }
    public required string Ad { get; init; }
    /// <summary>
    /// Already-formatted date text; empty when the document has no date.
    /// </summary>
    public string Tarih { get; init; } = string.Empty;
    /// <summary>Üst blok "etiket: değer" çiftleri.</summary>
    public required List<(string Etiket, string Metin)> Ciftler { get; init; }
    /// <summary>Ayrı bloklarda yazılan uzun metinler (Notlar vb.).</summary>
    public required List<(string Etiket, string Metin)> UzunMetinler { get; init; }
    public KalemTablosu? Kalemler { get; init; }
    /// <summary>
    /// Totals appear as label and text pairs that are already formatted, so printing does no number
    /// formatting.
    /// </summary>
    public required List<(string Etiket, string Metin)> Toplamlar { get; init; }
}
