/*
 * Builds and restores zip backups that hold a consistent SQLite copy of the program's database
 * along with the media and documents folders, and prunes old backups. YedekAl takes a backup under
 * a shared lock: it calls YedekOlustur to write the archive and an optional copy in a second
 * location, then Temizle and Buda to delete surplus files, then records the time in settings.
 * GeriYukle takes the same lock, sets the current database aside, closes the connection, extracts
 * entries through GirdiYolu and reconnects. The label goes into the file name, and OtomatikMi
 * reads it back so pruning keeps separate quotas for automatic and manual backups.
 */
using System.Globalization;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace ALMERO.Veri;

/// <summary>Veritabanı, medya ve belgelerin tek zip'te yedeklenmesi ve geri yüklenmesi.
/// Zip içi yapı:
/// <code>
/// veri.db
/// Medya/...
/// Belgeler/...
/// </code></summary>
public sealed class Yedekleme
{
    /// <summary>Otomatik yedekleri etiketlemek için kullanılan değer.</summary>
    public const string OtomatikEtiket = "otomatik";
    /// <summary>Kapanışta alınan yedekleri etiketlemek için kullanılan değer.</summary>
    public const string KapanisEtiket = "kapanis";

    /// <summary>
    /// Root-level entry name of the database; GirdiYolu maps only this name, at the zip root, to
    /// the live database file.
    /// </summary>
    private const string VeritabaniGirdisi = "veri.db";
    private readonly Uygulama _app;
    /// <summary>
    /// Shared by YedekAl and GeriYukle so a backup and a restore never work on the database files
    /// at the same time.
    /// </summary>
    private readonly object _kilit = new();

    internal Yedekleme(Uygulama app) => _app = app;

    /// <summary>Önerilen ikinci yedek konumunun iki ayrı programın yedeklerini karıştırmaması
    /// için uygulamaya özel alt klasör adı (ör. <c>ALMERO Yedekleri</c>).</summary>
    public string IkinciKonumKlasoru => _app.Marka.AsciiAd + " Yedekleri";

