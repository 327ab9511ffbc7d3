/*
 * Checks the Db wrapper directly on in-memory SQLite. It covers how parameters are found and
 * bound, and how nested Islem calls share one transaction that only the outermost call commits. It
 * also covers how KayitNoktasi savepoints undo only their own work, and how AraIfadesi with
 * AraDegeri searches with Turkish case folding and literal wildcard characters.
 */
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri.Tests;

public class DbTestleri
{
    /// <summary>
    /// Builds a fresh in-memory database with one table t, for the tests that insert rows.
    /// </summary>
    private static Db TabloluDb()
    {
        var db = new Db(":memory:");
        db.Sorgu("CREATE TABLE t (id INTEGER PRIMARY KEY, ad TEXT)");
        return db;
    }

    private static long Ekle(Db db, string ad) => db.Ekle("t", new Kayit { ["ad"] = ad });

    [Fact]
    public void SoruIsaretleri_TirnakAdVeYorumIcindekilerAtlanir()
    {
        using var db = new Db(":memory:");
        // Tırnak, backtick, köşeli ad ve yorumlardaki ? sayılsaydı 1 yerine 6 parametre beklenirdi.
        var r = db.Satir("SELECT '?''?' || ? AS `a?`, [b?] /* ? */ FROM (SELECT 1 AS [b?]) -- ?\n", "x");
        // Only the bare ? after || is a parameter. The argument x is appended to the literal,
        // which unescapes to ?'?, giving ?'?x.
        Assert.Equal("?'?x", r!["a?"]);
        Assert.Equal(1L, r["b?"]);
        // Numaralı ?N olduğu gibi kalır; tek liste konumsal parametre olur.
        Assert.Equal(5L, db.Deger("SELECT ?2 - ?1", 2, 7));
        Assert.Equal(3L, db.Deger("SELECT ? + ?", new List<object?> { 1, 2 }));
        Assert.Throws<ArgumentException>(() => db.Deger("SELECT ?, ?", 1));
    }

    [Fact]
    public void AdliParametreler()
    {
        using var db = new Db(":memory:");
        var p = new Dictionary<string, object?> { ["a"] = "x", ["@b"] = "y", ["$c"] = null };
        // Dictionary keys match whether or not they carry the :, @ or $ prefix used in the SQL.
        Assert.Equal("xy", db.Deger("SELECT :a || @b || coalesce($c, '')", p));
    }

    [Fact]
    public void IcIceIslem_EnDistaCommitHatadaHepsiGeriAlinir()
    {
        using var db = TabloluDb();
        db.Islem(() =>
        {
            Ekle(db, "a");
            db.Islem(() => Ekle(db, "b"));
            Assert.True(db.IslemdeMi);
        });
        Assert.False(db.IslemdeMi);
        Assert.Equal(2, db.DegerTam("SELECT COUNT(*) FROM t"));

        // The exception from the inner call also undoes the outer insert of c, so the count stays
        // at 2.
        Assert.Throws<InvalidOperationException>(() => db.Islem(() =>
        {
            Ekle(db, "c");
            db.Islem(() => throw new InvalidOperationException());
        }));
        Assert.False(db.IslemdeMi);
        Assert.Equal(2, db.DegerTam("SELECT COUNT(*) FROM t"));

        // Commit'in kendisi hata verirse (ertelenmiş yabancı anahtar) işlem geri alınır, sonraki işlemler yine işlem açar.
        db.Sorgu("PRAGMA foreign_keys = ON");
        db.Sorgu("CREATE TABLE c (id INTEGER PRIMARY KEY, t_id INTEGER REFERENCES t(id) DEFERRABLE INITIALLY DEFERRED)");
        // The deferred foreign key is checked only at COMMIT, so the failure comes from the commit
        // itself. The transaction must still end, and the next Islem must open a new one, as the
        // rolled-back g insert shows.
        Assert.Throws<SqliteException>(() => db.Islem(() => db.Ekle("c", new Kayit { ["t_id"] = 99 })));
        Assert.False(db.IslemdeMi);
        Assert.Equal(0, db.DegerTam("SELECT COUNT(*) FROM c"));
        Assert.Throws<InvalidOperationException>(() => db.Islem(() => { Ekle(db, "g"); throw new InvalidOperationException(); }));
        Assert.Equal(2, db.DegerTam("SELECT COUNT(*) FROM t"));
    }

    [Fact]
    public void KayitNoktasi_YalnizKendiIsiniGeriSarar()
    {
        using var db = TabloluDb();
        // The failing savepoint discards e and the nested e2, while d and the later f survive the
        // outer commit.
        db.Islem(() =>
        {
            Ekle(db, "d");
            Assert.Throws<InvalidOperationException>(() => db.KayitNoktasi(() =>
            {
                Ekle(db, "e");
                db.KayitNoktasi(() => Ekle(db, "e2"));
                throw new InvalidOperationException();
            }));
            db.KayitNoktasi(() => Ekle(db, "f"));
        });
        Assert.Equal(new List<object?> { "d", "f" }, db.Kolon("SELECT ad FROM t ORDER BY id"));
    }

    [Fact]
    public void Ekle_Guncelle_TurkceHarfDuyarsizArama()
    {
        using var db = TabloluDb();
        var id = Ekle(db, "İSTANBUL");
        Ekle(db, "Ankara_%");
        db.Guncelle("t", new Kayit { ["ad"] = "IĞDIR İSTANBUL" }, id);
        string Ara(string s) => db.DegerMetin($"SELECT ad FROM t WHERE {db.AraIfadesi("ad")}", db.AraDegeri(s)) ?? "";
        // Matching ığdır i against IĞDIR İSTANBUL needs the Turkish dotted and dotless i rules.
        Assert.Equal("IĞDIR İSTANBUL", Ara("ığdır i"));
        // Here _ and % are literal: A_% matches Ankara_% as a substring. a%a matches nothing,
        // although it would match Ankara if % were a wildcard.
        Assert.Equal("Ankara_%", Ara("A_%"));
        Assert.Equal("", Ara("a%a"));
        // Aralıktaki ulong tam sayı olarak bağlanır; metin kolonuna "7.0" değil "7" yazılır.
        Assert.Equal("7", db.DegerMetin("SELECT ad FROM t WHERE id = ?", db.Ekle("t", new Kayit { ["ad"] = 7UL })));
    }
}
