using System.Text.Json.Nodes;

namespace ALMERO.Veri;

// Tanım ağacının sınıflaştırılmış karşılığı.
// Tüketiciler doğal formu varsaymasın diye tek noktadan tüketilebilir hâle getirilir.

/// <summary>
/// Tanım ağacındaki öğelerin ortak tabanı: Python <c>TanimOgesi</c> — JSON'dan
/// gelen ekstra alanları taşır (<see cref="EkMetin(string)"/>).
/// </summary>
public abstract class TanimOgesi
{
    /// <summary>
    /// Tanım ağacında hazır karşılıkları olmayan, JSON'dan gelen ekstra
    /// alanlar (ham değerleriyle).
    /// </summary>
    public Dictionary<string, JsonNode?> Ek { get; } = new(StringComparer.Ordinal);

    /// <summary>Ham ek değerin .NET karşılığı (<see cref="JsonYardimci.Deger"/>); yoksa null.</summary>
    public object? EkDeger(string anahtar) =>
        Ek.TryGetValue(anahtar, out var n) ? JsonYardimci.Deger(n) : null;

    /// <summary>Ek alanın metin gösterimi; yoksa null.</summary>
    public string? EkMetin(string anahtar) => Cevir.MetinVeyaNull(EkDeger(anahtar));
}

/// <summary>Alanı yalnızca başka bir alan belirli değerlerden birini taşıdığında gösterme koşulu.</summary>
public sealed class GosterEger
{
    public string Alan { get; set; } = string.Empty;
    /// <summary>
    /// The field is shown when the other field's value is any one of these. An empty list therefore
    /// matches nothing.
    /// </summary>
    public List<string> Deger { get; set; } = new();
}

/// <summary>
/// Bir alan (kolon): Python <c>AlanTanim</c>. <c>SahipVarlik</c>: <c>$col</c> ile
/// başka varlıktan alınan alanların kendi varlığı.
/// </summary>
public sealed class AlanTanim : TanimOgesi
{
    /// <summary>Kolonun adı — tanımdaki anahtar.</summary>
    public string Anahtar { get; set; } = string.Empty;
    public string Tip { get; set; } = "metin";
    public string Etiket { get; set; } = string.Empty;
    /// <summary>Python <c>_SAHIP_VARLIK</c> — kopyalanan ($col) alanlar için kendi varlıkları.</summary>
    public string? SahipVarlik { get; set; }
    public bool Zorunlu { get; set; }
    public string Genislik { get; set; } = "yarim";
    /// <summary>
    /// This is nullable so that "not set" can be told apart from an explicit false.
    /// </summary>
    public bool? Liste { get; set; }
    public bool Ara { get; set; }
    public bool Filtre { get; set; }
    public string? Grup { get; set; }
    public string? Yardim { get; set; }
    public bool Benzersiz { get; set; }
    public object? Varsayilan { get; set; }
    public bool Sanal { get; set; }
    public FnIsareti? Hesapla { get; set; }
    public bool FormdanGizle { get; set; }
    public OrderedDictionary<string, string>? Secenekler { get; set; }
    public Dictionary<string, string>? Renkler { get; set; }
    public string? Varlik { get; set; }
    public Kosul? IliskiKosul { get; set; }
    public OrderedDictionary<string, string>? Doldur { get; set; }
    public string? Formul { get; set; }
    public string? ToplamKaynak { get; set; }
    public string? Birim { get; set; }
    /// <summary>
    /// This defaults to true, so thousands grouping is on unless the definition turns it off.
    /// </summary>
    public bool Binlik { get; set; } = true;
    public int? Basamak { get; set; }
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }
    public int? Uzunluk { get; set; }
    public int? EnAz { get; set; }
    public int? Hatirlat { get; set; }
    public Kosul? HatirlatKosul { get; set; }
    public int? GecikenGun { get; set; }
    public string? HatirlatEtiketi { get; set; }
    public bool Takvim { get; set; }
    public GosterEger? GosterEger { get; set; }
    public string? Onek { get; set; }
    public string? Bicim { get; set; }
    public int? Hane { get; set; }
    public List<string>? Oneriler { get; set; }
    public bool SaltOkunur { get; set; }
    public bool DetaydaGoster { get; set; }
    public bool AltListedeGizle { get; set; }
    public string? YerTutucu { get; set; }
    public string? OnayMetni { get; set; }
    public string? Simge { get; set; }
    /// <summary>
    /// The "or" pattern binds to Bicim only. The rule is: grouping is off for a "sayi" field
    /// formatted "yil" or "duz", so a year shows as 2024, not 2,024.
    /// </summary>
    public bool BinlikAyrac => Binlik && !(Tip == "sayi" && Bicim is "yil" or "duz");
    public string? DovizAlani { get; set; }
    public List<string>? GorurRoller { get; set; }
    public List<string>? DuzenlerRoller { get; set; }
    /// <summary>
    /// Null lists and empty lists both count as unrestricted. Only a list with at least one role
    /// restricts the field.
    /// </summary>
    public bool RolKisitli => (GorurRoller?.Count > 0) || (DuzenlerRoller?.Count > 0);
    /// <summary>Liste sayfasındaki alt-toplam satırı.</summary>
    public bool Toplam { get; set; }
    /// <summary>Metin alanının satır sayısı.</summary>
    public int? Satir { get; set; }
    /// <summary>Doğrulama deseni (regex) ve hata mesajı.</summary>
    public string? Desen { get; set; }
    public string? DesenMesaji { get; set; }
    /// <summary>Dosya alanı için izin verilen uzantılar ve boyut sınırı.</summary>
    public List<string>? Uzantilar { get; set; }
    public int? AzamiMb { get; set; }
    public bool YolOlarak { get; set; }
    public bool EtiketGoster { get; set; }
    public string? BosSecenek { get; set; }
    public bool Indeks { get; set; }
    /// <summary>Tip sayısal tiplerden biri mi.</summary>
    public bool Sayisal => Alan.SAYISAL.Contains(Tip);
    /// <summary>Python <c>form_alanlari()</c>'nın alan başına koşulu (hesaplanan/salt-okunur/otomatik-no/
    /// toplam alanlar formda düzenlenmez).</summary>
    public bool FormdaDuzenlenir =>
        !(Sanal || FormdanGizle || !string.IsNullOrEmpty(Formul)
          || !string.IsNullOrEmpty(ToplamKaynak) || Tip == "otomatik_no" || SaltOkunur);
    /// <summary>Formda salt okunur gösterilen alanlar.</summary>
    public bool FormdaSaltOkunur =>
        SaltOkunur || !string.IsNullOrEmpty(Formul)
        || !string.IsNullOrEmpty(ToplamKaynak) || Tip == "otomatik_no";
    /// <summary>Gösterimde kullanılan etkin basamak sayısı.</summary>
    public int EtkinBasamak => Tip switch
    {
        "para" => 2,
        "sayi" => 0,
        "yuzde" => Basamak ?? 2,
        _ => Basamak ?? 4,
    };

    /// <summary>Alanın sığ kopyası — Python <c>dataclasses.replace(...)</c>.</summary>
    public AlanTanim Kopya() => (AlanTanim)MemberwiseClone();

    public override string ToString() => $"{Anahtar} ({Tip})";
}

