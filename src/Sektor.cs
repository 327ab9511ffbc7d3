namespace ALMERO.Veri;

/// <summary>
/// Bir ürün ailesini tanımlayan sözleşme: marka, tanım dosyası ve davranışlar.
/// </summary>
public abstract class Sektor
{
    /// <summary>Ürünün değişmez kimliği.</summary>
    public abstract Marka Marka { get; }

    /// <summary>Ürünün davranışlarını verilen kayda ekler.</summary>
    public abstract void Davranislar(Davranis d);

    /// <summary>
    /// Tanım dosyasının metni; öntanımlı olarak gömülü "tanim.json" kaynağından okunur.
    /// </summary>
    public virtual string TanimJson => GomuluKaynak("tanim.json");

    /// <summary>Sektörün tanım dosyasını yükler.</summary>
    public Tanim TanimYukle() => TanimYukleyici.Yukle(TanimJson);

    /// <summary>Yeni bir davranış kaydı kurar ve sektörün davranışlarını ekler.</summary>
    public Davranis DavranislariOlustur()
    {
        // Each call builds a fresh registry, so registrations are not shared between calls.
        var d = new Davranis();
        Davranislar(d);
        return d;
    }

    /// <summary>
    /// Sektörün derlemesindeki gömülü kaynağı okur; bulunamazsa TanimHatasi fırlatır.
    /// </summary>
    protected string GomuluKaynak(string ad)
    {
        // Reads from the concrete subclass's assembly, so each product's own embedded definition
        // is found, not this library's.
        var asm = GetType().Assembly;
        return KaynakOku(asm, ad)
               ?? throw new TanimHatasi($"Gömülü kaynak bulunamadı: {ad} ({asm.GetName().Name})");
    }

    /// <summary>
    /// Gömülü kaynağı okur. Eşleşme önce düz adla, sonra ad sonekiyle aranır;
    /// bulunamazsa null döner.
    /// </summary>
    internal static string? KaynakOku(System.Reflection.Assembly asm, string ad)
    {
        // An exact-name match wins first; otherwise suffix matching is case-insensitive and takes
        // the first hit, so several resources ending in the same name make the choice
        // order-dependent.
        var kaynakAdi = asm.GetManifestResourceNames()
                        .FirstOrDefault(n => n.Equals(ad, StringComparison.OrdinalIgnoreCase))
                    ?? asm.GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("." + ad, StringComparison.OrdinalIgnoreCase)
                                             || n.EndsWith(ad, StringComparison.OrdinalIgnoreCase));
        if (kaynakAdi is null)
        {
            return null;
        }

        using var akis = asm.GetManifestResourceStream(kaynakAdi);
        // Guards against a listed name that still returns no stream, so callers get null instead
        // of an exception.
        if (akis is null)
        {
            return null;
        }

        // StreamReader uses its default UTF-8 handling with byte-order-mark detection.
        using var okuyucu = new StreamReader(akis);
        return okuyucu.ReadToEnd();
    }
}
