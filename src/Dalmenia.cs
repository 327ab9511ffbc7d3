/*
 * Builds the expected database schema from the fixed system tables plus every entity in a Tanim,
 * hashes it into a fingerprint, and brings a live database up to that schema. Tablolar and
 * Indeksler both start from fresh copies of the system lists and append each entity's stored
 * fields; Parmak and Esitle consume both in the same order. Esitle only creates tables, adds
 * columns and creates indexes: table and column work runs inside one db.Islem call, and index
 * creation follows outside it. It returns a human-readable message for each change or skipped
 * index.
 */
using System.Security.Cryptography;
using System.Text;

namespace ALMERO.Veri;

/// <summary>
/// Şemanın parmak izi (ad/etiket DIŞI — yalnız tablo, kolon, soyut tip ve indeksler).
/// Görünüm-salt değişiklik parmak iziyi oynatmaz.
/// + şema eşitleme (eksik tablo/kolon/indeks eklenir).
/// </summary>
public static class Dalmenia
{
    /// <summary>Sistem tabloları (her uygulamada var, kullanıcı düzenleyemez).</summary>
    public static OrderedDictionary<string, OrderedDictionary<string, string>> SistemTablolari() => new(StringComparer.Ordinal)
    {
        ["sistem_kullanici"] = Kolonlar(("kullanici_adi", "metin"), ("ad", "metin"), ("eposta", "metin"), ("telefon", "metin"), ("sifre", "metin"), ("rol", "metin"), ("aktif", "mantik"), ("son_giris", "tarihsaat"), ("olusturma", "tarihsaat"), ("guncelleme", "tarihsaat")),
        ["sistem_ayar"] = Kolonlar(("anahtar", "metin"), ("deger", "uzun")),
        ["sistem_kayit"] = Kolonlar(("kullanici_id", "tam"), ("kullanici_ad", "metin"), ("islem", "metin"), ("varlik", "metin"), ("kayit_id", "tam"), ("ozet", "uzun"), ("ip", "metin"), ("tarih", "tarihsaat")),
        ["sistem_posta_kayit"] = Kolonlar(("tur", "metin"), ("alici", "uzun"), ("konu", "metin"), ("durum", "metin"), ("hata", "uzun"), ("tarih", "tarihsaat")),
        ["sistem_sayac"] = Kolonlar(("anahtar", "metin"), ("deger", "tam")),
        ["sistem_giris_deneme"] = Kolonlar(("ip", "metin"), ("eposta", "metin"), ("tarih", "tarihsaat")),
        ["sistem_ek"] = Kolonlar(("varlik", "metin"), ("kayit_id", "tam"), ("ad", "metin"), ("yol", "metin"), ("boyut", "tam"), ("tur", "metin"), ("kullanici_id", "tam"), ("tarih", "tarihsaat")),
        ["sistem_not"] = Kolonlar(("varlik", "metin"), ("kayit_id", "tam"), ("metin", "uzun"), ("kullanici_id", "tam"), ("tarih", "tarihsaat")),
    };

    /// <summary>Sistem tablolarının sorgu yolları için indeksler.</summary>
    public static List<(string Tablo, string Kolon, bool Benzersiz)> SistemIndeksleri() => new()
    {
        ("sistem_kullanici", "eposta", true), ("sistem_kullanici", "kullanici_adi", true),
        ("sistem_ayar", "anahtar", true), ("sistem_sayac", "anahtar", true),
        ("sistem_kayit", "tarih", false), ("sistem_kayit", "varlik", false),
        ("sistem_ek", "varlik", false), ("sistem_not", "varlik", false),
        ("sistem_giris_deneme", "ip", false),
    };

