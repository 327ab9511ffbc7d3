/*
 * Keeps a registry of code delegates keyed by dotted definition paths, so a definition file can
 * name a path and the engine can look up the matching code. Every registration helper builds its
 * key through the nested Yol class and stores the delegate through Kaydet, returning the same
 * instance so calls chain. The engine-side getters rebuild the same key with Yol and fetch it
 * through Bul, which casts to the expected delegate type. For sayfalar and belgeler paths, lookup
 * also retries with a trailing ".fn" or ".sablon" removed. Two audit methods compare registered
 * keys with Tanim.FonksiyonYollari: one reports paths the definition references but nobody
 * registered, the other reports registrations the definition cannot reach.
 */
using System.Globalization;

namespace ALMERO.Veri;

/// <summary>
/// Tanım dosyasındaki bir "yol" adresine (örn. varliklar.X.alanlar.Y.hesapla)
/// çağrılacak C# kodunun tutulduğu sınıf. Tanım dosyası yoldan bir anahtar
/// seçer; gerçek kod burada bulunur.
/// </summary>
public sealed class Davranis
{
    /// <summary>
    /// Keys are compared ordinally, so paths differing only in case are separate entries. Yollar
    /// exposes the keys in the order they were first added. Registering a path that already exists
    /// replaces its delegate.
    /// </summary>
    private readonly OrderedDictionary<string, Delegate> _kayitlar =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds test names in the order they were first registered. The test delegates themselves live
    /// in _kayitlar under "testler." + name.
    /// </summary>
    private readonly List<string> _testSirasi = new();
    /// <summary>
    /// Holds the labels set by IslemAdi, keyed by action name. These are kept apart from the
    /// delegate registry, and neither audit method looks at them.
    /// </summary>
    private readonly Dictionary<string, string> _islemAdlari = new(StringComparer.Ordinal);

    // ----- Kayıt -----

