using System.Globalization;
using System.Text.Json.Nodes;

namespace ALMERO.Veri;

// Tanım modeli + N-kapı türetmesi.
//
// Tanımlar "bir kez türetilmiş" durumda gelir (sözlük anahtarları, önerilen
// değerler, kalemler üst-referansı, expr `$col`/`$alt` bağlamaları, hesaplananların
// varsayılanları...). Aşağıdaki sınıflar bu tüketilebilir duruma getirir.

/// <summary>
/// <c>$fn</c> işaretli düğüm — Python'daki <c>Fn</c> sarmalayıcısının .NET
/// karşılığı. <see cref="Yol"/>: tanım içindeki noktalı yol
/// (<c>varlik.X.alan.hesapla</c>), hata mesajında konum bilgisi.
/// </summary>
public sealed record FnIsareti(string Yol)
{
    /// <summary>
    /// The "$fn:" prefix keeps a marker's text apart from a plain string that happens to hold the
    /// same dotted path.
    /// </summary>
    public override string ToString() => $"$fn:{Yol}";
}

/// <summary>
/// Tanım ağacındaki JSON düğümlerini <c>json_oku._truthy</c> semantiğiyle
/// okuyan yardımcılar.
/// </summary>
internal static class JsonYardimci
{
    /// <summary>JS semantiğinde `"$fn" in x` — <see cref="FnIsareti"/> sarmalayıcısı.</summary>
    public static bool FnMi(JsonNode? n) =>
        n is JsonObject o && o.ContainsKey("$fn");

    /// <summary>`_truthy`'nin tersi — kaynakların `if not x`/`if x == []` denetimleri için.</summary>
    public static bool Bos(JsonNode? n) => !Bool(n);