/// <summary>1:N alt liste (kalemler).</summary>
public sealed class KalemTanim : TanimOgesi
{
    public string Varlik { get; set; } = string.Empty;
    public string Alan { get; set; } = string.Empty;
    public string Baslik { get; set; } = "Kalemler";
    /// <summary>
    /// Zero means the sub-list may be empty.
    /// </summary>
    public int EnAz { get; set; }
    public OrderedDictionary<string, string> Toplamlar { get; set; } = new();
}

/// <summary>Varlık üzerinde çalıştırılabilen işlem.</summary>
public sealed class IslemTanim : TanimOgesi
{
    public string Etiket { get; set; } = "İşlem";
    public int Sira { get; set; }
    public string Ikon { get; set; } = "simsek";
    public string Tur { get; set; } = "ikincil";
    public string? Url { get; set; }
    public string? Sayfa { get; set; }
    public List<string>? Roller { get; set; }
    public FnIsareti? Kosul { get; set; }
    public Dictionary<string, object?>? Parametre { get; set; }
}

/// <summary>Bir varlık: Python <c>VarlikTanim</c>.</summary>
public sealed class VarlikTanim : TanimOgesi
{
    public string Anahtar { get; set; } = string.Empty;
    public string Baslik { get; set; } = string.Empty;
    public string Tekil { get; set; } = string.Empty;
    public string Ikon { get; set; } = "kutu";
    public OrderedDictionary<string, AlanTanim> Alanlar { get; set; } = new();
    public string Gorunum { get; set; } = "id";
    public string Sirala { get; set; } = "id DESC";
    /// <summary>
    /// This is the default page size when the definition gives none.
    /// </summary>
    public int SayfaBasina { get; set; } = 25;
    /// <summary>İşlem ile rol adları eşlemesi.</summary>
    public Dictionary<string, string> Izinler { get; set; } = new();
    /// <summary>
    /// A hook key may map to null, so callers must check the value as well as the key.
    /// </summary>
    public OrderedDictionary<string, FnIsareti?> Kancalar { get; set; } = new();
    public List<IslemTanim> Islemler { get; set; } = new();
    public string Aciklama { get; set; } = string.Empty;
    public bool Gizli { get; set; }
    public KalemTanim? Kalemler { get; set; }
    public bool AltListeler { get; set; } = true;
    public bool Yazdir { get; set; } = true;
    public bool Bildir { get; set; }
    public bool Silinemez { get; set; }
    public bool SaltOkunur { get; set; }
    public string? KalemUst { get; set; }
    public string? KalemBaglanti { get; set; }
    /// <summary>Yeni kayıt düğmesinin etiketi; yoksa "Yeni " + tekil ad.</summary>
    public string? YeniEtiketi { get; set; }
    /// <summary>Satır rengini belirleyen ifade.</summary>
    public FnIsareti? SatirRengi { get; set; }
    public List<string> ListeAlanlari { get; set; } = new();
    public List<string> AraAlanlari { get; set; } = new();
    public List<string> Filtreler { get; set; } = new();

