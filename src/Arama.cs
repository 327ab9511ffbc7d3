/*
 * Runs a global search over the defined entities. For each entity the user may read, it ORs a
 * search expression per search field, adds the entity's access condition, and takes the highest
 * ids up to a per-entity limit. Each row becomes a result with its display name and a short detail
 * line. Entities with no matching rows add no group, so an empty list can mean a short query or no
 * hits.
 */
using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Genel aramada bir varlık için bulunan sonuç grubu.</summary>
public sealed record AramaGrubu(VarlikTanim Varlik, string Baslik, IReadOnlyList<AramaSonucu> Sonuclar);

public sealed class AramaMotoru
{
    private readonly Uygulama _app;
    internal AramaMotoru(Uygulama app) => _app = app;

    /// <summary>Genel arama: her varlığın aranan alanlarını birlikte arar; kullanıcının varlık izni ve erişim
    /// kapsamı gözetilir. 2 karakterden kısa sorgu boş döner. KalemUst'ü olan varlıklar atlanır.</summary>
    public List<AramaGrubu> Ara(string q, int varlikBasina = 8)
    {
        var gruplar = new List<AramaGrubu>();
        var sorgu = (q ?? "").Trim();
        if (Tr.KarakterSayisi(sorgu) < 2) return gruplar;
        var db = _app.Db;
        foreach (var (ad, v) in _app.Tanim.Varliklar)
        {
            if (!_app.Kimlik.Izin(ad, "oku") || v.AraAlanlari.Count == 0 || v.KalemUst != null) continue;
            var parametreler = new List<object?>();
            var kosul = new List<string>();
            // Each field appends its condition and its parameter together, so placeholders and
            // values stay in the same order. KosulSql gets the same list and appends the access
            // parameters after these.
            foreach (var alan in v.AraAlanlari) { kosul.Add(db.AraIfadesi(db.Q(alan))); parametreler.Add(db.AraDegeri(sorgu)); }
            var where = "(" + string.Join(" OR ", kosul) + ")";
            var erisim = _app.Motor.ErisimKosulu(ad);
            if (!erisim.Bos) where += " AND " + _app.Motor.KosulSql(v, erisim, parametreler); // erişim kısıtı da gözetilir
            // The limit is clamped to at least 1, so 0 or -5 becomes 1. It is formatted
            // invariantly so only digits enter the SQL text.
            var rows = db.Satirlar($"SELECT * FROM {db.Q(ad)} WHERE {where} ORDER BY id DESC LIMIT {Math.Max(1, varlikBasina).ToString(CultureInfo.InvariantCulture)}", parametreler);
            if (rows.Count == 0) continue;
            var sonuc = new List<AramaSonucu>();
            foreach (var r in rows)
            {
                var rec = _app.Motor.SanalEkle(v, r);
                var detay = new List<string>();
                // Only the first four list fields are checked, and the display field is skipped
                // because it is already the title. Empty renderings are dropped, so fields [ad,
                // tel, sehir, not] with Gorunum ad give at most three details.
                foreach (var a in v.ListeAlanlari.Take(4))
                {
                    if (a == v.Gorunum) continue;
                    var t = Alan.Goster(v.Alanlar[a], rec[a], _app, rec);
                    if (t.Length > 0) detay.Add(t);
                }
                sonuc.Add(new AramaSonucu(rec.Id, _app.GorunumAdi(ad, rec), string.Join(" · ", detay)));
            }
            gruplar.Add(new AramaGrubu(v, v.Baslik, sonuc));
        }
        return gruplar;
    }
}
