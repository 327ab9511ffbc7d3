namespace ALMERO.Veri;

/// <summary>
/// Sayfa ve rapor fonksiyonlarına verilen bağlam: parametreler ve arayüz
/// işlemleri (yenile, aç, yeni kayıt, bildir).
/// </summary>
public class SayfaBaglami
{
    /// <summary>
    /// Ordinal keys: "Id" and "id" are different parameters.
    /// </summary>
    public Dictionary<string, string> Parametreler { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A repeated key overwrites earlier ones, so the last value given wins.
    /// </summary>
    public SayfaBaglami(IEnumerable<KeyValuePair<string, string>>? parametreler = null)
    {
        if (parametreler is null)
        {
            return;
        }

        foreach (var x in parametreler)
        {
            Parametreler[x.Key] = x.Value;
        }
    }

    /// <summary>
    /// A stored null value is treated as missing and returns the default.
    /// </summary>
    public string? Al(string ad, string? varsayilan = null) =>
        Parametreler.TryGetValue(ad, out var v) && v is not null ? v : varsayilan;

    /// <summary>
    /// A present value is passed to Cevir.Tam without checking that it is numeric, unlike Id.
    /// </summary>
    public long AlTam(string ad, long varsayilan = 0) =>
        Parametreler.TryGetValue(ad, out var v) && v is not null ? Cevir.Tam(v) : varsayilan;

    /// <summary>
    /// Entity name is read from the "v" parameter; null when absent.
    /// </summary>
    public string? Varlik => Al("v");

    /// <summary>"id" parametresi sayısalsa değeri, değilse null.</summary>
    public long? Id => Al("id") is { } h && Cevir.SayisalMi(h) ? Cevir.Tam(h) : null;

    /// <summary>
    /// Çağıranın sayfaya iletmek istediği ek nesne.
    /// </summary>
    public object? Ek { get; set; }

    /// <summary>
    /// Each action hook is optional; with none set, the matching method does nothing instead of
    /// throwing.
    /// </summary>
    public Action? YenileIslemi { get; set; }

    /// <summary>Sayfanın yenilenmesini ister.</summary>
    public virtual void Yenile() => YenileIslemi?.Invoke();

    public Action<string, long>? AcIslemi { get; set; }

    public virtual void Ac(string varlik, long id) => AcIslemi?.Invoke(varlik, id);

    public Action<string, IDictionary<string, object?>?>? YeniKayitIslemi { get; set; }

    /// <summary>Verilen varlık için, isteğe bağlı ön değerlerle yeni kayıt açar.</summary>
    public virtual void YeniKayit(string varlik, IDictionary<string, object?>? onDegerler = null)
        => YeniKayitIslemi?.Invoke(varlik, onDegerler);

    public Action<string, string>? BildirIslemi { get; set; }

    /// <summary>Verilen türde bir bildirim gösterir.</summary>
    public virtual void Bildir(string tur, string mesaj) => BildirIslemi?.Invoke(tur, mesaj);
}
