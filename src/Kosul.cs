using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ALMERO.Veri;

/// <summary>
/// Tek bir koşulu temsil eder: "Alan1" => 'Değer1' ya da ham tek parça ('Alan1 = MAX(Alan1) + 1')
/// </summary>
public sealed record KosulOgesi(string Anahtar, object Deger)
{
    // Anahtarı null olan öğe ham SQL parçasıdır
    public bool Ham => Anahtar == null;
}

/// <summary>
/// Anahtar-değer koşullarını ve ham SQL parçalarını eklendiği sırayla tutan koşul listesi.
/// </summary>
public sealed class Kosul : IEnumerable<KosulOgesi>
{
    private readonly List<KosulOgesi> _ogeler = [];

    public Kosul()
    {
    }

    public Kosul(IEnumerable<KosulOgesi> ogeler)
    {
        if (ogeler == null)
            return;

        foreach (var oge in ogeler)
        {
            // Raw fragments are appended as they come. Keyed items go through the indexer, so a
            // repeated key keeps its first position with the last value.
            if (oge.Ham)
                _ogeler.Add(oge);
            else
                this[oge.Anahtar] = oge.Deger;
        }
    }

    public object this[string anahtar]
    {
        get
        {
            // A missing key and a key stored with a null value both return null. Use Var to tell
            // them apart.
            var i = _ogeler.FindIndex(o => o.Anahtar == anahtar);
            return i < 0 ? null : _ogeler[i].Deger;
        }
        set
        {
            // KosulOgesi is immutable, so an existing key is replaced in place with a new item. It
            // keeps its original position while taking the latest value.
            var i = _ogeler.FindIndex(o => o.Anahtar == anahtar);
            if (i < 0)
                _ogeler.Add(new KosulOgesi(anahtar, value));
            else
                _ogeler[i] = new KosulOgesi(anahtar, value);
        }
    }

    public void Add(string anahtar, object deger) => this[anahtar] = deger;

    /// <summary>
    /// Anahtarsız ham tek parça eklemek için:
    /// kosul.Add("Kod = MAX(Kod) + 1").
    /// </summary>
    public void Add(string hamSql) => _ogeler.Add(new KosulOgesi(null, hamSql));

    /// <summary>Zincirleme oluşturucu: new Kosul().Ham("Kod = MAX(Kod) + 1").Ham(...)</summary>
    public Kosul Ham(string sql) { Add(sql); return this; }

    /// <summary>Zincirleme oluşturucu: new Kosul().Ekle("Numara", 33).Ekle("AdiSoyadi", "ORNEK")</summary>
    public Kosul Ekle(string anahtar, object deger) { this[anahtar] = deger; return this; }

    public bool Var(string anahtar) => _ogeler.Exists(o => o.Anahtar == anahtar);

    /// <summary>
    /// Removes every item with this key. Returns false when there was none.
    /// </summary>
    public bool Sil(string anahtar) => _ogeler.RemoveAll(o => o.Anahtar == anahtar) > 0;

    public int Sayi => _ogeler.Count;

    public bool Bos => _ogeler.Count == 0;

    public Kosul Kopya()
    {
        var k = new Kosul();
        // Items are immutable records, so sharing them is fine. Adding to or removing from the
        // copy leaves this list unchanged.
        k._ogeler.AddRange(_ogeler);
        return k;
    }

    /// <summary>
    /// Birleştirme (+): Ham satırlar her iki tarafta korunur; eşit anahtarlar sonrakinin değeriyle EZİLİR
    /// (Dictionary'deki davranış sürdürülüyor).
    /// </summary>
    public static Kosul Birlestir(params Kosul[] kosullar)
    {
        var sonuc = new Kosul();
        // A lone null binds to the array itself, which is then read as empty.
        foreach (var k in kosullar ?? [])
        {
            // Null inputs are skipped, so Birlestir(null) returns an empty Kosul.
            if (k == null) continue;
            foreach (var o in k._ogeler)
            {
                if (o.Ham)
                    sonuc._ogeler.Add(o);
                else
                    sonuc[o.Anahtar] = o.Deger;
            }
        }
        return sonuc;
    }

    /// <summary>Tüm taraflardaki her farklı (Anahtar, Deger) çiftini bir kez, geliş sırasıyla alır.
    /// Ham satırların tümü tutulur.</summary>
    public static Kosul Kesisim(params Kosul[] kosullar)
    {
        var sonuc = new Kosul();
        foreach (var k in kosullar)
        {
            if (k == null) continue;
            foreach (var o in k._ogeler)
            {
                // Only keyed pairs are deduplicated, by both key and value (Equals), so the same
                // key with two different values yields two items. Raw fragments are always
                // appended, repeats included.
                if (!o.Ham && sonuc._ogeler.Exists(x => x.Anahtar == o.Anahtar && Equals(x.Deger, o.Deger)) == false)
                    sonuc._ogeler.Add(o);
                else if (o.Ham)
                    sonuc._ogeler.Add(o);
            }
        }
        return sonuc;
    }

    /// <summary>
    /// Same rules as Birlestir: on a shared key the right operand's value wins.
    /// </summary>
    public static Kosul operator +(Kosul a, Kosul b) => Birlestir(a, b);

    public static Kosul Esit(string alan, object deger) => new() { [alan] = deger };

    /// <summary>Eski sözlük imzası yerine geçiş: yalnız rakamlardan oluşan anahtarlı değerler ham SQL olarak geçer.</summary>
    public static Kosul Sozlukten(IEnumerable<KeyValuePair<string, object>> sozluk)
    {
        var k = new Kosul();
        if (sozluk == null)
            return k;

        foreach (var kv in sozluk)
        {
            // "0","1",... anahtarlı değerler ham SQL sayılır (geriye uyumluluk)
            if (kv.Key.Length > 0 && kv.Key.All(char.IsAsciiDigit))
                k.Add(Cevir.Metin(kv.Value));
            else
                k[kv.Key] = kv.Value;
        }
        return k;
    }

    public IEnumerator<KosulOgesi> GetEnumerator() => _ogeler.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() =>
        "[" + string.Join(", ", _ogeler.Select(o => o.Ham ? "(" + o.Deger + ")" : o.Anahtar + " => " + DegerMetni(o.Deger))) + "]";

    /// <summary>
    /// The string case must come before IEnumerable, or a string would be listed as its characters.
    /// Nested collections are rendered recursively.
    /// </summary>
    private static string DegerMetni(object d) =>
        d switch
        {
            null => "null",
            string s => "'" + s + "'",
            IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(DegerMetni)) + "]",
            _ => Cevir.Metin(d)
        };
}
