/*
 * Manages file attachments for a record, stored as rows that hold the entity name, record id,
 * stored path, size and type. Listele reads these rows and adds display fields. Ekle checks
 * permission, saves a copy of the file and inserts a row. Sil removes the row and then the file.
 * TamYol turns a row's stored path into a disk path. Every method works through the Uygulama
 * instance given to the constructor.
 */
namespace ALMERO.Veri;

/// <summary>
/// Kayda bağlı dosya ekleri; kayıtlar <c>sistem_ek</c> tablosunda tutulur.
/// </summary>
public sealed class EkHizmeti
{
    private readonly Uygulama _app;
    internal EkHizmeti(Uygulama app) => _app = app;

    public List<Kayit> Listele(string v, long id)
    {
        // Rows are filtered by entity name and record id and come newest first because ids are
        // sorted descending.
        var ekler = _app.Db.Satirlar(
            "SELECT * FROM sistem_ek WHERE varlik = ? AND kayit_id = ? ORDER BY id DESC", v, id);
        foreach (var ek in ekler)
        {
            // Two computed keys are added to each row in place: tam_yol from the stored yol, and
            // boyut_metni from the byte size.
            ek["tam_yol"] = _app.DosyaYolu(ek.Metin("yol"));
            ek["boyut_metni"] = Tr.BoyutBicim(ek.Tam("boyut"));
        }
        return ekler;
    }

    public long Ekle(string v, long id, string kaynakDosya, string? gorunenAd = null)
    {
        _app.Varlik(v);
        // All three conditions must hold: write permission on the entity, an existing record, and
        // row access. Every failure gives the same message.
        if (!_app.Kimlik.Izin(v, "yaz") || _app.Bul(v, id) == null || !_app.Motor.ErisimVar(v, id))
            throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        // The display name also sets the MIME type, so a given name of "rapor.pdf" stores
        // application/pdf whatever the source file's extension is.
        var ad = gorunenAd ?? Path.GetFileName(kaynakDosya);
        var yol = _app.DosyaKaydet(kaynakDosya, "ekler_" + v, false, ad);
        // The size is read from the source file, so that file must still exist after DosyaKaydet
        // returns.
        var boyut = new FileInfo(kaynakDosya).Length;
        var yeniId = _app.Db.Ekle("sistem_ek", new Kayit
        {
            ["varlik"] = v, ["kayit_id"] = id, ["ad"] = Tr.AltMetin(ad, 0, 200), ["yol"] = yol, ["boyut"] = boyut,
            ["tur"] = MimeTuru(ad), ["kullanici_id"] = _app.Kimlik.Kullanici?.Id, ["tarih"] = Tr.Simdi(),
        });
        _app.KayitEkle("ek", v, id, ad);
        return yeniId;
    }

    public void Sil(long ekId)
    {
        var ek = _app.Db.Satir("SELECT * FROM sistem_ek WHERE id = ?", ekId) ?? throw new Hata("Dosya bulunamadı.");
        // Like adding, deletion needs entity write permission and row access; who uploaded the file
        // is not checked.
        if (!_app.Kimlik.Izin(ek.Metin("varlik"), "yaz") || !_app.Motor.ErisimVar(ek.Metin("varlik"), ek.Tam("kayit_id")))
            throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        // The row is deleted before the file, so a file that cannot be removed because of an IO or
        // access error stays on disk and no error is raised.
        _app.Db.SilId("sistem_ek", ekId);
        var tam = _app.DosyaYolu(ek.Metin("yol"));
        if (tam == null) return; // dosya yerinde yok — sessiz geçilir
        try { File.Delete(tam); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Ekin diskteki tam yolu ya da null.</summary>
    public string? TamYol(long ekId)
    {
        var yol = _app.Db.DegerMetin("SELECT yol FROM sistem_ek WHERE id = ?", ekId);
        return _app.DosyaYolu(yol);
    }

    /// <summary>
    /// The extension is lowercased first, so "SCAN.PDF" maps to application/pdf. Unlisted
    /// extensions and names without one fall through to application/octet-stream.
    /// </summary>
    public static string MimeTuru(string dosyaAdi) => Path.GetExtension(dosyaAdi).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".csv" => "text/csv",
        ".txt" => "text/plain",
        ".odt" => "application/vnd.oasis.opendocument.text",
        ".ods" => "application/vnd.oasis.opendocument.spreadsheet",
        ".zip" => "application/zip",
        ".xml" => "application/xml",
        ".udf" => "application/octet-stream",
        _ => "application/octet-stream",
    };
}
