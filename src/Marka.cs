namespace ALMERO.Veri;

/// <summary>
/// Bir ürünün kimliği: ad, dosya adı kökü, ürün kodu, sektör, slogan, renk,
/// simge, sürüm, giriş maddeleri ve destek adresi.
/// </summary>
public sealed record Marka
{
    /// <summary>Tanımın adı.</summary>
    public string Ad { get; init; } = "Program";

    /// <summary>Dosya adlarında kullanılan ASCII kök ("Niara", "Portfoy").</summary>
    public string AsciiAd { get; init; } = "Program";

    /// <summary>Ürün kodu ("NRA", "PTF").</summary>
    public string UrunKodu { get; init; } = "ALMERO";

    /// <summary>Sektör karşılığı ("Klima ve İklimlendirme").</summary>
    public string Sektor { get; init; } = string.Empty;

    /// <summary>
    /// Sector, slogan and entry items default to empty; support address and version have
    /// placeholder values until set through init.
    /// </summary>
    public string Slogan { get; init; } = string.Empty;

    public string Renk { get; init; } = "#2563eb";

    public string Ikon { get; init; } = "kutu";

    public string Surum { get; init; } = "1.0.0";

    public IReadOnlyList<string> GirisMaddeleri { get; init; } = Array.Empty<string>();

    public string DestekAdresi { get; init; } = "https://destek.example";

    /// <summary>
    /// Tanımdan marka kurar; asciiAd verilmezse tanımın adından, ürün kodu
    /// verilmezse ASCII adın büyük harflerinden türetilir.
    /// </summary>
    public static Marka TanimdanUret(Tanim t, string? asciiAd = null, string? urunKodu = null)
    {
        // "Cep Silme Sistemi" -> "CepSilmeSistemi"
        var ascii = asciiAd ?? string.Concat(Tr.KisaAdYap(t.Ad, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        // A name that reduces to nothing after KisaAdYap falls back to "Program", so the file-name
        // root is never empty.
        if (ascii.Length == 0)
        {
            ascii = "Program";
        }

        // Takes at most four capitals, e.g. "CepSilmeSistemi" -> "CSS"; with fewer than two, the
        // first two letters are uppercased, e.g. "Portfoy" -> "PO".
        var kisaltma = new string(ascii.Where(char.IsUpper).Take(4).ToArray());
        // An explicit product code is used as is, without any length or case check.
        var kod = urunKodu ?? (kisaltma.Length >= 2 ? kisaltma : (ascii.Length >= 2 ? ascii[..2].ToUpperInvariant() : "ALMERO"));
        return new Marka
        {
            Ad = t.Ad,
            AsciiAd = ascii,
            UrunKodu = kod,
            Sektor = t.Sektor,
            Slogan = t.Slogan,
            Renk = t.Renk,
            Ikon = t.Ikon,
            Surum = t.Surum,
        };
    }
}