    /// <summary>
    /// Tanımda hesapla: değeri kodla üretilen sanal alan. Yol Davranis.Yol.Sanal ile kurulur.
    /// </summary>
    public Davranis Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> fn) =>
        Kaydet(Yol.Sanal(varlik, alan), fn);

    /// <summary>
    /// Tanımda varsayilan: değeri kod tarafından hesaplanan alan varsayılanı.
    /// </summary>
    public Davranis Varsayilan(string varlik, string alan, Func<Uygulama, object?> fn) =>
        Kaydet(Yol.Varsayilan(varlik, alan), fn);

    /// <summary>Kayıttan önce: (yeni_kayit, eski_kayit, uyg, satirlar) -> son_kayit. Tanımda kaydet_once kancası.</summary>
    public Davranis KaydetOnce(string varlik, Func<Kayit, Kayit, Uygulama, List<Kayit>, Kayit> fn) =>
        Kaydet(Yol.Kanca(varlik, "kaydet_once"), fn);

    /// <summary>Dönüşsüz kaydet_once: gelen kayıt aynen döner.</summary>
    public Davranis KaydetOnce(string varlik, Action<Kayit, Kayit, Uygulama, List<Kayit>> fn) =>
        KaydetOnce(varlik, (k, e, app, kl) => { fn(k, e, app, kl); return k; });

    /// <summary>Kayıttan sonra. Tanımda kaydet_sonra kancası.</summary>
    public Davranis KaydetSonra(string varlik, Action<Kayit, Kayit, Uygulama, List<Kayit>> fn) =>
        Kaydet(Yol.Kanca(varlik, "kaydet_sonra"), fn);

    /// <summary>Silmeden önce kontrol. Tanımda sil_once kancası.</summary>
    public Davranis SilOnce(string varlik, Action<Kayit, Uygulama> fn) =>
        Kaydet(Yol.Kanca(varlik, "sil_once"), fn);

    /// <summary>Sildikten sonra. Tanımda sil_sonra kancası.</summary>
    public Davranis SilSonra(string varlik, Action<Kayit, Uygulama> fn) =>
        Kaydet(Yol.Kanca(varlik, "sil_sonra"), fn);

    /// <summary>(satır, uyg, duzenlenen_id) -> satır. Tanımda form_once kancası.</summary>
    public Davranis FormOnce(string varlik, Func<Kayit, Uygulama, long?, Kayit> fn) =>
        Kaydet(Yol.Kanca(varlik, "form_once"), fn);

    /// <summary>Dönüşsüz form_once.</summary>
    public Davranis FormOnce(string varlik, Action<Kayit, Uygulama, long?> fn) =>
        FormOnce(varlik, (k, app, id) => { fn(k, app, id); return k; });

    /// <summary>Detayda ek satırlar. Tanımda detay_ek kancası.</summary>
    public Davranis DetayEk(string varlik, Func<Kayit, Uygulama, object?> fn) =>
        Kaydet(Yol.Kanca(varlik, "detay_ek"), fn);

    /// <summary>(uyg) -> Kosul?. Tanımda liste_kosul kancası.</summary>
    public Davranis ListeKosul(string varlik, Func<Uygulama, Kosul?> fn) =>
        Kaydet(Yol.Kanca(varlik, "liste_kosul"), fn);

    /// <summary>(satır, uyg) -> renk. Tanımda satir_rengi anahtarı.</summary>
    public Davranis SatirRengi(string varlik, Func<Kayit, Uygulama, string?> fn) =>
        Kaydet(Yol.SatirRengi(varlik), fn);

    /// <summary>(satır, uyg) -> bool. Tanımda islemler.{sira}.kosul.</summary>
    public Davranis IslemKosulu(string varlik, int sira, Func<Kayit, Uygulama, bool> fn) =>
        Kaydet(Yol.IslemKosulu(varlik, sira), fn);

    /// <summary>Eylemin okur etiketi ("dezenfekte_kontrol_ekle" -> "dezenfekte kontrolü"); boş etiket eylem adını kullanır.</summary>
    public Davranis IslemAdi(string islem, string etiket)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(islem);
        // A blank label falls back to the action name, so IslemAdi("ekle", " ") stores "ekle".
        // Non-blank labels are trimmed, and a repeated call for the same action overwrites the
        // earlier label.
        _islemAdlari[islem] = string.IsNullOrWhiteSpace(etiket) ? islem : etiket.Trim();
        return this;
    }

    public IReadOnlyDictionary<string, string> IslemAdlari => _islemAdlari;

    /// <summary>(satır, uyg) -> bool. Tanımda belgeler.{anahtar}.kosul.</summary>
    public Davranis BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> fn) =>
        Kaydet(Yol.BelgeKosulu(belge), fn);

    /// <summary>(bağlam, kayıt, uyg). Tanımda belgeler.{anahtar}.</summary>
    public Davranis Belge(string belge, Action<object, Kayit, Uygulama> fn) =>
        Kaydet(Yol.Belge(belge), fn);

    /// <summary>Tanımda sayfalar.{anahtar} dalı.</summary>
    public Davranis Sayfa(string sayfa, Func<Uygulama, SayfaBaglami, object?> fn) =>
        Kaydet(Yol.Sayfa(sayfa), fn);

    /// <summary>Tanımda pano.{sıra}.fn: panodaki özel kart.</summary>
    public Davranis PanoOzel(int sira, Func<Uygulama, object?> fn) =>
        Kaydet(Yol.PanoOzel(sira), fn);

    /// <summary>Tanımda raporlar.{anahtar}.fn.</summary>
    public Davranis Rapor(string rapor, Func<Uygulama, SayfaBaglami, object?> fn) =>
        Kaydet(Yol.Rapor(rapor), fn);

    public Davranis Demo(Action<Uygulama> fn) => Kaydet("demo", fn);

    /// <summary>İlk kurulumda çalışan başlangıç davranışı.</summary>
    public Davranis Baslangic(Action<Uygulama> fn) => Kaydet("baslangic", fn);

    /// <summary>
    /// Registers the delegate at "testler." + ad and records the name for run order. Registering
    /// the same name again replaces the delegate but keeps its first position.
    /// </summary>
    public Davranis Test(string ad, Action<Uygulama> fn)
    {
        Kaydet("testler." + ad, fn);
        // This guard keeps each name in the list only once. The check is a linear scan of the
        // list.
        if (!_testSirasi.Contains(ad))
        {
            _testSirasi.Add(ad);
        }

        return this;
    }

    /// <summary>Yukarıdaki yardımcılardan biriyle kurulamayan bir yola kayıt.</summary>
    public Davranis Ozel(string yol, Delegate fn) => Kaydet(yol, fn);

    /// <summary>
    /// Every registration helper funnels through here. Only the delegate is checked for null; the
    /// path is stored as given.
    /// </summary>
    private Davranis Kaydet(string yol, Delegate fn)
    {
        ArgumentNullException.ThrowIfNull(fn);
        // The indexer setter either adds the path or overwrites the existing entry for it.
        _kayitlar[yol] = fn;
        return this;
    }

    // ----- Okuma -----

    public IReadOnlyList<string> Yollar => _kayitlar.Keys.ToList();
    public IReadOnlyList<string> TestAdlari => _testSirasi;
    /// <summary>
    /// Var uses the untyped lookup. It can therefore return true even when the stored delegate's
    /// type does not match what the typed getter for that path expects.
    /// </summary>
    public bool Var(string yol) => BulHam(yol) is not null;

    /// <summary>
    /// Because of "as T", a delegate of another type yields null. For example, an
    /// Action&lt;Uygulama&gt; registered through Ozel at a sayfalar path makes Var true while
    /// SayfaFn returns null.
    /// </summary>
    public T? Bul<T>(string yol) where T : Delegate => BulHam(yol) as T;

    // Ham yol önce aranır; bulunamazsa sayfa ve belge yollarından sondaki
    // ".fn"/".sablon" atılarak yeniden aranır.
    private Delegate? BulHam(string yol)
    {
        // An exact key always wins over an alias from EsYollar.
        if (_kayitlar.TryGetValue(yol, out var f)) return f;
        // For "sayfalar.ozet.fn", this retries with "sayfalar.ozet", so code registered through
        // Sayfa("ozet") is found.
        foreach (var es in EsYollar(yol))
        {
            if (_kayitlar.TryGetValue(es, out f)) return f;
        }

        return null;
    }

    /// <summary>
    /// Yields suffix-stripped aliases only for sayfalar and belgeler paths. For example,
    /// "belgeler.fatura.sablon" gives "belgeler.fatura". A path such as "belgeler.fatura.kosul"
    /// yields nothing, so condition lookups need the exact key.
    /// </summary>
    private static IEnumerable<string> EsYollar(string yol)
    {
        if (!(yol.StartsWith("sayfalar.", StringComparison.Ordinal)
              || yol.StartsWith("belgeler.", StringComparison.Ordinal)))
        {
            yield break;
        }

        // A path can end with at most one of these suffixes, so at most one alias is produced.
        foreach (var son in new[] { ".fn", ".sablon" })
        {
            if (yol.EndsWith(son, StringComparison.Ordinal))
            {
                yield return yol[..^son.Length];
            }
        }
    }

    // ----- Bağlam alıcıları (motor çağırır) -----

    public Func<Kayit, Uygulama, object?>? SanalFn(string v, string a) => Bul<Func<Kayit, Uygulama, object?>>(Yol.Sanal(v, a));
    /// <summary>
    /// Each getter rebuilds its key with the same Yol builder used at registration, so both sides
    /// produce identical text. A getter returns null when nothing is registered at the key or the
    /// registered delegate has a different type.
    /// </summary>
    public Func<Uygulama, object?>? VarsayilanFn(string v, string a) => Bul<Func<Uygulama, object?>>(Yol.Varsayilan(v, a));
    public Func<Kayit, Kayit, Uygulama, List<Kayit>, Kayit>? KaydetOnceFn(string v) => Bul<Func<Kayit, Kayit, Uygulama, List<Kayit>, Kayit>>(Yol.Kanca(v, "kaydet_once"));
    public Action<Kayit, Kayit, Uygulama, List<Kayit>>? KaydetSonraFn(string v) => Bul<Action<Kayit, Kayit, Uygulama, List<Kayit>>>(Yol.Kanca(v, "kaydet_sonra"));
    public Action<Kayit, Uygulama>? SilOnceFn(string v) => Bul<Action<Kayit, Uygulama>>(Yol.Kanca(v, "sil_once"));
    public Action<Kayit, Uygulama>? SilSonraFn(string v) => Bul<Action<Kayit, Uygulama>>(Yol.Kanca(v, "sil_sonra"));
    public Func<Kayit, Uygulama, long?, Kayit>? FormOnceFn(string v) => Bul<Func<Kayit, Uygulama, long?, Kayit>>(Yol.Kanca(v, "form_once"));
    public Func<Kayit, Uygulama, object?>? DetayEkFn(string v) => Bul<Func<Kayit, Uygulama, object?>>(Yol.Kanca(v, "detay_ek"));
    public Func<Uygulama, Kosul?>? ListeKosulFn(string v) => Bul<Func<Uygulama, Kosul?>>(Yol.Kanca(v, "liste_kosul"));
    public Func<Kayit, Uygulama, string?>? SatirRengiFn(string v) => Bul<Func<Kayit, Uygulama, string?>>(Yol.SatirRengi(v));
    public Func<Kayit, Uygulama, bool>? IslemKosuluFn(string v, int sira) => Bul<Func<Kayit, Uygulama, bool>>(Yol.IslemKosulu(v, sira));
    public Func<Kayit, Uygulama, bool>? BelgeKosuluFn(string belge) => Bul<Func<Kayit, Uygulama, bool>>(Yol.BelgeKosulu(belge));
    public Action<object, Kayit, Uygulama>? BelgeFn(string belge) => Bul<Action<object, Kayit, Uygulama>>(Yol.Belge(belge));
    public Func<Uygulama, SayfaBaglami, object?>? SayfaFn(string sayfa) => Bul<Func<Uygulama, SayfaBaglami, object?>>(Yol.Sayfa(sayfa));
    public Func<Uygulama, object?>? PanoOzelFn(int sira) => Bul<Func<Uygulama, object?>>(Yol.PanoOzel(sira));
    public Func<Uygulama, SayfaBaglami, object?>? RaporFn(string rapor) => Bul<Func<Uygulama, SayfaBaglami, object?>>(Yol.Rapor(rapor));
    /// <summary>
    /// These keys are fixed strings, so only one demo delegate and one startup delegate can exist
    /// at a time.
    /// </summary>
    public Action<Uygulama>? DemoFn => Bul<Action<Uygulama>>("demo");
    public Action<Uygulama>? BaslangicFn => Bul<Action<Uygulama>>("baslangic");
    /// <summary>
    /// Uses the same "testler." prefix as Test, so any name listed in TestAdlari can be resolved
    /// here.
    /// </summary>
    public Action<Uygulama>? TestFn(string ad) => Bul<Action<Uygulama>>("testler." + ad);

    /// <summary>Tanımda anılan ama karşılığı kaydedilmemiş fonksiyon yolları.</summary>
    public List<string> TasinmamisFonksiyonlar(Tanim tanim) =>
        tanim.FonksiyonYollari.Where(y => !Var(y)).Distinct().ToList();

    /// <summary>
    /// Tanımda karşılığı olmayan bir yola yapılmış kayıtlar.
    /// </summary>
    public List<string> FazlaDavranislar(Tanim tanim)
    {
        // Tanımdaki yollar ve ".fn"/".sablon" soneki atılmış eş yolları da geçerli sayılır.
        var takma = new HashSet<string>(tanim.FonksiyonYollari, StringComparer.Ordinal);
        // Adding the aliases lets a registration at "sayfalar.ozet" count as matching a definition
        // reference to "sayfalar.ozet.fn".
        foreach (var es in tanim.FonksiyonYollari.SelectMany(EsYollar))
        {
            takma.Add(es);
        }

        var eslenmemis = new List<string>();
        // Walks the keys in registration order, so the result list keeps that order.
        foreach (var yol in _kayitlar.Keys)
        {
            // A path the definition does not mention literally still passes if its shape fits an
            // existing part of the definition.
            if (!takma.Contains(yol) && !YolGecerli(tanim, yol))
            {
                eslenmemis.Add(yol);
            }
        }

        return eslenmemis;
    }

    /// <summary>
    /// Splits the path on dots and accepts it by structure rather than by exact reference. Any path
    /// starting with "testler.", and the bare keys "demo", "baslangic" and "gunluk", are accepted
    /// without further checks.
    /// </summary>
    private static bool YolGecerli(Tanim t, string yol)
    {
        var p = yol.Split('.');
        if (yol.StartsWith("testler.", StringComparison.Ordinal)
            || yol is "demo" or "baslangic" or "gunluk")
        {
            return true;
        }

        // The entity named in the second segment must exist. If it does not, the later prefix
        // checks cannot match "varliklar", so the method ends up returning false.
        if (p.Length >= 3 && p[0] == "varliklar" && t.Varliklar.TryGetValue(p[1], out var v))
        {
            // Accepts paths of the form "varliklar.X.alanlar.Y.hesapla" or "…varsayilan", but only
            // when field Y exists on entity X.
            if (p.Length == 5 && p[2] == "alanlar" && v.Alanlar.ContainsKey(p[3])
                && p[4] is "hesapla" or "varsayilan")
            {
                return true;
            }

            if (p.Length == 4 && p[2] == "kancalar")
            {
                // A hook path is valid only when its hook name appears in
                // TanimYukleyici.KancaAdlari.
                return TanimYukleyici.KancaAdlari.Contains(p[3]);
            }

            if (p.Length == 3 && p[2] == "satir_rengi")
            {
                return true;
            }

            // The action index must parse and be below the entity's action count. With two
            // actions, ".islemler.1.kosul" passes and ".islemler.2.kosul" does not.
            if (p.Length == 5 && p[2] == "islemler" && int.TryParse(p[3], out var sira)
                && sira < v.Islemler.Count && p[4] == "kosul")
            {
                return true;
            }
        }

        // For sayfalar, raporlar and belgeler, only the second segment is checked against the
        // definition's keys. Deeper segments are not checked, so "belgeler.fatura.kosul" passes
        // whenever "fatura" is a document.
        if (p.Length >= 2 && p[0] == "sayfalar")
        {
            return t.Sayfalar.ContainsKey(p[1]);
        }

        if (p.Length >= 2 && p[0] == "raporlar")
        {
            return t.Raporlar.ContainsKey(p[1]);
        }

        if (p.Length >= 2 && p[0] == "belgeler")
        {
            return t.Belgeler.ContainsKey(p[1]);
        }

        // A pano path needs exactly three segments and a card index below Pano.Count. The third
        // segment is not checked.
        return p.Length == 3 && p[0] == "pano" && int.TryParse(p[1], out var kartSira)
               && kartSira < t.Pano.Count;
    }

    /// <summary>Yol anahtarlarını tek yerde tutar.</summary>
    public static class Yol
    {
        /// <summary>
        /// These builders are the single source of key text. Both the registration helpers and the
        /// getters call them, so changing a format here changes both sides together.
        /// </summary>
        public static string Sanal(string v, string a) => $"varliklar.{v}.alanlar.{a}.hesapla";
        public static string Varsayilan(string v, string a) => $"varliklar.{v}.alanlar.{a}.varsayilan";
        public static string Kanca(string v, string kanca) => $"varliklar.{v}.kancalar.{kanca}";
        public static string SatirRengi(string v) => $"varliklar.{v}.satir_rengi";

        /// <summary>
        /// Invariant formatting keeps the digits independent of the current culture. For example,
        /// sira 3 always gives "varliklar.X.islemler.3.kosul".
        /// </summary>
        public static string IslemKosulu(string v, int sira) =>
            $"varliklar.{v}.islemler.{sira.ToString(CultureInfo.InvariantCulture)}.kosul";

        public static string BelgeKosulu(string k) => "belgeler." + k + ".kosul";
        public static string Belge(string k) => "belgeler." + k;
        public static string Sayfa(string k) => "sayfalar." + k;
        /// <summary>
        /// PanoOzel and Rapor append ".fn", while Sayfa and Belge do not. EsYollar strips suffixes
        /// only for sayfalar and belgeler, so raporlar and pano keys must match exactly.
        /// </summary>
        public static string PanoOzel(int sira) => "pano." + sira.ToString(CultureInfo.InvariantCulture) + ".fn";
        public static string Rapor(string k) => "raporlar." + k + ".fn";
    }
}
