/*
 * Wraps one SQLite connection behind a shared lock and offers PDO-style helpers. Parameterised
 * queries go through Komut, which attaches the open transaction, numbers bare ? placeholders
 * through a process-wide cache and converts arguments with DbDegeri. Results come back as Kayit
 * rows or single values, with SQL NULL turned into null. Islem and KayitNoktasi hold the lock for
 * the whole callback, so nested calls on the same thread share one transaction. Ekle, Guncelle and
 * SilId build their SQL from quoted names and leave values as parameters. Kapat rolls back,
 * checkpoints the WAL and closes, after which Komut throws.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>
/// Veritabanı. PDO'nun C#'taki karşılığı: aynı ? yer tutucusu, aynı
/// fetchAll/fetch/fetchColumn ayrımı.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// Process-wide cache shared by every Db instance, keyed by the exact SQL text with ordinal
    /// comparison. It stores the renumbered SQL and its highest parameter number, so each distinct
    /// statement is scanned once. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string, int)> SqlOnbellek = new(StringComparer.Ordinal);

    private readonly SqliteConnection _baglanti;
    /// <summary>
    /// Null outside Islem; Komut attaches it to each command, so queries run inside Islem join the
    /// transaction.
    /// </summary>
    private SqliteTransaction? _islem;
    /// <summary>
    /// Nesting depth of Islem calls. Only the step from 0 to 1 begins a transaction, and only the
    /// return to 0 commits it.
    /// </summary>
    private int _islemDerinligi;
    /// <summary>
    /// Savepoint name counter. It is never reset, so names stay unique for the life of the
    /// connection.
    /// </summary>
    private int _kayitNoktasiSayaci;
    /// <summary>
    /// Set once by Kapat. It turns a second Kapat into a no-op and makes Komut throw.
    /// </summary>
    private bool _kapali;

    /// <summary>
    /// Every public query method locks this object. Monitor is re-entrant, so a thread already
    /// inside Islem can call them without deadlocking, while other threads wait until the
    /// transaction ends.
    /// </summary>
    public object Kilit { get; } = new object();
    public string Dosya { get; }
    public string Surucu => "sqlite";
    public SqliteConnection Baglanti => _baglanti;
    public bool IslemdeMi => _islemDerinligi > 0;

    public Db(string dosya)
    {
        Dosya = dosya;
        // The in-memory name has no file, so no directory is made for it. For a real path the
        // parent directory is created first, because ReadWriteCreate creates the file but not
        // missing folders.
        if (dosya != ":memory:")
        {
            var dizin = Path.GetDirectoryName(Path.GetFullPath(dosya));
            if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
        }
        // With pooling off, Close releases the file instead of returning the connection to a pool.
        // DefaultTimeout is the per-command timeout in seconds.
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = dosya,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 30,
        }.ToString();
        _baglanti = new SqliteConnection(cs);
        _baglanti.Open();

        // Türkçe harf duyarsız arama: İ↔i, I↔ı.
        _baglanti.CreateFunction("tr_kucuk", (string? s) => s is null ? null : Tr.TrKucuk(s), isDeterministic: true);

        Calistir("PRAGMA busy_timeout = 8000");
        // WAL: okuyucu yazarı engellemez.
        Calistir("PRAGMA journal_mode = WAL");
        Calistir("PRAGMA synchronous = NORMAL");
        // Foreign key constraints are not enforced on this connection.
        Calistir("PRAGMA foreign_keys = OFF");
    }

    /// <summary>
    /// Quotes an identifier with backticks and doubles any backtick inside, e.g. a`b becomes
    /// `a``b`. Ekle, Guncelle, SilId and Kolonlar pass their table and column names through it.
    /// </summary>
    public string Q(string ad) => "`" + ad.Replace("`", "``") + "`";

    // --- okuma: PDO fetch türlerinin karşılığı

    public int Sorgu(string sql, params object?[] p)
    {
        lock (Kilit)
        {
            using var c = Komut(sql, p);
            // Returns the number of rows changed.
            return c.ExecuteNonQuery();
        }
    }

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        lock (Kilit)
        {
            using var c = Komut(sql, p);
            using var r = c.ExecuteReader();
            var liste = new List<Kayit>();
            while (r.Read())
                liste.Add(SatirOku(r));
            return liste;
        }
    }

    public Kayit? Satir(string sql, params object?[] p)
    {
        lock (Kilit)
        {
            using var c = Komut(sql, p);
            using var r = c.ExecuteReader();
            // Only the first row is read; the rest are dropped when the reader is disposed.
            return r.Read() ? SatirOku(r) : null;
        }
    }

    public object? Deger(string sql, params object?[] p)
    {
        lock (Kilit)
        {
            using var c = Komut(sql, p);
            using var r = c.ExecuteReader();
            // Null both when there are no rows and when the first column is SQL NULL, so callers
            // cannot tell these cases apart.
            return r.Read() && r.FieldCount > 0 ? DegerOku(r, 0) : null;
        }
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Cevir.MetinVeyaNull(Deger(sql, p));

    public List<object?> Kolon(string sql, params object?[] p)
    {
        lock (Kilit)
        {
            using var c = Komut(sql, p);
            using var r = c.ExecuteReader();
            var liste = new List<object?>();
            while (r.Read())
                liste.Add(r.FieldCount > 0 ? DegerOku(r, 0) : null);
            return liste;
        }
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    // --- ekleme/güncelleme

    /// <summary>Tabloya satır ekler; yeni satırın kimliğini döndürür.</summary>
    public long Ekle(string tablo, IEnumerable<KeyValuePair<string, object?>> veri)
    {
        // veri is materialised once, so the count check and both Select passes see the same pairs
        // in the same order. This keeps each column aligned with its ?.
        var liste = veri.ToList();
        // INSERT ve last_insert_rowid() aynı kilit altında kalmalı; araya
        // başka bir thread'in eklemesi giremez.
        lock (Kilit)
        {
            // With no columns, the row gets only default values and an automatic id.
            if (liste.Count == 0)
                Sorgu($"INSERT INTO {Q(tablo)} DEFAULT VALUES");
            else
            {
                // Example: pairs (ad, "x") and (yas, 3) on table t give INSERT INTO `t` (`ad`,
                // `yas`) VALUES (?, ?) with arguments "x", 3, which Komut renumbers as ?1 and ?2.
                var kolonlar = string.Join(", ", liste.Select(kv => Q(kv.Key)));
                var degerler = string.Join(", ", Enumerable.Repeat("?", liste.Count));
                Sorgu($"INSERT INTO {Q(tablo)} ({kolonlar}) VALUES ({degerler})",
                    liste.Select(kv => kv.Value).ToArray());
            }
            return Cevir.Tam(Deger("SELECT last_insert_rowid()"));
        }
    }

    public void Guncelle(string tablo, IEnumerable<KeyValuePair<string, object?>> veri, long id)
    {
        var liste = veri.ToList();
        // An empty set of columns runs no statement and raises no error.
        if (liste.Count == 0) return;
        var atamalar = string.Join(", ", liste.Select(kv => $"{Q(kv.Key)} = ?"));
        // The id goes last because the WHERE placeholder follows all SET placeholders. For (ad,
        // yas) and id 7 the arguments are ad, yas, 7.
        var deger = liste.Select(kv => kv.Value).Append(id).ToArray();
        Sorgu($"UPDATE {Q(tablo)} SET {atamalar} WHERE `id` = ?", deger);
    }

    public void SilId(string tablo, long id) => Sorgu($"DELETE FROM {Q(tablo)} WHERE `id` = ?", id);

    // --- işlem: iç içe çağrılabilen tek transaction, hatada geri sarma

    /// <summary>Kilidi son dönüşe kadar tutar; iç içe çağrılar aynı transaction'ı
    /// paylaşır, en dıştaki dönüşte commit edilir.</summary>
    public T Islem<T>(Func<T> fn)
    {
        // The lock is held for the whole callback, not per statement, so no other thread can use
        // this connection while the transaction is open.
        Monitor.Enter(Kilit);
        try
        {
            // Only the outermost call opens a transaction; nested calls raise the depth and reuse
            // it.
            if (_islemDerinligi == 0)
                _islem = _baglanti.BeginTransaction();
            _islemDerinligi++;
            try
            {
                var sonuc = fn();
                _islemDerinligi--;
                if (_islemDerinligi == 0)
                {
                    // _islem is cleared before Commit. If Commit throws, the catch below sees no
                    // open transaction and does not roll it back a second time; disposing the
                    // failed transaction rolls it back.
                    var islem = _islem;
                    _islem = null;
                    using (islem) islem?.Commit();
                }
                return sonuc;
            }
            catch
            {
                // A failed outermost Commit has already lowered the depth to 0.
                if (_islemDerinligi > 0) _islemDerinligi--;
                // The whole transaction is rolled back only when the exception reaches the
                // outermost level. An inner failure that an outer callback catches undoes nothing
                // by itself, and its earlier writes stay in the transaction.
                if (_islemDerinligi == 0 && _islem != null)
                {
                    var islem = _islem;
                    _islem = null;
                    try { islem.Rollback(); }
                    catch (SqliteException) { } // geri alma hatası asıl hatayı gizlemesin
                    islem.Dispose();
                }
                // The rethrow keeps the original exception and its stack.
                throw;
            }
        }
        finally
        {
            Monitor.Exit(Kilit);
        }
    }

    public void Islem(Action fn) => Islem(() => { fn(); return true; });

    /// <summary>
    /// İç içe mantıksal birim için SAVEPOINT. Dış işlem devam eder;
    /// buradaki hata yalnız fn'in başlangıcına sarılır.
    ///
    /// Savepoint adı her çağrıda artan bir sayaçla üretilir; böylece iç içe
    /// kayıt noktalarının adları çakışmaz.
    /// </summary>
    public T KayitNoktasi<T>(Func<T> fn)
    {
        // Running inside Islem guarantees an open transaction, so _islem is non-null here. A
        // savepoint used outside any Islem opens and commits its own transaction.
        return Islem(() =>
        {
            // Names run kn_1, kn_2, and so on. A savepoint nested inside another gets a different
            // name.
            var ad = "kn_" + (++_kayitNoktasiSayaci).ToString(CultureInfo.InvariantCulture);
            var islem = _islem!;
            islem.Save(ad);
            try
            {
                var sonuc = fn();
                // Release merges the savepoint's work into the enclosing transaction. The
                // outermost Islem still decides whether that work is committed or rolled back.
                islem.Release(ad);
                return sonuc;
            }
            catch
            {
                try
                {
                    // Rolling back to the savepoint undoes only what fn did but leaves the
                    // savepoint on the stack, so Release removes it. The exception then passes to
                    // Islem, which rolls back everything if it reaches the outermost level.
                    islem.Rollback(ad);
                    islem.Release(ad);
                }
                catch (SqliteException) { } // iç hatayı korumak daha önemli
                throw;
            }
        });
    }

    public void KayitNoktasi(Action fn) => KayitNoktasi(() => { fn(); return true; });

    /// <summary>Açık işlemi geri alır ve derinliği sıfırlar.</summary>
    public void IslemiGeriAl()
    {
        lock (Kilit)
        {
            // With no open transaction nothing changes, and the depth also stays as it was.
            if (_islem == null)
                return;
            try { _islem.Rollback(); }
            catch (SqliteException) { }
            _islem.Dispose();
            _islem = null;
            _islemDerinligi = 0;
        }
    }

    // --- şema sorguları: sqlite_master

    public bool TabloVar(string tablo)
        => DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", tablo) > 0;

    /// <summary>
    /// Names come back lower-cased with invariant rules, so compare them against lower-case names.
    /// </summary>
    public List<string> Kolonlar(string tablo)
        => Satirlar($"PRAGMA table_info({Q(tablo)})").Select(r => r.Metin("name").ToLowerInvariant()).ToList();

    /// <summary>
    /// Internal tables with the sqlite_ prefix are left out, and names come sorted.
    /// </summary>
    public List<string> Tablolar()
        => Kolon("SELECT name FROM sqlite_master WHERE type = 'table'" +
                 " AND name NOT LIKE 'sqlite_%'" +
                 " ORDER BY name").Select(Cevir.Metin).ToList();

    // --- tarih ifadeleri

    public string AyIfadesi(string kolonSql) => $"strftime('%Y-%m', {kolonSql})";
    /// <summary>
    /// These return SQL fragments with kolonSql inserted as is, so it must already be a valid
    /// expression, such as a Q-quoted column. The date text written by DbDegeri is a form that
    /// strftime and date accept.
    /// </summary>
    public string YilIfadesi(string kolonSql) => $"strftime('%Y', {kolonSql})";
    public string GunIfadesi(string kolonSql) => $"date({kolonSql})";

    /// <summary>Türkçe harf duyarsız arama koşulu; kaçış karakteri <c>!</c>.
    /// Değeri <see cref="AraDegeri"/> üretir.</summary>
    public string AraIfadesi(string kolonSql) => $"tr_kucuk({kolonSql}) LIKE ? ESCAPE '!'";

    /// <summary>
    /// Example: the lower-case input a_b% becomes a!_b!% and then %a!_b!%%, so the underscore and
    /// percent match literally. The ! is doubled first, so escapes added afterwards are not doubled
    /// again.
    /// </summary>
    public string AraDegeri(string aranan)
    {
        // Aranan de küçültülür: aksi hâlde büyük harfli aramada LIKE kalıbı
        // eşleşmez (sütun tarafı zaten tr_kucuk ile).
        var k = Tr.TrKucuk((aranan ?? string.Empty).Trim())
                .Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
        return $"%{k}%";
    }

    // --- SQLite'ın canlı yedeği

    /// <summary>Çalışan veritabanının yedeğini alır; veritabanı sonrasında
    /// kullanılmaya devam eder.</summary>
    public void Yedekle(string hedef)
    {
        // Any existing file at hedef is deleted first, so the backup starts from an empty target.
        if (File.Exists(hedef)) File.Delete(hedef);
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = hedef,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();
        // Holding the lock keeps this connection's own statements out during the copy; the source
        // connection stays open afterwards.
        lock (Kilit)
        using (var hedefBaglanti = new SqliteConnection(cs))
        {
            hedefBaglanti.Open();
            _baglanti.BackupDatabase(hedefBaglanti);
        }
    }

    public void Kapat()
    {
        lock (Kilit)
        {
            // A second Kapat or Dispose returns at once.
            if (_kapali) return;
            _kapali = true;

            // An open transaction is rolled back on close, never committed.
            if (_islem != null)
            {
                try { _islem.Rollback(); }
                catch (SqliteException) { } // kapatma devam eder
                _islem.Dispose();
                _islem = null;
            }
            // The TRUNCATE checkpoint writes the WAL contents into the main file and empties the
            // WAL file. If it fails, closing continues.
            try { Calistir("PRAGMA wal_checkpoint(TRUNCATE)"); }
            catch (SqliteException) { }
            _baglanti.Close();
            _baglanti.Dispose();
        }
    }

    public void Dispose() => Kapat();

    /// <summary>
    /// Runs SQL directly, with no lock, transaction, parameters or cache. Its callers here are the
    /// constructor and Kapat, which already holds the lock.
    /// </summary>
    private void Calistir(string sql)
    {
        using var c = _baglanti.CreateCommand();
        c.CommandText = sql;
        c.ExecuteNonQuery();
    }

    private SqliteCommand Komut(string sql, object?[]? p)
    {
        if (_kapali)
            throw new InvalidOperationException("Veritabanı bağlantısı kapalı.");
        var c = _baglanti.CreateCommand();
        // Outside Islem this is null, and the command runs in autocommit mode.
        c.Transaction = _islem;
        var parametreler = p ?? Array.Empty<object?>();

        // Tek sözlük verilirse adlı parametreler: önekte $, : veya @ yoksa : eklenir.
        if (parametreler.Length == 1 && parametreler[0] is IDictionary<string, object?> adli)
        {
            // Named SQL is used unchanged and not renumbered.
            c.CommandText = sql;
            foreach (var kv in adli)
            {
                // Example: key ad becomes :ad, while @ad stays as given.
                var ad = kv.Key.Length > 0 && (kv.Key[0] is '$' or ':' or '@') ? kv.Key : ":" + kv.Key;
                c.Parameters.Add(new SqliteParameter(ad, DbDegeri(kv.Value)));
            }
            return c;
        }

        // Tek liste verilirse elemanları konumsal parametre olur.
        if (parametreler.Length == 1 && Cevir.ListeMi(parametreler[0]))
            parametreler = ((System.Collections.IEnumerable)parametreler[0]!).Cast<object?>().ToArray();

        // Example: SELECT * FROM t WHERE a = ? AND b = ? becomes ... a = ?1 AND b = ?2 with
        // beklenen 2. Arguments are then bound in order as ?1, ?2.
        var (numarali, beklenen) = SqlOnbellek.GetOrAdd(sql, SoruIsaretleriniNumarala);
        c.CommandText = numarali;
        for (int i = 0; i < parametreler.Length; i++)
            c.Parameters.Add(new SqliteParameter("?" + (i + 1).ToString(CultureInfo.InvariantCulture),
                DbDegeri(parametreler[i])));
        // Fewer arguments than the highest placeholder throws. Extra arguments are bound under
        // higher numbers without a check.
        if (parametreler.Length < beklenen)
            throw new ArgumentException($"SQL {beklenen} parametre bekliyor, {parametreler.Length} verildi: {sql}");
        return c;
    }

    /// <summary>Çıplak ? yer tutucularını ?1, ?2… diye numaralar; tırnak, ad ve
    /// yorum içindekilere dokunmaz. En büyük numarayı da döndürür.</summary>
    internal static (string Sql, int ParametreSayisi) SoruIsaretleriniNumarala(string sql)
    {
        var sonuc = new System.Text.StringBuilder(sql.Length + 16);
        // Highest placeholder number seen so far; a bare ? takes the next number after it.
        var enBuyuk = 0;
        int i = 0;

        while (i < sql.Length)
        {
            var c = sql[i];

            // Tırnaklı dizgi ya da backtick ad: içindeki ? parametre değil.
            if (c == '"' || c == '\'' || c == '`')
            {
                // For 'it''s ?' the doubled quote is skipped, the scan stops at the final quote,
                // and the whole literal is copied with its ? unchanged.
                var esleyen = c;
                int kapanis = i + 1;
                while (kapanis < sql.Length)
                {
                    if (sql[kapanis] == esleyen)
                    {
                        // İki tırnak yan yana = dizginin içi
                        if (kapanis + 1 < sql.Length && sql[kapanis + 1] == esleyen)
                        {
                            kapanis += 2;
                            continue;
                        }
                        break;
                    }
                    kapanis++;
                }
                // An unterminated quote leaves kapanis at the end, so the rest of the SQL is
                // copied as is.
                int bitis = Math.Min(kapanis + 1, sql.Length);
                sonuc.Append(sql, i, bitis - i);
                i = bitis;
                continue;
            }

            // [ ... ] köşeli parantezli ad
            if (c == '[')
            {
                int j = sql.IndexOf(']', i + 1);
                // Without a closing bracket, everything to the end is copied.
                int e = j < 0 ? sql.Length : j + 1;
                sonuc.Append(sql, i, e - i);
                i = e;
                continue;
            }

            // Satır içi yorum: -- ... sonuna kadar
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                int j = sql.IndexOf('\n', i);
                // The newline is not consumed here; the normal path copies it on the next pass.
                int e = j < 0 ? sql.Length : j;
                sonuc.Append(sql, i, e - i);
                i = e;
                continue;
            }

            // Blok yorum: /* ... */
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment runs to the end of the SQL.
                int e = j < 0 ? sql.Length : j + 2;
                sonuc.Append(sql, i, e - i);
                i = e;
                continue;
            }

            if (c == '?')
            {
                int duran = i + 1;
                while (duran < sql.Length && char.IsAsciiDigit(sql[duran]))
                    duran++;
                if (duran > i + 1)
                {
                    // Numaralı ?N olduğu gibi kalır; en büyük numara izlenir.
                    var no = int.Parse(sql.AsSpan(i + 1, duran - i - 1), CultureInfo.InvariantCulture);
                    enBuyuk = Math.Max(enBuyuk, no);
                    sonuc.Append(sql, i, duran - i);
                    i = duran;
                }
                else
                {
                    enBuyuk++;
                    sonuc.Append('?').Append(enBuyuk.ToString(CultureInfo.InvariantCulture));
                    i++;
                }
                continue;
            }

            sonuc.Append(c);
            i++;
        }

        return (sonuc.ToString(), enBuyuk);
    }

    /// <summary>Değeri, komuta giren haliyle döndürür.</summary>
    public static object? DbDegeri(object? d)
    {
        // Null, DBNull and NaN become SQL NULL, and bools become 1 and 0. The listed integer types
        // widen to long, except a ulong above long.MaxValue, which becomes a double; decimal also
        // becomes double. DateTimeOffset is converted to local time and loses its offset. Enums
        // are stored by name, so renaming a member changes what is written.
        return d switch
        {
            null or DBNull => DBNull.Value,
            string s => s,
            bool b => b ? 1L : 0L,
            long l => l,
            int i => (long)i,
            short or ushort or byte or sbyte or uint => Convert.ToInt64(d, CultureInfo.InvariantCulture),
            ulong u when u > long.MaxValue => (double)u,
            ulong u => (long)u,
            decimal m => (double)m,
            double db => double.IsNaN(db) ? DBNull.Value : (object)db,
            float f => float.IsNaN(f) ? DBNull.Value : (object)(double)f,
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            DateOnly dd => dd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly td => td.ToString("HH:mm", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            byte[] b => b,
            Enum e => e.ToString(),
            Guid g => g.ToString(),
            char ch => ch.ToString(),
            _ => Cevir.Metin(d),
        };
    }

    private static Kayit SatirOku(SqliteDataReader r)
    {
        // Keys are the column names the reader reports, so SELECT aliases decide them.
        var k = new Kayit();
        for (int i = 0; i < r.FieldCount; i++)
            k[r.GetName(i)] = DegerOku(r, i);

        return k;
    }

    /// <summary>NULL kolon değerini C# null olarak döndürür.</summary>
    private static object? DegerOku(SqliteDataReader r, int i)
    {
        // IsDBNull is checked first; the second check covers GetValue returning DBNull anyway.
        if (r.IsDBNull(i)) return null;
        object d = r.GetValue(i);
        return d is DBNull ? null : d;
    }
}
