namespace ALMERO.Veri;

using System.Collections;
using System.Collections.Specialized;

/// <summary>
/// Calisma satiri: anahtar-deger sozluk (IDictionary). Anahtarlar buyuk/kucuk harf duyarsiz,
/// ekleme sirasi korunur.
/// </summary>
public sealed class Kayit : IDictionary<string, object?>, IReadOnlyDictionary<string, object?>
{
    /// <summary>
    /// Keys compare case-insensitively but keep insertion order, so "Ad" and "ad" are one entry and
    /// enumeration follows the order of first insertion.
    /// </summary>
    private readonly OrderedDictionary<string, object?> _d;

    public Kayit()
    {
        _d = new OrderedDictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Verilen anahtar-deger ciftlerinden (buyuk/kucuk harf duyarsiz) yeni bir Kayit olusturur.</summary>
    public Kayit(IEnumerable<KeyValuePair<string, object?>>? kaynak) : this()
    {
        if (kaynak is null) { return; }
        // Indexer assignment instead of Add: a later key that differs only in case overwrites the
        // earlier value and keeps its original position, rather than throwing.
        foreach (var kv in kaynak) { _d[kv.Key] = kv.Value; }
    }

    /// <summary>
    /// Herhangi bir kaynaktan yeni <see cref="Kayit"/> olusturur: null -> bos Kayit,
    /// Kayit -> kopya, IEnumerable&lt;KeyValuePair&lt;string, object?&gt;&gt; -> kopya,
    /// IDictionary -> kopya, diger nesneler -> public property'ler (ad = property adi).
    /// </summary>
    public static Kayit Olustur(object? kaynak)
    {
        switch (kaynak)
        {
            case null:
                return new Kayit();
            case Kayit k:
                return k.Kopya();
            // This case must come before IDictionary, because a generic dictionary also implements
            // the non-generic one and would otherwise lose its typed path.
            case IEnumerable<KeyValuePair<string, object?>> pairs:
                return new Kayit(pairs);
            case IDictionary d:
                var yeni = new Kayit();
                // A null key converted to text becomes the empty-string key; keys equal apart from
                // case collapse to the last value.
                foreach (DictionaryEntry e in d) { yeni[Convert.ToString(e.Key) ?? string.Empty] = e.Value; }
                return yeni;
            default:
                var nesneKayit = new Kayit();
                foreach (var p in kaynak.GetType().GetProperties())
                {
                    // Indexed properties are skipped because GetValue cannot read them without
                    // arguments.
                    if (p.GetIndexParameters().Length == 0) { nesneKayit[p.Name] = p.GetValue(kaynak); }
                }
                return nesneKayit;
        }
    }

    // ------------------ Sozluk arayuzu ------------------

    public object? this[string anahtar]
    {
        // A missing key reads as null, exactly like a stored null; use ContainsKey or Var to tell
        // them apart.
        get => _d.TryGetValue(anahtar, out var v) ? v : null;
        set => _d[anahtar] = value;
    }

    /// <summary>Kayıt kimligi. Yoksa 0.</summary>
    public long Id => this["id"].Tam();

    public int Count => _d.Count;
    public ICollection<string> Keys => _d.Keys;
    public ICollection<object?> Values => _d.Values;
    IEnumerable<string> IReadOnlyDictionary<string, object?>.Keys => _d.Keys;
    IEnumerable<object?> IReadOnlyDictionary<string, object?>.Values => _d.Values;
    public bool IsReadOnly => false;

    public bool ContainsKey(string key) => _d.ContainsKey(key);

    /// <summary>Anahtar var mi ve degeri null degil mi.</summary>
    public bool Var(string anahtar) => _d.TryGetValue(anahtar, out var v) && v is not null;

    /// <summary>Deger "bos" sayilir mi.</summary>
    public bool Bos(string anahtar) => this[anahtar].Bos();

    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out object? value)
        => _d.TryGetValue(key, out value);

    public void Add(string key, object? value) => _d.Add(key, value);
    /// <summary>
    /// Unlike Add(key, value), this overwrites an existing key instead of throwing.
    /// </summary>
    public void Add(KeyValuePair<string, object?> item) => _d[item.Key] = item.Value;
    public bool Remove(string key) => _d.Remove(key);
    /// <summary>
    /// Removes by key alone; the value in the pair is not compared.
    /// </summary>
    public bool Remove(KeyValuePair<string, object?> item) => _d.Remove(item.Key);
    public void Clear() => _d.Clear();

    public bool Contains(KeyValuePair<string, object?> item)
        => _d.TryGetValue(item.Key, out var v) && Equals(v, item.Value);

    public void CopyTo(KeyValuePair<string, object?>[] array, int arrayIndex)
    {
        // No bounds check: the array must have Count free slots from arrayIndex, or the copy
        // throws partway through.
        foreach (var kv in _d) { array[arrayIndex++] = kv; }
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _d.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // ------------------ Yardimci metotlar ------------------

    /// <summary>Sig kopya.</summary>
    public Kayit Kopya() => new(_d);

    /// <summary>Diger kaynagi birlestirir: anahtarlar ustune yazilir. Ayni <c>this</c> donulur (zincirleme).</summary>
    public Kayit Birlestir(IEnumerable<KeyValuePair<string, object?>>? diger)
    {
        if (diger is null) { return this; }
        foreach (var kv in diger) { _d[kv.Key] = kv.Value; }
        return this;
    }

    /// <summary>Belirtilen anahtarlarla yeni (filtrelenmis) bir <see cref="Kayit"/> dondurur.</summary>
    public Kayit Sec(IEnumerable<string> anahtarlar)
    {
        var yeni = new Kayit();
        foreach (var a in anahtarlar)
        {
            // Missing keys are skipped, so the result may have fewer keys than requested; its keys
            // keep the spelling used in the list.
            if (_d.TryGetValue(a, out var v)) { yeni[a] = v; }
        }
        return yeni;
    }

    /// <summary>Anahtarin degerini metne cevirir. Bos/null ise "".</summary>
    public string Metin(string anahtar) => this[anahtar].Metin();

    /// <summary>Anahtarin degerini metne cevirir; bos/null ise null (Cevir.NullVeyaBos ile tutarli).</summary>
    public string? MetinVeyaNull(string anahtar)
    {
        var v = this[anahtar];
        return v.NullVeyaBos() ? null : v.Metin();
    }

    public long Tam(string anahtar) => this[anahtar].Tam();
    public long? TamVeyaNull(string anahtar) => this[anahtar].TamVeyaNull();
    public decimal Ondalik(string anahtar) => this[anahtar].Ondalik();
    public decimal? OndalikVeyaNull(string anahtar) => this[anahtar].OndalikVeyaNull();
    public bool Bool(string anahtar) => this[anahtar].Bool();
    public DateTime? TarihDegeri(string anahtar) => this[anahtar].Tarih();

    public override string ToString()
        => "{" + string.Join(", ", _d.Select(kv => kv.Key + ": " + kv.Value.Metin())) + "}";
}