    /// <summary>Bir yedek alır, saklama ayarına göre eskileri temizler ve sonucu kayda yazar.
    /// <paramref name="etiket"/> otomatik ve kapanış yedeklerini sınıflandırmak ve temizlikte
    /// ayırmak için kullanılır.</summary>
    public YedekSonucu YedekAl(string? etiket = null)
    {
        lock (_kilit)
        {
            var ikinci = _app.Ayar("yedek_ikinci_konum");
            // Only the automatic quota comes from this setting; the manual quota stays at
            // Temizle's default of 50.
            var saklanan = (int)_app.AyarTam("yedek_saklanan", 30);
            var sonuc = YedekOlustur(etiket, ikinci);
            // Pruning runs after the new archive exists, so the archive counts toward the kept
            // quota and, being newest in the list, is never a deletion candidate.
            Temizle(saklanan, ikinciKonum: ikinci);
            var simdi = DateTime.Now;
            // Two formats are stored: a readable one, and a round-trip "o" value that
            // SonYedekZamani parses for change detection.
            _app.AyarYaz("son_yedek", simdi.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            _app.AyarYaz("son_yedek_zamani", simdi.ToString("o", CultureInfo.InvariantCulture));
            // Only automatic or shutdown backups move son_otomatik_yedek, which DenetleAsync
            // compares with the interval, so a manual backup does not delay the next automatic
            // one.
            if (etiket is OtomatikEtiket or KapanisEtiket)
                _app.AyarYaz("son_otomatik_yedek", simdi.ToString("o", CultureInfo.InvariantCulture));
            _app.KayitEkle("yedek", null, null, "Yedek alındı: " + Path.GetFileName(sonuc.DosyaYolu) + (sonuc.IkinciKonumYolu == null ? "" : " (+ ikinci konum)") + (sonuc.IkinciKonumHatasi == null ? "" : " — ikinci konum hatası: " + sonuc.IkinciKonumHatasi));
            return sonuc;
        }
    }

    /// <summary><see cref="YedekAl"/>'in asıl çalışan hâli: veritabanı, medya, belgeler ve bir
    /// bilgi dosyası tek zip'te; önce <c>.tmp</c> dosyasına yazılıp yerine taşınır. İstenirse
    /// ikinci konuma da kopyalanır.</summary>
    public YedekSonucu YedekOlustur(string? etiket = null, string? ikinciKonum = null)
    {
        var yol = _app.Yollar;
        Directory.CreateDirectory(yol.YedekKlasoru);
        var damga = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        // The label becomes a file-name suffix, e.g. "otomatik" gives yedek_<stamp>_otomatik.zip,
        // which OtomatikMi later recognises.
        var ek = string.IsNullOrWhiteSpace(etiket) ? "" : "_" + GuvenliDosyaAdi(etiket);
        var dosya = Path.Combine(yol.YedekKlasoru, "yedek_" + damga + ek + ".zip");
        // Backups taken within the same second get a counter: if the name exists,
        // yedek_<stamp>_otomatik_2.zip is tried, then _3, and so on.
        for (var i = 2; File.Exists(dosya); i++) dosya = Path.Combine(yol.YedekKlasoru, $"yedek_{damga}{ek}_{i}.zip");

        // The database is first copied to a unique temp file so the zip reads a finished snapshot
        // instead of the live file; the finally block removes it whether or not zipping succeeds.
        var gecici = Path.Combine(Path.GetTempPath(), "cy-yedek-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            VeritabaniKopyala(yol.VeritabaniDosyasi, gecici);
            // The archive is written under a .tmp name and moved into place only when complete, so
            // a half-written file never matches the yedek_*.zip pattern used by Listele.
            var gecicizip = dosya + ".tmp";
            using (var zip = ZipFile.Open(gecicizip, ZipArchiveMode.Create))
            {
                DosyaEkle(zip, gecici, VeritabaniGirdisi);
                KlasorEkle(zip, yol.MedyaKlasoru, "Medya");
                KlasorEkle(zip, yol.BelgelerKlasoru, "Belgeler");
                // GeriYukle skips this info file by name during restore.
                using var bilgi = new StreamWriter(zip.CreateEntry("yedek-bilgisi.txt").Open());
                bilgi.WriteLine(_app.Tanim.Ad + " yedeği");
                bilgi.WriteLine("Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                bilgi.WriteLine("Bilgisayar: " + Environment.MachineName);
                bilgi.WriteLine("Sürüm: " + _app.Tanim.Surum + " (çekirdek 1.0.0)");
                bilgi.WriteLine("Etiket: " + etiket);
                bilgi.WriteLine();
                bilgi.WriteLine("Geri yükleme: programda Ayarlar › Yedekleme › Yedekten geri yükle.");
            }
            File.Move(gecicizip, dosya, overwrite: true);
        }
        finally { Sil(gecici); }

        string? ikinciYol = null;
        string? hata = null;
        // A failure of the listed exception types in the second copy does not fail the backup: the
        // local archive is still returned and the message goes into the result.
        if (!string.IsNullOrWhiteSpace(ikinciKonum))
        {
            try
            {
                var hedef = Path.Combine(ikinciKonum, IkinciKonumKlasoru);
                Directory.CreateDirectory(hedef);
                ikinciYol = Path.Combine(hedef, Path.GetFileName(dosya));
                File.Copy(dosya, ikinciYol, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                ikinciYol = null;
                hata = e.Message;
            }
        }
        // The reported size is that of the local archive.
        return new YedekSonucu(dosya, ikinciYol, hata, new FileInfo(dosya).Length);
    }

    /// <summary>Canlı veritabanının tutarlı bir kopyasını SQLite yedekleme API'siyle alır ve
    /// bütünlük denetimini kopya üzerinde çalıştırır.</summary>
    public static void VeritabaniKopyala(string kaynak, string hedef)
    {
        if (!File.Exists(kaynak)) throw new FileNotFoundException("Veritabanı dosyası bulunamadı.", kaynak);
        // The source is opened read-only and without pooling, so nothing is written to the live
        // database and no pooled handle is kept.
        var kb = new SqliteConnectionStringBuilder { DataSource = kaynak, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using (var src = new SqliteConnection(kb.ToString()))
        {
            var hb = new SqliteConnectionStringBuilder { DataSource = hedef, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
            using var dst = new SqliteConnection(hb.ToString());
            src.Open();
            dst.Open();
            // SQLite's online backup API copies a consistent snapshot even while the program's own
            // connection is open.
            src.BackupDatabase(dst);
            using var komut = dst.CreateCommand();
            // quick_check runs on the copy; its single result is "ok" when no problem is found,
            // otherwise the returned text goes into the exception.
            komut.CommandText = "PRAGMA quick_check;";
            var durum = komut.ExecuteScalar() as string;
            if (!string.Equals(durum, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Veritabanı bütünlük denetimi başarısız: " + durum);
        }
        // Runs after both connections are disposed, before callers zip, delete or keep the copied
        // file.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Zip'ten geri yükle. Mevcut veritabanı koruma amacıyla önce ayrı yedeğe alınır;
    /// ardından dosyalar üzerine yazılır ve açık bağlantı yeniden kurulur.</summary>
    public void GeriYukle(string zipYolu)
    {
        // The archive is validated before the lock is taken, so a file without veri.db at its root
        // is rejected before anything changes.
        if (!File.Exists(zipYolu)) throw new FileNotFoundException("Yedek dosyası bulunamadı.", zipYolu);
        using (var arsiv = ZipFile.OpenRead(zipYolu))
            if (arsiv.GetEntry(VeritabaniGirdisi) is null)
                throw new Hata("Seçilen dosya bir " + _app.Tanim.Ad + " yedeği değil (veri.db bulunamadı).");

        lock (_kilit)
        {
            var yol = _app.Yollar;
            if (File.Exists(yol.VeritabaniDosyasi))
            {
                // This protective copy does not match yedek_*.zip, so Listele and pruning never
                // see or delete it.
                var koruma = Path.Combine(yol.YedekKlasoru, $"geri-yukleme-oncesi_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.db");
                Directory.CreateDirectory(yol.YedekKlasoru);
                VeritabaniKopyala(yol.VeritabaniDosyasi, koruma);
            }

            _app.Db.Kapat();   // bağlantı havuzunu da kapat, dosya kilitleri düşsün
            SqliteConnection.ClearAllPools();
            try
            {
                // Leftover WAL and shared-memory files belong to the old database; removing them
                // keeps SQLite from applying the old journal to the restored file.
                Sil(yol.VeritabaniDosyasi + "-wal");
                Sil(yol.VeritabaniDosyasi + "-shm");
                using var arsiv = ZipFile.OpenRead(zipYolu);
                foreach (var giris in arsiv.Entries)
                {
                    // Entries with an empty Name are folder entries, and the info file has no
                    // destination.
                    if (string.IsNullOrEmpty(giris.Name) || giris.FullName.Equals("yedek-bilgisi.txt", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var hedef = GirdiYolu(giris.FullName);
                    if (hedef is null) continue;    // bilinmeyen / kaçan girdi
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
                    // Existing files are overwritten, but files missing from the archive are left
                    // in the media and documents folders.
                    giris.ExtractToFile(hedef, overwrite: true);
                }
            }
            finally { _app.YenidenBaglan(); }
            // Logged only when extraction finished; the reconnect in the finally block above runs
            // either way.
            _app.KayitEkle("geri_yukle", null, null, "Yedekten geri yüklendi: " + Path.GetFileName(zipYolu));
        }
    }

    /// <summary>Zip girdi adını gerçek yola çevirir. Yabancı bir zip'in zip-slip ile
    /// dosya sistemine yazmasını engeller: <c>..</c>, kök yol ve bilinmeyen üst klasör
    /// reddedilir.</summary>
    private string? GirdiYolu(string girdiAdi)
    {
        var yol = _app.Yollar;
        // Zip entries use '/', so the name is converted to the platform separator before it is
        // checked.
        var bicimli = girdiAdi.Replace('/', Path.DirectorySeparatorChar);
        // Any name containing "..", even inside a file name, and any rooted path are refused.
        if (bicimli.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(bicimli)) return null;
        var ad = Path.GetFileName(bicimli);
        var ust = Path.GetDirectoryName(bicimli);
        // At the root only veri.db is accepted, and it goes to the live database path.
        if (string.IsNullOrEmpty(ust)) return ad.Equals(VeritabaniGirdisi, StringComparison.OrdinalIgnoreCase) ? yol.VeritabaniDosyasi : null;
        var kok = ust.Split(Path.DirectorySeparatorChar)[0];
        var hedefKok = kok.Equals("Medya", StringComparison.OrdinalIgnoreCase) ? yol.MedyaKlasoru
            : kok.Equals("Belgeler", StringComparison.OrdinalIgnoreCase) ? yol.BelgelerKlasoru
            : null;
        // Example: "Medya/foto/a.jpg" has the root "Medya" and the relative part foto/a.jpg,
        // giving MedyaKlasoru/foto/a.jpg; any other top folder returns null and the entry is
        // skipped.
        return hedefKok is null ? null : Path.Combine(hedefKok, Path.GetRelativePath(kok, bicimli));
    }

    public IReadOnlyList<FileInfo> Yedekler() => Listele(_app.Yollar.YedekKlasoru);

    private static IReadOnlyList<FileInfo> Listele(string klasor)
    {
        if (!Directory.Exists(klasor)) return Array.Empty<FileInfo>();
        // Sorted newest first by last write time; Buda relies on this order when it skips the
        // newest files.
        return new DirectoryInfo(klasor)
            .GetFiles("yedek_*.zip")
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();
    }

    /// <summary>En yeni <paramref name="otomatikAdet"/> otomatik/kapanış yedeği ve en yeni
    /// <paramref name="elleAdet"/> elle alınmış yedek dışındakileri (yerel ve ikinci konumdakileri)
    /// siler; son 12 ayın aylık korunan yedekleri silinmez.</summary>
    public int Temizle(int otomatikAdet = 30, int elleAdet = 50, string? ikinciKonum = null)
    {
        var temizlenen = Buda(Yedekler(), otomatikAdet, elleAdet);

        if (!string.IsNullOrWhiteSpace(ikinciKonum))
        {
            // Failures at the second location are ignored so they leave the local result intact;
            // deletions there add to the returned count.
            try { temizlenen += Buda(Listele(Path.Combine(ikinciKonum, IkinciKonumKlasoru)), otomatikAdet, elleAdet); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return temizlenen;
    }

    /// <summary>
    /// Groups files by the calendar month of their last write and keeps the earliest file of each
    /// of the 12 newest months that have any backup, whether or not those months are consecutive.
    /// </summary>
    private static int Buda(IReadOnlyList<FileInfo> yedekler, int otomatikAdet, int elleAdet)
    {
        // Son 12 ayın her birinin ilk yedeği aylık olarak korunur.
        var aylik = yedekler.GroupBy(f => (f.LastWriteTime.Year, f.LastWriteTime.Month))
                            .OrderByDescending(g => g.Key.Year)
                            .ThenByDescending(g => g.Key.Month)
                            .Take(12)
                            .Select(g => g.OrderBy(f => f.LastWriteTime).First().FullName)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each kind keeps its newest N in list order, and at least one even for zero or negative
        // counts. Example: 35 automatic files with otomatikAdet 30 leave the 5 oldest as
        // candidates, minus any monthly keepers.
        var silinecek = yedekler.Where(OtomatikMi).Skip(Math.Max(1, otomatikAdet)).Concat(yedekler.Where(f => !OtomatikMi(f)).Skip(Math.Max(1, elleAdet)))
                                .Where(f => !aylik.Contains(f.FullName));
        var s = 0;
        // Only successful deletions are counted; a locked or protected file stays and is a
        // candidate again on the next run.
        foreach (var f in silinecek)
        {
            try { f.Delete(); s++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return s;
    }

    /// <summary>Dosya adı "_otomatik" / "_kapanis" etiketi taşıyorsa true.</summary>
    internal static bool OtomatikMi(FileInfo f)
        => f.Name.Contains("_otomatik", StringComparison.OrdinalIgnoreCase) || f.Name.Contains("_kapanis", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bilgisayarda bulunan bulut eşitleme klasörlerini ikinci yedek konumu olarak
    /// önermek için listeler.</summary>
    public static IReadOnlyList<(string Ad, string Yol)> BulutKlasorleri()
    {
        // Paths are compared case-insensitively, so a folder found twice keeps the first name it
        // was added under.
        var liste = new List<(string Ad, string Yol)>();
        void Ekle(string ad, string? yol)
        {
            // Only folders that currently exist are offered.
            if (string.IsNullOrWhiteSpace(yol) || !Directory.Exists(yol)) return;
            if (!liste.Any(x => string.Equals(x.Yol, yol, StringComparison.OrdinalIgnoreCase))) liste.Add((ad, yol));
        }
        Ekle("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
        Ekle("OneDrive (Kurumsal)", Environment.GetEnvironmentVariable("OneDriveCommercial"));
        var kullanici = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Ekle("Dropbox", Path.Combine(kullanici, "Dropbox"));
        Ekle("Google Drive", Path.Combine(kullanici, "Google Drive"));
        // Each drive is probed separately so one unreadable drive does not stop the others from
        // being checked.
        foreach (var surucu in DriveInfo.GetDrives())
            try
            {   // Masaüstü sürümü sanal sürücü olarak bağlanır; klasör adı dile göre değişebilir, sürücünün köküne bakılır.
                if (!surucu.IsReady) continue;
                foreach (var ad in new[] { "My Drive", "Drive'ım", "Benim Drive'ım" })
                    Ekle("Google Drive", Path.Combine(surucu.RootDirectory.FullName, ad));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        return liste;
    }

    /// <summary>Son alınan yedeğin zamanı; hiç yedek alınmadıysa null.</summary>
    public DateTime? SonYedekZamani()
        => DateTime.TryParse(_app.Ayar("son_yedek_zamani"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var z) ? z : null;

    /// <summary>Son yedekten beri veritabanı dosyası ya da WAL dosyası değiştiyse true.</summary>
    public bool SonYedektenBeriDegisiklikVar()
    {
        var son = SonYedekZamani();
        // No recorded backup counts as a change, so a first backup is always taken.
        if (son is null) return true;
        try
        {
            var ana = new FileInfo(_app.Yollar.VeritabaniDosyasi);
            var wal = new FileInfo(_app.Yollar.VeritabaniDosyasi + "-wal");
            // A missing database file counts as DateTime.MinValue, so only the WAL file can then
            // signal a change.
            var degisim = ana.Exists ? ana.LastWriteTime : DateTime.MinValue;
            if (wal.Exists && wal.LastWriteTime > degisim) degisim = wal.LastWriteTime;
            // Writes within 5 seconds after the recorded time do not count: with the stamp at
            // 10:00:00, a write at 10:00:03 gives false and one at 10:00:06 gives true.
            return degisim > son.Value.AddSeconds(5);
        }
        catch (IOException) { return true; }
    }

    private static void DosyaEkle(ZipArchive zip, string yol, string girdi)
    {
        // A missing file adds no entry and raises nothing.
        if (File.Exists(yol)) zip.CreateEntryFromFile(yol, girdi, CompressionLevel.Optimal);
    }

    private static void KlasorEkle(ZipArchive zip, string klasor, string onek)
    {
        if (!Directory.Exists(klasor)) return;
        foreach (var dosya in Directory.EnumerateFiles(klasor, "*", SearchOption.AllDirectories))
        {
            // Entry names use '/' whatever the platform, matching the conversion in GirdiYolu.
            var bagil = Path.GetRelativePath(klasor, dosya).Replace('\\', '/');
            try
            {
                var uzanti = Path.GetExtension(dosya).ToLowerInvariant();
                // Formats that are already compressed are stored as they are, since compressing
                // them again costs time for little size gain.
                var sikistirma = uzanti is ".jpg" or ".jpeg" or ".png" or ".webp" or ".mp4" or ".pdf" or ".zip"
                    ? CompressionLevel.NoCompression
                    : CompressionLevel.Optimal;
                zip.CreateEntryFromFile(dosya, onek + "/" + bagil, sikistirma);
            }
            catch (IOException) { }   // kapanan/silinen dosya yedeği kesmesin
        }
    }

    private static string GuvenliDosyaAdi(string metin)
    {
        var gecersiz = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become '_' and surrounding spaces are trimmed.
        var temiz = new string(metin.Select(c => gecersiz.Contains(c) ? '_' : c).ToArray()).Trim();
        // The result is at most 60 characters, and an empty result falls back to "yedek".
        return temiz.Length > 60 ? temiz[..60] : (temiz.Length == 0 ? "yedek" : temiz);
    }

    private static void Sil(string yol)
    {
        // Used on cleanup paths, so a file that cannot be deleted is left in place instead of
        // raising an exception.
        try { if (File.Exists(yol)) File.Delete(yol); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