    /// <summary>
    /// json_oku._truthy ile aynı: null/false/0/""/"0"/[]/{} false; True/dolu
    /// metin/dolu kap/diğer sayılar true.
    /// </summary>
    public static bool Bool(JsonNode? n)
    {
        // Empty arrays and objects are false and any non-empty one is true, whatever it holds. So
        // [0] and {"a":false} both count as true.
        switch (n)
        {
            case null:
                return false;
            case JsonArray a:
                return a.Count > 0;
            case JsonObject o:
                return o.Count > 0;
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case System.Text.Json.JsonValueKind.True:
                        return true;
                    case System.Text.Json.JsonValueKind.False:
                    case System.Text.Json.JsonValueKind.Null:
                        return false;
                    case System.Text.Json.JsonValueKind.String:
                    {
                        string s = v.GetValue<string>();
                        // Only the exact text "0" is false. "0.0", " " and "false" are all
                        // non-empty and not "0", so they count as true.
                        return s.Length > 0 && s != "0";
                    }
                    case System.Text.Json.JsonValueKind.Number:
                        // The test is numeric rather than textual, so 0, 0.0 and -0 are all false.
                        return Ondalik(v) != decimal.Zero;
                    default:
                        // Any value kind not listed above counts as true rather than false.
                        return true;
                }
            default:
                return true;
        }
    }

    /// <summary>Python kaynağında literal `True` denetimi — düğüm tam olarak
    /// <c>true</c> JSON değeri mi.</summary>
    public static bool KesinTrue(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>Python kaynağında literal <c>False</c> denetimi — düğüm tam olarak
    /// <c>false</c> JSON değeri mi.</summary>
    public static bool KesinFalse(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.False;

    /// <summary>Düğüm yok ya da JSON <c>null</c> değeri mi.</summary>
    public static bool NullMi(JsonNode? n) =>
        n == null || n is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.Null;

    /// <summary>
    /// Değerin metin hâli — sayılar Python <c>str(...)</c> gösterimiyle, true "1",
    /// false "", diğerleri null.
    /// </summary>
    public static string? Metin(JsonNode? n)
    {
        // Arrays and objects are not JsonValue, so they give null here, not a serialized string.
        if (n is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.String:
                return v.GetValue<string>();
            case System.Text.Json.JsonValueKind.Number:
                // Python str() gösterimi: tam sayı -42, ondalık 4.0.
                return Cevir.Metin(Sayi(v));
            case System.Text.Json.JsonValueKind.True:
                // Booleans map the way they would be summed: true gives "1", and false gives "",
                // which is itself false under Bool.
                return "1";
            case System.Text.Json.JsonValueKind.False:
                return "";
            default:
                return null;         // null.
        }
    }

    /// <summary>Python'daki <c>_tam(x)</c>'ın karşılığı
    /// (<c>except (TypeError, ValueError): return None</c>).</summary>
    public static int? Tam(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
            {
                // Decimal truncation goes toward zero, so 1.9 gives 1 and -1.9 gives -1, not -2.
                decimal d = Ondalik(v);
                // Python: int(1.9) = 1 — sıfıra doğru kırpar. N: decimal.Truncate.
                return d >= int.MinValue && d <= int.MaxValue ? (int)decimal.Truncate(d) : null;
            }
            case System.Text.Json.JsonValueKind.String:
            {
                string s = v.GetValue<string>();
                // Numeric text is clamped instead, so text beyond int range saturates at
                // int.MinValue or int.MaxValue. A JSON number of the same size gives null.
                return Cevir.SayisalMi(s) ? (int?)Math.Clamp(Cevir.Tam(s), int.MinValue, int.MaxValue) : null;
            }
            case System.Text.Json.JsonValueKind.True:
                return 1;
            case System.Text.Json.JsonValueKind.False:
                return 0;
            default:
                return null;
        }
    }

    /// <summary>Sayı alanı varsayılanı (<c>oran: 9999</c>) için sayısal dönüşüm,
    /// Python'daki <c>_atom</c>'un sayı olmayan JSON değerlere/eşleşmeyen metne
    /// verdiği <c>None</c> davranışıyla hizalı.</summary>
    public static decimal? OndalikVeyaNull(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
                return Ondalik(v);
            case System.Text.Json.JsonValueKind.String:
            {
                string s = v.GetValue<string>();
                return Cevir.SayisalMi(s) ? (decimal?)Cevir.Ondalik(s) : null;
            }
            case System.Text.Json.JsonValueKind.True:
                return decimal.One;
            case System.Text.Json.JsonValueKind.False:
                return decimal.Zero;
            default:
                return null;
        }
    }

    /// <remarks>
    /// Önce decimal, olmazsa double üzerinden.
    /// </remarks>
    private static decimal Ondalik(JsonValue v)
    {
        // Decimal is tried first so fractional digits stay exact. Double is the fallback for
        // magnitudes decimal cannot hold, such as 1e300.
        if (v.TryGetValue<decimal>(out var d)) return d;
        if (v.TryGetValue<double>(out var f)) return Cevir.DoubleOndalik(f);
        // A value that neither type accepts reads as zero, which Bool then treats as false.
        return decimal.Zero;
    }

    /// <summary>
    /// JSON sayısının uygun CLR tipi: nokta/üs içermeyen tam sayılar <c>long</c>,
    /// diğerleri <c>decimal</c> — Python <c>json.load</c>'ın int-else-float ayrımı.
    /// </summary>
    private static object? Sayi(JsonValue v)
    {
        // A successful long read alone is not enough to keep a value as long.
        if (v.TryGetValue<long>(out var l))
        {
            var t = v.ToJsonString();
            // Values written as 2.0 or 1e2 stay decimal even though they are whole. Only plain
            // digit text like -42 comes back as long.
            if (!t.Contains('.') && !t.Contains('e') && !t.Contains('E')) return l;
        }
        return Ondalik(v);
    }

    /// <summary>
    /// Ağacı keyfi .NET nesnesine çevirir (tanim.py::_deger eşdeğeri): $fn →
    /// <see cref="FnIsareti"/> (noktalı yol — <paramref name="fnYolu"/> verilmediyse
    /// KENDİ <c>$fn</c> metninden), nesne → sıralı sözlük, dizi → liste, sayı → Python
    /// <c>json.load</c>'ın int-else-float ayrımı (<see cref="Sayi"/>).
    /// </summary>
    /// <param name="n">Ağaç düğümü; null → null.</param>
    /// <param name="fnYolu">Kökten geçerli noktalı anahtar yolu.</param>
    /// <returns>$fn → <see cref="FnIsareti"/>; nesne → sıralı sözlük; dizi → liste; sayı → int-else-float ayrımı; null → null.</returns>
    public static object? Deger(JsonNode? n, string? fnYolu = null)
    {
        switch (n)
        {
            case null:
                return null;
            case JsonObject o:
                if (o.ContainsKey("$fn"))
                    return new FnIsareti(fnYolu ?? Metin(o["$fn"]) ?? string.Empty);
                var d = new OrderedDictionary<string, object?>(StringComparer.Ordinal);
                foreach (var kv in o)
                    d[kv.Key] = Deger(kv.Value, fnYolu is null ? null : fnYolu + "." + kv.Key);
                return d;
            case JsonArray a:
                // Array indexes become path segments in invariant culture, so the second element
                // under "a" is "a.1".
                return a.Select((x, i) => Deger(x, fnYolu is null ? null : fnYolu + "." + i.ToString(CultureInfo.InvariantCulture))).ToList();
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case System.Text.Json.JsonValueKind.String:  return v.GetValue<string>();
                    case System.Text.Json.JsonValueKind.Number:  return Sayi(v);
                    case System.Text.Json.JsonValueKind.True:    return true;
                    case System.Text.Json.JsonValueKind.False:   return false;
                    default:                                     return null;
                }
            default:
                return null;
        }
    }

    /// <summary>Python'daki <c>_ogeler</c>'ın karşılığı — dizi verilirse anahtarlar
    /// "0","1",...; tekil değer "0" anahtarıyla; değilse sıralı nesne.</summary>
    public static List<KeyValuePair<string, JsonNode?>> Ogeler(JsonNode? n)
    {
        var r = new List<KeyValuePair<string, JsonNode?>>();
        switch (n)
        {
            case JsonObject o:
                r.AddRange(o.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value)));
                break;
            case JsonArray a:
                for (int i = 0; i < a.Count; i++)
                    r.Add(new KeyValuePair<string, JsonNode?>(i.ToString(CultureInfo.InvariantCulture), a[i]));
                break;
            default:
                // A lone scalar acts as a one-item list under key "0". A missing node or JSON null
                // gives an empty list.
                if (!NullMi(n)) r.Add(new KeyValuePair<string, JsonNode?>("0", n));   // tek öğeli liste.
                break;
        }
        return r;
    }

    /// <summary>Python'daki <c>_liste</c>'in karşılığı.</summary>
    public static List<JsonNode?> Liste(JsonNode? n) => Ogeler(n).Select(kv => kv.Value).ToList();

    /// <summary>Metne çevrilemeyenleri atlar — Python'daki <c>_str(x)</c>'in
    /// karşılığı.</summary>
    public static List<string> MetinListesi(JsonNode? n) =>
        Liste(n).Select(Metin).Where(x => x is not null).Select(x => x!).ToList();

    /// <summary>Python'daki <c>_str_liste</c>: düğüm yoksa ya da null ise null,
    /// aksi halde <see cref="MetinListesi"/>.</summary>
    public static List<string>? MetinListesiVeyaNull(JsonNode? n) =>
        NullMi(n) ? null : MetinListesi(n);

    /// <summary>Düğüm bir JSON dizisi mi.</summary>
    public static bool ListeMi(JsonNode? n) => n is JsonArray;

    /// <summary>Python'daki <c>_kosul(n)</c>'in karşılığı — anahtarı rakam
    /// olan ve dizi-formlu düğümlerin öğeleri metin olarak eklenir, diğer nesne
    /// öğeleri <see cref="Deger"/> ile anahtarlarına yazılır. Boş düğüm → boş koşul.
    /// </summary>
    public static Kosul Kosul(JsonNode? n)
    {
        var d = new Kosul();
        foreach (var (k, v) in Ogeler(n))
            if ((k.Length > 0 && k.All(char.IsAsciiDigit)) || n is JsonArray)
            {
                var t = Metin(v);
                // Items whose text is null, empty or whitespace are dropped, so nested objects and
                // false never reach the list form.
                if (!string.IsNullOrWhiteSpace(t)) d.Add(t);
            }
            else
                d[k] = Deger(v);
        return d;
    }

    /// <summary>Python'daki <c>{str(k): str(v) for k, v in e.items()}</c> — metne
    /// çevrilemeyen değerler <c>""</c> olur.</summary>
    public static OrderedDictionary<string, string> MetinSozlugu(JsonNode? n)
    {
        var d = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in Ogeler(n))
            d[k] = Metin(v) ?? string.Empty;
        return d;
    }

    /// <summary>Düğümün derin kopyası.</summary>
    public static JsonNode? Kopya(JsonNode? n) => n?.DeepClone();
}
