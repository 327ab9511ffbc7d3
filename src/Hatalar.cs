namespace ALMERO.Veri;

/// <summary>Kütüphane için belirgin hata tipi.</summary>
public class Hata : Exception { public Hata(string mesaj) : base(mesaj) { } public Hata(string mesaj, Exception ic) : base(mesaj, ic) { } }
/// <summary>Girdi doğrulama hatası. Hatalar sözlüğü alan-mesaj çiftlerindedir.</summary>
public class DogrulamaHatasi : Hata
{
    /// <summary>Doğrulama hatalarını alan adı/hata mesajı çiftlerinden oluşturarak <see cref="DogrulamaHatasi"/>'ni başlatır.</summary>
    /// <param name="hatalar">Alan adı (anahtar) ile hata mesajı (değer) çiftlerini içeren salt okunur sözlük.</param>
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar)
        : base($"Lütfen işaretli alanları düzeltin: {string.Join(" ", hatalar.Values.Take(3))}")
    {
        // Copies the caller's dictionary, so later changes to it do not reach Hatalar, and the
        // errors can be added to after construction. The base message was built before this copy
        // and shows only the first three values joined by spaces, with no field names. Ozet uses
        // every entry. A null dictionary fails in the base call before this line runs. The copy
        // keeps the default string comparer, so any custom key comparer on the caller's dictionary
        // is not carried over.
        Hatalar = new Dictionary<string, string>(hatalar);
    }

    /// <summary>Bir alan için tek bir doğrulama hatasıyla <see cref="DogrulamaHatasi"/>'ni başlatır.</summary>
    /// <param name="alan">Doğrulamayı hatalı geçen alanın adı.</param>
    /// <param name="mesaj">Bu alan için raporlanan hata mesajı.</param>
    public DogrulamaHatasi(string alan, string mesaj)
        : this(new Dictionary<string, string> { [alan] = mesaj })
    {
    }

    /// <summary>Doğrulamayı hatalı geçen alan adı ile hata mesajı çiftleri.</summary>
    public Dictionary<string, string> Hatalar { get; }

    /// <summary>Tüm doğrulama hatalarını "alan: mesaj" biçiminde, ' | ' ile ayrılmış tek satır olarak döndürür.</summary>
    /// <returns>Biçimlenmiş hata özeti dizgisi.</returns>
    public string Ozet() => string.Join(" | ", Hatalar.Select(h => $"{h.Key}: {h.Value}"));
}

/// <summary>"Doğrulama başarısız" önekli mesajla bildirilen doğrulama hatası.</summary>
public sealed class DogrulamaBasarisizHatasi : Exception { public DogrulamaBasarisizHatasi(string mesaj) : base($"Doğrulama başarısız: {mesaj}") { } }
/// <summary>İfade ile ilgili bağımsız değişken hatası.</summary>
public sealed class IfadeHatasi : ArgumentException { public IfadeHatasi(string mesaj) : base(mesaj) { } }
/// <summary>Tanım ile ilgili hata.</summary>
public sealed class TanimHatasi : Exception { public TanimHatasi(string mesaj, Exception? ic = null) : base(mesaj, ic) { } }
