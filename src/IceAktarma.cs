/*
 * Holds the data that moves through an import: the rows read from a CSV or XLSX file, a preview
 * that maps header indexes to field names and lists failing rows with their cells, and the outcome
 * of the import with counts, messages and new record ids. Beyond the two Ozet properties, which
 * build Turkish summary sentences from the counts, the types carry no logic.
 */
namespace ALMERO.Veri;

/// <summary>Dosyadan okunan veri (CSV/XLSX ortak): ilk satır başlık, satır numaraları dosya satırıyla eşleşir.</summary>
public sealed class IceAktarmaVerisi
{
    public List<string> Basliklar { get; init; } = [];
    public List<string[]> Satirlar { get; init; } = [];
    public List<int> SatirNolari { get; init; } = [];
}

/// <summary>İçe aktarım önizlemesinde bir satır.</summary>
public sealed record IceAktarmaSatiri(int SatirNo, Kayit Veri, string? Hata);

/// <summary>Aktarılamayan satır: dosyadaki hücreleriyle birlikte.</summary>
public sealed record IceAktarmaHatasi(int SatirNo, IReadOnlyList<string> Hucreler, string? Hata);

public sealed class IceAktarmaOnizlemesi
{
    public required List<string> Basliklar { get; init; }
    public required Dictionary<int, string> Eslesme { get; init; }   // eşleşen başlık İNDEKSİ → alan ADI
    /// <summary>Eşleşemeyen başlıklar.</summary>
    public required List<string> EslesmeyenSutunlar { get; init; }
    /// <summary>Hatalı satırlar.</summary>
    public List<IceAktarmaHatasi> HataliSatirlar { get; init; } = [];
    public required List<AlanTanim> EksikZorunluAlanlar { get; init; }
    public required List<IceAktarmaSatiri> Satirlar { get; init; }
    public int ToplamSatir { get; init; }
    public int GecerliSatir { get; init; }
    public int HataliSatir { get; init; }

    /// <summary>
    /// ToplamSatir 10, GecerliSatir 8 and HataliSatir 2 give "10 satırdan 8 satır aktarılabilir, 2
    /// satırda hata var.". With no failing rows the sentence ends right after "aktarılabilir" with
    /// a period.
    /// </summary>
    public string Ozet => ToplamSatir + " satırdan " + GecerliSatir + " satır aktarılabilir"
        + (HataliSatir > 0 ? ", " + HataliSatir + " satırda hata var." : ".");
}

/// <summary>İçe aktarım sonucu.</summary>
public sealed class IceAktarmaSonucu
{
    public int Basarili { get; set; }
    public int Toplam { get; set; }
    public int HataliSatir { get; set; }
    public List<string> Hatalar { get; } = [];
    /// <summary>Hatalı satırların veri kopyasıyla birlikte detayı.</summary>
    public List<IceAktarmaHatasi> HataliSatirlar { get; } = [];
    public List<string> Basliklar { get; set; } = [];
    public List<long> EklenenIdler { get; } = [];

    public string Ozet
    {
        get
        {
            string s = Basarili + " kayıt içe aktarıldı.";
            // A count of failing rows takes precedence. Only when that count is zero is the first
            // message in Hatalar appended, and any later messages stay out of the summary.
            if (HataliSatir > 0) s += " " + HataliSatir + " satır aktarılamadı.";
            else if (Hatalar.Count > 0) s += " " + Hatalar[0];
            return s;
        }
    }
}
