/*
 * Holds the data for a record form: the entity, the record, its line items, the title and the
 * fields grouped under headings.
 */
namespace ALMERO.Veri;

/// <summary>Kayıt formu hesabı: varlık + kalemler + form grupları.</summary>
public sealed class FormVerisi
{
    public required VarlikTanim Varlik { get; init; }
    /// <summary>
    /// Id is optional, while the required members must be set at initialization.
    /// </summary>
    public long? Id { get; init; }
    public required Kayit Kayit { get; init; }
    public required List<Kayit> Kalemler { get; init; }
    public required string Baslik { get; init; }
    /// <summary>Form alanları, gruplarıyla.</summary>
    public required List<(string Grup, List<AlanTanim> Alanlar)> Gruplar { get; init; }
    public List<AlanTanim>? KalemSutunlari { get; init; }
}
