using System.Text.Json;

namespace ALMERO.Veri;

/// <summary>Liste ekranı sorgusu.</summary>
public sealed class ListeIstegi
{
    /// <summary>
    /// Free-text search term; the filters and EkKosul are kept separately from it.
    /// </summary>
    public string? Arama { get; set; }
    /// <summary>
    /// Pages start at 1.
    /// </summary>
    public int Sayfa { get; set; } = 1;
    public string? Siralama { get; set; }
    /// <summary>
    /// Page size; null leaves the choice to the query side, and the size used comes back in
    /// ListeSonucu.Adet.
    /// </summary>
    public int? Adet { get; set; }

    /// <summary>Sonuç kümesine, filtrelerin üstüne eklenen koşul.</summary>
    public Kosul? EkKosul { get; set; }

    /// <summary>Sütun filtreleri: alan adı → değer.</summary>
    public Dictionary<string, string> Filtreler { get; } = new(StringComparer.Ordinal);

    /// <summary>Tek bir filtreyi ekler; null değer "__bos" olarak yazılır.</summary>
    public ListeIstegi Filtre(string alan, object? deger)
    { Filtreler[alan] = deger == null ? "__bos" : Cevir.Metin(deger); return this; }
}

/// <summary>Liste sorgu sonucu: kayıtlar + sayfalama + toplamlar.</summary>
public sealed class ListeSonucu
{
    public required VarlikTanim Varlik { get; init; }
    public required List<Kayit> Kayitlar { get; init; }
    public int Toplam { get; init; }
    public int Sayfa { get; init; }
    /// <summary>
    /// Page count derived from Toplam and Adet, for example 45 rows at 20 per page gives 3 pages.
    /// </summary>
    public int SayfaSayisi { get; init; }
    public int Adet { get; init; }
    public string Siralama { get; init; } = string.Empty;
    public Dictionary<string, decimal> Toplamlar { get; init; } = new();
    /// <summary>Toplamı alınan dövizli tutar alanlarında döviz kodu; karışıksa null.</summary>
    public Dictionary<string, string?> ToplamDovizleri { get; init; } = new();

    /// <summary>Toplam satırında gösterilecek metin — dövizli tutarlarda
    /// tek dövizse "339.312,94 USD", karışıksa açıkça "Karışık döviz".</summary>
    public string ToplamMetni(string alan, Uygulama? app = null)
    {
        // Only fields that were actually totalled produce text; any other field gives an empty
        // string rather than a zero.
        if (!Toplamlar.TryGetValue(alan, out var sayi)) return string.Empty;
        // This indexer assumes every totalled field exists in the entity's field list; a stray key
        // in Toplamlar would throw here.
        var a = Varlik.Alanlar[alan];
        // Fields with no entry in ToplamDovizleri are formatted by their own field type; only
        // currency-bearing amounts take the currency path.
        if (!ToplamDovizleri.TryGetValue(alan, out var dov)) return Alan.Goster(a, sayi, app);
        // A null currency means the summed rows used more than one currency, so no single currency
        // figure is shown.
        return dov == null ? "Karışık döviz" : Tr.ParaBicim(sayi, dov);
    }

    /// <summary>Renklendirilecek satırlar: kayıt id'sine göre sınıf adı.</summary>
    public Dictionary<long, string> SatirRenkleri { get; init; } = new();
}
