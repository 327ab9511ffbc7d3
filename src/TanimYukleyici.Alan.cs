/*
 * Turns one field node of a JSON definition into an AlanTanim that the Alan rules read.
 * AlanNormallestir copies each known key into its property and falls back to a default when a key
 * is absent. A bad type, a choice field with no options, or an unknown width is written to the
 * error list when one is passed, and the field still gets a usable value either way. The steps run
 * in order: the type is settled first, because the options check and the default width both read
 * it. MetinHaritasi builds the ordered option and fill maps from either an object or a list.
 */
using System.Text.Json.Nodes;

namespace ALMERO.Veri;

/// <summary>Tanım yükleyicinin alan düğümünü <see cref="AlanTanim"/>'a çeviren parçası.</summary>
public static partial class TanimYukleyici
{
    /// <summary>
    /// Every type the Alan switches handle is listed here; AlanNormallestir replaces any other type
    /// with "metin".
    /// </summary>
    public static readonly string[] AlanTipleri =
    {
        "metin", "uzunmetin", "sayi", "para", "ondalik", "yuzde", "evethayir", "tarih", "tarihsaat", "saat",
        "secim", "coklusecim", "iliski", "kullanici", "dosya", "resim", "otomatik_no", "plaka", "telefon",
        "eposta", "tckn", "vkn", "vkn_tckn"
    };