    /// <summary>
    /// Returns null for an unknown key rather than throwing.
    /// </summary>
    public AlanTanim? Alan(string anahtar) =>
        Alanlar.TryGetValue(anahtar, out var a) ? a : null;

    /// <summary>Sanal olmayan (saklanan) alanlar — Python <c>saklanan_alanlar</c>.</summary>
    public IEnumerable<AlanTanim> SaklananAlanlar => Alanlar.Values.Where(a => !a.Sanal);

    /// <summary>Yeni kayıt düğmesinin metni.</summary>
    public string YeniMetni => YeniEtiketi ?? "Yeni " + Tr.TrKucuk(Tekil);

    public override string ToString() => Anahtar;
}

/// <summary>Pano kutusu.</summary>
public sealed class PanoOge : TanimOgesi
{
    public int Sira { get; set; }
    public string Tip { get; set; } = "sayi";
    public string Baslik { get; set; } = string.Empty;
    /// <summary>Kutunun filtre koşulu.</summary>
    public Kosul Kosul { get; set; } = new();
    public string Renk { get; set; } = "mavi";
    public string? Varlik { get; set; }
    public string? Alan { get; set; }
    public string? Ikon { get; set; }
    public string? Genislik { get; set; }
    public List<string>? Roller { get; set; }
    public FnIsareti? Fn { get; set; }
    public string? Tarih { get; set; }
    public int? Ay { get; set; }
    public int? Adet { get; set; }
    public List<string>? Alanlar { get; set; }
    public string? Sirala { get; set; }
    public string? Alt { get; set; }
}

/// <summary>Rapor tanımı.</summary>
public sealed class RaporTanim : TanimOgesi
{
    public string Anahtar { get; set; } = string.Empty;
    public string Baslik { get; set; } = string.Empty;
    public string Ikon { get; set; } = "grafik";
    public string Aciklama { get; set; } = string.Empty;
    /// <summary>Ölçümler: say/toplam/ort.</summary>
    public OrderedDictionary<string, string> Olcumler { get; set; } = new() { ["*"] = "say" };
    public Kosul Kosul { get; set; } = new();
    public bool Grafik { get; set; } = true;
    public List<string>? Roller { get; set; }
    public FnIsareti? Fn { get; set; }
    /// <summary>
    /// Any function marker makes the report custom, regardless of Varlik or Grupla.
    /// </summary>
    public bool Ozel => Fn is not null;
    public string? Varlik { get; set; }
    public string? Grupla { get; set; }
    public string? TarihAlani { get; set; }
    public string? Sirala { get; set; }
}

/// <summary>Özel sayfa tanımı.</summary>
public sealed class SayfaTanim : TanimOgesi
{
    public string? Dosya { get; set; }
    public string Anahtar { get; set; } = string.Empty;
    public string Baslik { get; set; } = string.Empty;
    public string Ikon { get; set; } = "belge";
    public string Aciklama { get; set; } = string.Empty;
    public List<string>? Roller { get; set; }
    public FnIsareti? Fn { get; set; }
}

/// <summary>Belge biçimi tanımı.</summary>
public sealed class BelgeTanim : TanimOgesi
{
    public string Anahtar { get; set; } = string.Empty;
    public string Baslik { get; set; } = string.Empty;
    public string? Varlik { get; set; }
    public FnIsareti? Sablon { get; set; }
    public string? Dosya { get; set; }
    public FnIsareti? Kosul { get; set; }
    public List<string>? Roller { get; set; }
}

/// <summary>Bir portal menü öğesi (üst seviye ya da alt grup içinde).</summary>
public sealed class MenuOgeTanim : TanimOgesi
{
    public string? Anahtar { get; set; }
    public string? Etiket { get; set; }
    public string? Url { get; set; }
    public string? Ikon { get; set; }
    public List<string>? Roller { get; set; }
    public bool YeniSekme { get; set; }

    public override string ToString() => Anahtar ?? Etiket ?? "?";
}

/// <summary>Menü öğelerinden oluşan grup.</summary>
public sealed class MenuGrup : TanimOgesi
{
    public string Grup { get; set; } = string.Empty;
    public List<MenuOgeTanim> Ogeler { get; set; } = new();
}