    /// <summary>
    /// If a name repeats, the later type overwrites the earlier one but the column keeps its first
    /// position.
    /// </summary>
    static OrderedDictionary<string, string> Kolonlar(params (string Ad, string Tip)[] k)
    {
        var r = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (ad, tip) in k) r[ad] = tip;
        return r;
    }

    /// <summary>
    /// Any type not listed, such as "metin", "uzun" or "tarihsaat", becomes TEXT. "mantik" carries
    /// a default so that SQLite accepts it as a NOT NULL column added to a table that already has
    /// rows.
    /// </summary>
    public static string SqlTipi(string soyut) => soyut switch
    {
        "tam" => "INTEGER",
        "mantik" => "INTEGER NOT NULL DEFAULT 0",
        "ondalik" or "para" => "REAL",
        _ => "TEXT",
    };

    /// <summary>Sistem + kullanıcı tabloları: öğe = kolon → soyut tip (sırasıyla).</summary>
    public static OrderedDictionary<string, OrderedDictionary<string, string>> Tablolar(Tanim tanim)
    {
        // An entity whose key equals a system table name replaces that table's whole column set.
        var r = SistemTablolari();
        foreach (var (anahtar, v) in tanim.Varliklar)
        {
            var cols = new OrderedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var (an, a) in v.Alanlar)
                if (!a.Sanal) cols[an] = Alan.SoyutTip(a);
            // The audit columns go after the entity's fields; a field already named "olusturma",
            // for example, is forced to "tarihsaat" but keeps its position.
            cols["olusturma"] = "tarihsaat";
            cols["guncelleme"] = "tarihsaat";
            cols["olusturan_id"] = "tam";
            r[anahtar] = cols;
        }
        return r;
    }

    /// <summary>Şema parmak izi — tablo/kolon/soyut tip ve indeks kümesi; ad ve etiket dahil değil (kozmetik değişiklik boşuna taşıma tetiklemesin).</summary>
    public static string Parmak(Tanim tanim)
    {
        var sb = new StringBuilder();
        foreach (var (ad, cols) in Tablolar(tanim))
        {
            sb.Append(ad).Append('(');
            // Each column ends with a comma, e.g. "sistem_ayar(anahtar:metin,deger:uzun,)".
            // Because order is part of the text, reordering fields changes the hash.
            foreach (var (c, t) in cols) sb.Append(c).Append(':').Append(t).Append(',');
            sb.Append(')');
        }
        foreach (var ind in Indeksler(tanim))
            sb.Append(ind.Tablo).Append('.').Append(ind.Kolon).Append(ind.Benzersiz ? "!" : "").Append(';');
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
        // The result has the form Surum + "#1.0.0#" + 32 lowercase hex digits, so a change to
        // tanim.Surum also changes the fingerprint.
        return tanim.Surum + "#1.0.0#" + hash;
    }

    /// <summary>Okumayı hızlandırmak için indeksler: yabancı anahtarlar, benzersiz/indeksli
    /// ve hatırlatma alanları + sistem tablolarının sorgu yolları.</summary>
    public static List<(string Tablo, string Kolon, bool Benzersiz)> Indeksler(Tanim tanim)
    {
        var r = SistemIndeksleri();
        foreach (var (anahtar, v) in tanim.Varliklar)
            foreach (var (ad, a) in v.Alanlar)
            {
                if (a.Sanal) continue;
                // Entity indexes are always added with Benzersiz false, so only the system list
                // yields UNIQUE indexes. A field that meets several of these conditions is added
                // only once.
                if (a.Tip is "iliski" or "kullanici"
                    || a.Indeks
                    || a.Benzersiz
                    || a.Hatirlat != null) r.Add((anahtar, ad, false));
            }
        return r;
    }

    public static string IndeksAdi(string tablo, string kolon)
    {
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(tablo + "." + kolon))).ToLowerInvariant();
        // The 10-hex-digit prefix differs for the same column on different tables. Column "eposta"
        // gives "ix_" + 10 hex + "_eposta"; longer column names are cut to 30 characters.
        return "ix_" + hash.Substring(0, 10) + "_" + (kolon.Length > 30 ? kolon[..30] : kolon);
    }

    // ==================================== canlı veri taşıma
    public static List<string> Esitle(Db db, Tanim tanim)
    {
        var degisiklik = new List<string>();
        // Tablo ve kolon eklemeleri tek işlemde; indeks hataları ayrıca kaydedilip atlanır.
        db.Islem(() =>
        {
            foreach (var (ad, cols) in Tablolar(tanim))
            {
                // A missing table is created with every column at once, plus an autoincrement id,
                // so the column loop is skipped for it.
                if (!db.TabloVar(ad))
                {
                    var kolonTanimlari = new List<string> { "`id` INTEGER PRIMARY KEY AUTOINCREMENT" };
                    foreach (var (c, t) in cols)
                        kolonTanimlari.Add(db.Q(c) + " " + SqlTipi(t));
                    db.Sorgu($"CREATE TABLE {db.Q(ad)} ({string.Join(", ", kolonTanimlari)})");
                    degisiklik.Add($"Tablo oluşturuldu: {ad}");
                    continue;
                }
                var mevcut = db.Kolonlar(ad);
                foreach (var (c, t) in cols)
                    if (!mevcut.Contains(c.ToLowerInvariant()))
                    {
                        db.Sorgu($"ALTER TABLE {db.Q(ad)} ADD COLUMN {db.Q(c)} {SqlTipi(t)}");
                        degisiklik.Add($"Kolon eklendi: {ad}.{c}");
                    }
            }
        });
        foreach (var (tabloAdi, kolon, benzersiz) in Indeksler(tanim))
        {
            try
            {
                // IF NOT EXISTS makes repeated runs harmless. Running outside the transaction
                // means a failing index, such as a UNIQUE index over duplicate existing values,
                // leaves table and column changes in place. Only the two caught exception types
                // are recorded; any others propagate.
                db.Sorgu($"CREATE {(benzersiz ? "UNIQUE " : "")}INDEX IF NOT EXISTS {db.Q(IndeksAdi(tabloAdi, kolon))} ON {db.Q(tabloAdi)} ({db.Q(kolon)})");
            }
            catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
            { degisiklik.Add($"İndeks atlandı ({tabloAdi}.{kolon}): {ex.Message}"); }
        }
        // The list is empty when the database already matched.
        return degisiklik;
    }
}