    /// <summary>
    /// Bir alan düğümünü normalleştirir. Yapısal hatalar <paramref name="h"/> verilmişse ona eklenir
    /// ve alan kullanılabilir bir değere düşer.
    /// </summary>
    private static AlanTanim AlanNormallestir(string varlik, string anahtar, JsonObject a, List<string>? h)
    {
        var alan = new AlanTanim { Anahtar = anahtar };
        EkleriAl(alan, a, AlanAnahtarlari);

        // A missing "tip" means "metin"; an unknown one is reported only if h is non-null, but it
        // is replaced with "metin" either way.
        var tip = Metin(a, "tip") ?? "metin";
        if (!AlanTipleri.Contains(tip)) { h?.Add($"{varlik}.{anahtar}: bilinmeyen alan tipi '{tip}'."); tip = "metin"; }
        alan.Tip = tip;
        // An "etiket" key that is present always wins, even if its value is null, which gives an
        // empty label; only a missing key gets the default title built from the key.
        alan.Etiket = a.ContainsKey("etiket") ? JsonYardimci.Metin(a["etiket"]) ?? "" : VarsayilanBaslik(anahtar);

        // This must be read before the choice check below, which tests it against the
        // already-validated type.
        alan.Secenekler = MetinHaritasi(a["secenekler"]);
        // A choice field without options cannot be filled, so it falls back to plain text.
        if (tip is "secim" or "coklusecim" && alan.Secenekler is not { Count: > 0 })
        { h?.Add($"{varlik}.{anahtar}: {tip} alanı için 'secenekler' gerekli."); alan.Tip = "metin"; }
        alan.Doldur = MetinHaritasi(a["doldur"]);
        alan.Renkler = JsonYardimci.NullMi(a["renkler"]) ? null : new Dictionary<string, string>(JsonYardimci.MetinSozlugu(a["renkler"]), StringComparer.Ordinal);

        // Without a width, long text takes the full row and other fields half of it.
        var genislik = Metin(a, "genislik") ?? (alan.Tip == "uzunmetin" ? "tam" : "yarim");
        // The default uses alan.Tip after the choice fallback, so a "secim" without options
        // defaults to "yarim". An "uzunmetin" with no "genislik" gets "tam".
        if (!Genislikler.Contains(genislik)) { h?.Add($"{varlik}.{anahtar}.genislik: {string.Join(" | ", Genislikler)} olmalı."); genislik = "yarim"; }
        alan.Genislik = genislik;

        alan.Zorunlu = JsonYardimci.Bool(a["zorunlu"]);
        // Liste stays null when absent, so VarlikNormallestir can tell "not set" from false.
        alan.Liste = JsonYardimci.NullMi(a["liste"]) ? null : JsonYardimci.Bool(a["liste"]);
        alan.Ara = JsonYardimci.Bool(a["ara"]);
        alan.Filtre = JsonYardimci.Bool(a["filtre"]);
        alan.Grup = JsonYardimci.Metin(a["grup"]);
        alan.Yardim = JsonYardimci.Metin(a["yardim"]);
        alan.Benzersiz = JsonYardimci.Bool(a["benzersiz"]);

        // The fn paths are built by Davranis.Yol, so they match the registered behaviours.
        alan.Hesapla = JsonYardimci.FnMi(a["hesapla"]) ? new FnIsareti(Davranis.Yol.Sanal(varlik, anahtar)) : null;
        // A field with a "hesapla" function is virtual even when "sanal" is false, so
        // SaklananAlanlar leaves it out of storage.
        alan.Sanal = JsonYardimci.Bool(a["sanal"]) || alan.Hesapla != null;
        // A function marker becomes a path to the registered default behaviour; any other value is
        // kept as its .NET conversion.
        alan.Varsayilan = JsonYardimci.FnMi(a["varsayilan"]) ? new FnIsareti(Davranis.Yol.Varsayilan(varlik, anahtar)) : JsonYardimci.Deger(a["varsayilan"]);
        alan.FormdanGizle = JsonYardimci.Bool(a["formdan_gizle"]);

        alan.Varlik = JsonYardimci.Metin(a["varlik"]);
        alan.IliskiKosul = JsonYardimci.NullMi(a["iliski_kosul"]) ? null : JsonYardimci.Kosul(a["iliski_kosul"]);
        alan.Formul = JsonYardimci.Metin(a["formul"]);
        alan.ToplamKaynak = JsonYardimci.Metin(a["toplam_kaynak"]);
        alan.Birim = JsonYardimci.Metin(a["birim"]);
        // A missing or null "binlik" gives true, so grouping stays on unless the definition sets
        // it to false; BinlikAyrac can still turn it off for year-style numbers.
        alan.Binlik = JsonYardimci.NullMi(a["binlik"]) || JsonYardimci.Bool(a["binlik"]);
        alan.Basamak = JsonYardimci.Tam(a["basamak"]);
        // Min and Max bound numeric values in Dogrula and clamp the sample value in OrnekDeger.
        alan.Min = JsonYardimci.OndalikVeyaNull(a["min"]);
        alan.Max = JsonYardimci.OndalikVeyaNull(a["max"]);
        // Dogrula checks both as character counts, and only for non-numeric types.
        alan.Uzunluk = JsonYardimci.Tam(a["uzunluk"]);
        alan.EnAz = JsonYardimci.Tam(a["en_az"]);

        alan.Hatirlat = JsonYardimci.Tam(a["hatirlat"]);
        alan.HatirlatKosul = JsonYardimci.NullMi(a["hatirlat_kosul"]) ? null : JsonYardimci.Kosul(a["hatirlat_kosul"]);
        alan.GecikenGun = JsonYardimci.Tam(a["geciken_gun"]);
        alan.HatirlatEtiketi = JsonYardimci.Metin(a["hatirlat_etiketi"]);
        alan.Takvim = JsonYardimci.Bool(a["takvim"]);

        // goster_eger: { "alan": "durum", "deger": ["a", "b"] } ya da tek değer; alan yoksa koşul yok.
        if (a["goster_eger"] is JsonObject ge && JsonYardimci.Metin(ge["alan"]) is { Length: > 0 } geAlan)
            alan.GosterEger = new GosterEger { Alan = geAlan, Deger = JsonYardimci.MetinListesi(ge["deger"]) };

        alan.Onek = JsonYardimci.Metin(a["onek"]);
        alan.Bicim = JsonYardimci.Metin(a["bicim"]);
        alan.Hane = JsonYardimci.Tam(a["hane"]);
        alan.Oneriler = JsonYardimci.MetinListesiVeyaNull(a["oneriler"]);
        alan.SaltOkunur = JsonYardimci.Bool(a["salt_okunur"]);
        alan.DetaydaGoster = JsonYardimci.Bool(a["detayda_goster"]);
        alan.AltListedeGizle = JsonYardimci.Bool(a["alt_listede_gizle"]);
        alan.YerTutucu = JsonYardimci.Metin(a["yer_tutucu"]);
        alan.OnayMetni = JsonYardimci.Metin(a["onay_metni"]);
        alan.Simge = JsonYardimci.Metin(a["simge"]);
        alan.Toplam = JsonYardimci.Bool(a["toplam"]);
        alan.Satir = JsonYardimci.Tam(a["satir"]);
        alan.Desen = JsonYardimci.Metin(a["desen"]);
        alan.DesenMesaji = JsonYardimci.Metin(a["desen_mesaji"]);
        alan.EtiketGoster = JsonYardimci.Bool(a["etiket_goster"]);
        alan.BosSecenek = JsonYardimci.Metin(a["bos_secenek"]);
        alan.Indeks = JsonYardimci.Bool(a["indeks"]);
        alan.DovizAlani = JsonYardimci.Metin(a["doviz_alani"]);
        // Under RolKisitli, an empty role list is treated the same as a missing one: no
        // restriction.
        alan.GorurRoller = RolListesi(a["gorur_roller"]);
        alan.DuzenlerRoller = RolListesi(a["duzenler_roller"]);
        alan.Uzantilar = JsonYardimci.MetinListesiVeyaNull(a["uzantilar"]);
        alan.AzamiMb = JsonYardimci.Tam(a["azami_mb"]);
        alan.YolOlarak = JsonYardimci.Bool(a["yol_olarak"]);
        return alan;
    }

    /// <summary>Sıralı metin eşlemesi: nesne anahtar → etiket; dizi (ya da tek değer) her metni hem anahtar hem etiket yapar.</summary>
    private static OrderedDictionary<string, string>? MetinHaritasi(JsonNode? n)
    {
        // A null node gives a null map, and for choice fields that triggers the fallback to text.
        if (JsonYardimci.NullMi(n)) return null;
        if (n is JsonObject) return JsonYardimci.MetinSozlugu(n);
        var d = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        // For ["a","b","a"], the repeated "a" stays a single entry, giving a→a and b→b.
        foreach (var m in JsonYardimci.MetinListesi(n)) d[m] = m;
        return d;
    }
}
