/*
 * Keeps notes attached to a record. Listele returns up to fifty of the newest notes, each with its
 * author's name. Ekle checks permission, inserts the trimmed text and logs the action. Sil deletes
 * a note only when Silebilir allows it.
 */
namespace ALMERO.Veri;

/// <summary>Bir kayda bağlı akış notları; <c>sistem_not</c> tablosuna yazar.</summary>
public sealed class NotHizmeti
{
    private readonly Uygulama _app;
    internal NotHizmeti(Uygulama app) { _app = app; }

    public List<Kayit> Listele(string v, long id)
    {
        var notlar = _app.Db.Satirlar("SELECT * FROM sistem_not WHERE varlik = ? AND kayit_id = ? ORDER BY id DESC LIMIT 50", v, id);
        foreach (var n in notlar) n["kullanici_ad"] = _app.KullaniciAdi(n.TamVeyaNull("kullanici_id"));
        return notlar;
    }

    public long Ekle(string v, long id, string metin)
    {
        _app.Varlik(v);
        // Adding a note needs only read permission ("oku"), not write, plus an existing record and
        // row access.
        if (!_app.Kimlik.Izin(v, "oku") || _app.Bul(v, id) == null || !_app.Motor.ErisimVar(v, id))
            throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        metin = (metin ?? "").Trim();
        // Blank or whitespace-only text returns 0 and inserts nothing, so 0 is never a new row id.
        if (metin.Length == 0) return 0;
        var yeniId = _app.Db.Ekle("sistem_not", new Kayit
        {
            ["varlik"] = v, ["kayit_id"] = id, ["metin"] = Tr.AltMetin(metin, 0, 5000),
            ["kullanici_id"] = _app.Kimlik.Kullanici?.Id, ["tarih"] = Tr.Simdi(),
        });
        _app.KayitEkle("not", v, id, Tr.Kisalt(metin, 120));
        return yeniId;
    }

    /// <summary>
    /// Administrators may delete any note. Other users may delete only notes whose kullanici_id
    /// equals their own id, and when no user is signed in only the administrator check can pass.
    /// </summary>
    public bool Silebilir(Kayit not) =>
        _app.Kimlik.Yonetici || (_app.Kimlik.Kullanici != null && not.Tam("kullanici_id") == _app.Kimlik.Kullanici.Id);

    public void Sil(long notId)
    {
        var n = _app.Db.Satir("SELECT * FROM sistem_not WHERE id = ?", notId) ?? throw new Hata("Not bulunamadı.");
        if (!Silebilir(n)) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        _app.Db.SilId("sistem_not", notId);
    }
}
