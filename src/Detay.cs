namespace ALMERO.Veri;

/// <summary>İlişki seçim listesinde tek bir aday; varsa ilgili kayıt da taşınır.</summary>
public sealed record IliskiSecenegi(long Id, string Ad, Kayit? Kayit = null);

/// <summary>Seçilen ilişkinin aranabilir arama kipine sahip olup olmadığı ve ilk seçenekler (boş arama).</summary>
public sealed record IliskiListesi(bool AramaKipi, IReadOnlyList<IliskiSecenegi> Secenekler, int Toplam);

/// <summary>Tek bir form satırı: alan tanımı + biçimlenmiş metin + ham değer.</summary>
public sealed record AlanSatiri(AlanTanim Alan, string Etiket, string Metin, object? Deger);

/// <summary>Kayıt kartı (read-only alt ekran) için kalem tablosu: başlıklar + satırlar + toplam satırı.</summary>
public sealed class KalemTablosu
{
    public required KalemTanim Tanim { get; init; }
    public required List<AlanTanim> Sutunlar { get; init; }
    public required List<Kayit> Kayitlar { get; init; }
    /// <summary>
    /// Formatted cell texts, one inner list per record in Kayitlar and one cell per column in
    /// Sutunlar.
    /// </summary>
    public required List<List<string>> Satirlar { get; init; }
    /// <summary>
    /// Null when no column is totalled, in which case no total row is drawn.
    /// </summary>
    public List<string>? ToplamSatiri { get; init; }
}

/// <summary>Bağlı alt liste: ana kaydın ID'siyle eşleşen satırlar.</summary>
public sealed class AltListe
{
    public required VarlikTanim Varlik { get; init; }
    public required AlanTanim BaglantiAlani { get; init; }
    public required string Baslik { get; init; }
    /// <summary>
    /// Total matching rows, which may be more than the rows held in Kayitlar.
    /// </summary>
    public int Toplam { get; init; }
    public required List<Kayit> Kayitlar { get; init; }
    public required List<AlanTanim> Sutunlar { get; init; }
    /// <summary>Bu alt liste yeni satır da kabul eder mi.</summary>
    public bool Ekleyebilir { get; init; }
}

/// <summary>Kayıt detay ekranı hesabı (alanlar + kalemler + geçmiş + ilişkiler + yetkiler).</summary>
public sealed class KayitDetayi
{
    public required VarlikTanim Varlik { get; init; }
    public required Kayit Kayit { get; init; }
    public required string Ad { get; init; }
    /// <summary>
    /// Parent record as entity name and id; null when the record has no parent.
    /// </summary>
    public (string Varlik, long Id)? UstKayit { get; init; }
    /// <summary>
    /// Form fields grouped into titled sections, in display order.
    /// </summary>
    public required List<(string Baslik, List<AlanSatiri> Alanlar)> Bolumler { get; init; }
    /// <summary>
    /// Null when the entity has no line items.
    /// </summary>
    public KalemTablosu? Kalemler { get; init; }
    /// <summary>Bağlı alt listeler (ör. Personel → Bordrolar).</summary>
    public required List<AltListe> AltListeler { get; init; }
    public required List<IslemTanim> Islemler { get; init; }
    public required List<BelgeTanim> Belgeler { get; init; }
    /// <summary>
    /// Notes, attachments and history as raw rows, so the screen can read extra columns such as
    /// kullanici_ad or boyut_metni.
    /// </summary>
    public required List<Kayit> Notlar { get; init; }
    public required List<Kayit> Ekler { get; init; }
    public required List<Kayit> Gecmis { get; init; }
    public string Olusturma { get; init; } = string.Empty;
    public string Olusturan { get; init; } = string.Empty;
    public string Guncelleme { get; init; } = string.Empty;
    /// <summary>
    /// Write, delete and print rights are computed once here, so the screen does not check them
    /// again.
    /// </summary>
    public bool Yazabilir { get; init; }
    public bool Silebilir { get; init; }
    public bool Yazdirilabilir { get; init; }
    public bool DetayEkVar { get; init; }
}
