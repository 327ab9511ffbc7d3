/*
 * Handles sign-in, the current session, role-based permission checks, password hashing and user
 * records in sistem_kullanici. Giris checks recent failed attempts, looks the user up, verifies
 * the stored hash, rehashes it if stale, and then opens the session through OturumAc. OturumAc
 * stores the row, clears the engine cache and raises OturumDegisti. The permission methods read
 * the session's role and the entity definitions in _app.Tanim, and each returns true while a
 * SistemOlarak call is running on the current async flow. The user-management methods validate
 * input, write through _app.Db and clear the user cache or log through _app.KayitEkle as each
 * needs. When the signed-in user's own row changes, ProfilGuncelle and KullaniciKaydet reload
 * Kullanici.
 */
namespace ALMERO.Veri;

using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Kullanıcı girişi, şifreler ve yetkiler.
/// Şifreler düz tutulmaz: PBKDF2-SHA256 ile özetlenir -
/// "pbkdf2-sha256$120000$&lt;base64 tuz&gt;$&lt;base64 özet&gt;" biçiminde sistem_kullanici.sifre
/// alanında durur. Hatalı girişler sistem_giris_deneme'de sayılır.
/// Yetki modeli: her varlığın izinleri rol → "yok"/"oku"/"yaz"/"tam";
/// "yonetici" yerleşik rolü her şeye tam yetki verir.
/// </summary>
public sealed class Kimlik
{
    /// <summary>
    /// Tur is the iteration count written into new hashes. Changing it makes YenidenOzetlenmeli
    /// report older hashes as stale, so they are rehashed on the next successful login. OzetBayt
    /// sets the output length only for new hashes, because verification uses the length of the
    /// stored hash.
    /// </summary>
    private const int Tur = 120000, OzetBayt = 32;
    private const string OzetOnek = "pbkdf2-sha256";

    /// <summary>Pencere içinde bu kadar hatalı deneme olursa giriş engellenir.</summary>
    public const int DenemeSiniri = 8;

    /// <summary>Hatalı giriş sayımının pencere uzunluğu (dakika).</summary>
    public const int DenemeSuresiDakika = 15;

    private readonly Uygulama _app;

    internal Kimlik(Uygulama app)
    {
        _app = app;
    }

    /// <summary>Aktif kullanıcı satırı. Yoksa null (giriş yapılmamış).</summary>
    public Kayit? Kullanici { get; private set; }

    public bool Girisli => Kullanici is not null;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    /// <summary>
    /// Also true in system mode, so every check that tests Yonetici passes during SistemOlarak.
    /// </summary>
    public bool Yonetici => SistemKipinde || Rol == "yonetici";

    /// <summary>
    /// Sistem işi sırasında yetki denetimleri atlanır:
    /// <see cref="SistemOlarak{T}"/> sırasında her denetim "izin verilir".
    /// </summary>
    public bool SistemKipinde => _sistemDerinligi.Value > 0;

    /// <summary>
    /// Works as a depth counter rather than a flag, so nested SistemOlarak calls keep system mode
    /// on until the outermost call returns. Being AsyncLocal, the value follows the current async
    /// flow into awaited continuations.
    /// </summary>
    private readonly System.Threading.AsyncLocal<int> _sistemDerinligi = new();

    /// <summary>
    /// <paramref name="fn"/> süresince <see cref="SistemKipinde"/> = true. Yalnızca sistem
    /// işlerinde kullanılır.
    /// </summary>
    public T SistemOlarak<T>(Func<T> fn)
    {
        _sistemDerinligi.Value++;
        // The decrement is in finally, so an exception thrown by fn cannot leave the flow stuck in
        // system mode.
        try { return fn(); } finally { _sistemDerinligi.Value--; }
    }

    /// <summary>
    /// Wraps the Action as a Func so that both overloads share the same counter handling.
    /// </summary>
    public void SistemOlarak(Action fn) => SistemOlarak(() => { fn(); return true; });
    public long? KullaniciId => Kullanici?.Id;
    public string KullaniciAdSoyad => Kullanici?.Metin("ad") ?? string.Empty;

    public event EventHandler? OturumDegisti;

    /// <summary>Giriş. Başarısızsa hata mesajı döndürür, başarılıysa null.</summary>
    public string? Giris(string kullaniciAdi, string sifre)
    {
        // The trimmed, lowercased input is the key for counting and recording failed attempts, so
        // "Ali" and "ali " count toward the same limit.
        var adres = Tr.TrKucuk((kullaniciAdi ?? string.Empty).Trim());
        var db = _app.Db;

        // Cutoff timestamp compared as text with the tarih column. For example, at 10:30:00 the
        // cutoff is 10:15:00, and only attempts after it count.
        var sinir = Saat.Simdi.AddMinutes(-DenemeSuresiDakika).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // The limit is checked before the password, so even a correct password is refused once 8
        // attempts fall inside the window.
        if (db.DegerTam("SELECT COUNT(*) FROM sistem_giris_deneme WHERE eposta = ? AND tarih > ?", adres, sinir) >= DenemeSiniri)
        {
            return "Çok fazla hatalı deneme yapıldı. Lütfen 15 dakika sonra tekrar deneyin.";
        }

        var satir = KullaniciBul(adres);
        // An unknown user and a wrong password give the same message, and both record an attempt.
        if (satir is null || !SifreDogrula(sifre ?? string.Empty, satir.MetinVeyaNull("sifre")))
        {
            db.Ekle("sistem_giris_deneme", new Kayit { ["ip"] = Environment.MachineName, ["eposta"] = adres, ["tarih"] = Tr.Simdi() });
            return "Kullanıcı adı veya şifre hatalı.";
        }

        // The active flag is checked only after a correct password, so the inactive message needs
        // valid credentials.
        if (satir.Tam("aktif") != 1)
        {
            return "Bu kullanıcı hesabı pasif durumda. Yöneticinize başvurun.";
        }

        // Kayıtlı özet güncel tur sayısında değilse yeni özetle değiştirilir; şifre aynı kalır.
        if (YenidenOzetlenmeli(satir.MetinVeyaNull("sifre")))
        {
            satir["sifre"] = SifreOzeti(sifre!);
            // Only the new hash column is written; the in-memory row is updated too, so the
            // session gets the new value.
            db.Guncelle("sistem_kullanici", new Kayit { ["sifre"] = satir["sifre"] }, satir.Id);
        }

        // Clears this address's attempts after a success and also prunes every user's attempts
        // older than the window.
        db.Sorgu("DELETE FROM sistem_giris_deneme WHERE eposta = ? OR tarih < ?", adres, sinir);
        db.Guncelle("sistem_kullanici", new Kayit { ["son_giris"] = Tr.Simdi() }, satir.Id);
        // Reloads the row so that the session holds the son_giris just written, falling back to
        // the earlier row if the reload finds nothing.
        OturumAc(KullaniciSatiri(satir.Id) ?? satir);
        _app.KayitEkle("giris", null, null, "Oturum açıldı");
        return null;
    }

    public void OturumAc(Kayit kullanici)
    {
        Kullanici = kullanici;
        // The cache is cleared before the event fires, so handlers work with the new user and an
        // empty cache.
        _app.Motor.OnbellekTemizle();
        OturumDegisti?.Invoke(this, EventArgs.Empty);
    }

    public void OturumAc(long kullaniciId)
    {
        OturumAc(KullaniciSatiri(kullaniciId) ?? throw new Hata("Kullanıcı bulunamadı."));
    }

    public void Cikis()
    {
        // A logout is logged only when a session existed; the cache clear and the event happen
        // either way.
        if (Kullanici is not null)
        {
            _app.KayitEkle("cikis", null, null, "Oturum kapatıldı");
        }

        Kullanici = null;
        _app.Motor.OnbellekTemizle();
        OturumDegisti?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Kullanıcı adı (veya e-posta) ile kullanıcı satırı bulur; pasifler de dahil.</summary>
    public Kayit? KullaniciBul(string kullaniciAdiVeyaEposta)
    {
        var adres = Tr.TrKucuk((kullaniciAdiVeyaEposta ?? string.Empty).Trim());
        if (adres.Length == 0) { return null; }
        var k = _app.Db.Satir("SELECT * FROM sistem_kullanici WHERE kullanici_adi = ?", adres);
        // The e-mail lookup runs only when no username matched and the input contains '@'.
        if (k is null && adres.Contains('@'))
        {
            k = _app.Db.Satir("SELECT * FROM sistem_kullanici WHERE eposta = ?", adres);
        }

        return k;
    }

    public Kayit? KullaniciSatiri(long id) => _app.Db.Satir("SELECT * FROM sistem_kullanici WHERE id = ?", id);

    // ------------------ Yetkiler ------------------

    private static readonly IReadOnlyDictionary<string, int> Seviye = new Dictionary<string, int>
    {
        ["yok"] = 0, ["oku"] = 1, ["yaz"] = 2, ["tam"] = 3,
    };

    /// <summary>
    /// Any operation other than "oku" or "yaz", such as "sil", needs level 3 ("tam").
    /// </summary>
    private static int SeviyeSayi(string islem)
        => islem == "oku" ? 1
        : islem == "yaz" ? 2
        : 3; // sil / tam -> tam

    public bool Izin(string varlik, string islem = "oku")
    {
        // The order matters: system mode, then anonymous, then administrator, then the entity's
        // role table.
        if (SistemKipinde) { return true; } // sistem işi

        if (Kullanici is null)
        {
            // With no session, the result depends only on test mode.
            return _app.TestKipi; // test kipinde açık
        }

        if (Yonetici)
        {
            return true;
        }

        if (!_app.Tanim.Varliklar.TryGetValue(varlik, out var vt))
        {
            // An entity with no definition is denied to every non-administrator.
            return false;
        }

        if (vt.KalemUst is not null)
        {
            // A detail entity has no permissions of its own; the check repeats against its header
            // entity with the same operation.
            return Izin(vt.KalemUst, islem); // detay yetkisi başlığın yetkisine bakar
        }

        // Uses the role's level for this entity, or the global default. For example, a role mapped
        // to "yaz" passes "oku" (2 ≥ 1) and fails "sil" (2 ≥ 3 is false). An unknown level name
        // counts as 0.
        var seviye = Rol is not null && vt.Izinler.TryGetValue(Rol, out var s) ? s : _app.Tanim.VarsayilanIzin;
        return Seviye.GetValueOrDefault(seviye, 0) >= SeviyeSayi(islem);
    }

    /// <summary>Rol listesinden en az biri senin rolündeyse izin var. Liste boşsa "oturum açık" yeterli.</summary>
    public bool RolIzinli(IEnumerable<string>? roller)
    {
        if (SistemKipinde) { return true; } // sistem işi

        var liste = roller?.ToList();
        // For administrators, or when no role list is given, having a session is enough.
        if (Yonetici || liste is null || liste.Count == 0)
        {
            return Kullanici is not null;
        }

        return Rol is not null && liste.Contains(Rol);
    }

    public bool AlaniGorur(AlanTanim alan)
    {
        var liste = alan.GorurRoller;
        // A field with no visibility list is visible to everyone, even without a session.
        if (liste is null || liste.Count == 0 || SistemKipinde) { return true; }
        if (Kullanici is null) { return _app.TestKipi; }
        return Yonetici || (Rol is not null && liste.Contains(Rol));
    }

    public bool AlaniDuzenler(AlanTanim alan, bool yeniKayit = false)
    {
        if (SistemKipinde) { return true; } // sistem işi

        var liste = alan.DuzenlerRoller;
        // When an edit list exists, the user must be in it. Without a session, test mode decides
        // instead.
        if (liste is { Count: > 0 } && !(Kullanici is null ? _app.TestKipi : (Yonetici || (Rol is not null && liste.Contains(Rol)))))
        {
            return false;
        }

        // On an existing record, editing also requires seeing the field. For example, with
        // GorurRoller ["muhasebe"] and no edit list, role "satis" can set the field only when
        // yeniKayit is true.
        return yeniKayit || AlaniGorur(alan);
    }

    /// <summary>Varlık için okuma izni ve kayda erişim var mı.</summary>
    public bool KayitErisimi(string varlik, long id) => Izin(varlik, "oku") && _app.Motor.ErisimVar(varlik, id);

    /// <summary>Rol + varlık için etkin yetki düzeyi: tam / yaz / oku / yok.</summary>
    public string RolSeviyesi(string rol, string varlik)
    {
        // Works like Izin but for any given role, without a session or system mode, and returns
        // the level name instead of a yes or no.
        if (rol == "yonetici")
        {
            return "tam";
        }

        if (!_app.Tanim.Varliklar.TryGetValue(varlik, out var vt))
        {
            return "yok";
        }

        if (vt.KalemUst is not null)
        {
            return RolSeviyesi(rol, vt.KalemUst);
        }

        return vt.Izinler.TryGetValue(rol, out var s) ? s : _app.Tanim.VarsayilanIzin;
    }

    // ------------------ Şifreler ------------------

    /// <summary>Şifre kuralı. Geçersizse mesaj, geçerliyse null döner.</summary>
    public static string? SifreGucluMu(string? sifre)
    {
        sifre ??= string.Empty;
        // Needs at least 8 characters, at least one digit and at least one Unicode letter. For
        // example, "parola12" passes and "12345678" fails.
        if (Tr.KarakterSayisi(sifre) < 8)
        {
            return "Şifre en az 8 karakter olmalı.";
        }

        if (!Regex.IsMatch(sifre, "[0-9]") || !Regex.IsMatch(sifre, @"\p{L}"))
        {
            return "Şifrede en az bir harf ve bir rakam bulunmalı.";
        }

        return null;
    }

    /// <summary>Şifreyi PBKDF2 ile özetler ("pbkdf2-sha256$...").</summary>
    public static string SifreOzeti(string sifre)
    {
        // A new random 16-byte salt per call means the same password gives a different string
        // every time.
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, OzetBayt);
        return OzetOnek + "$" + Tur.ToString(System.Globalization.CultureInfo.InvariantCulture)
             + "$" + Convert.ToBase64String(tuz) + "$" + Convert.ToBase64String(ozet);
    }

    /// <summary>Özet doğrulama. Kayıtlı değer özet biçiminde değilse false döner.</summary>
    public static bool SifreDogrula(string sifre, string? kayitli)
    {
        if (string.IsNullOrEmpty(kayitli))
        {
            return false;
        }

        var parca = kayitli.Split('$');
        // NumberStyles.None rejects signs and spaces in the iteration field. The iteration count
        // comes from the stored string, so hashes made with an older Tur still verify.
        if (parca.Length != 4 || parca[0] != OzetOnek || !int.TryParse(parca[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var tur))
        {
            return false;
        }

        try
        {
            var tuz = Convert.FromBase64String(parca[2]);
            var beklenen = Convert.FromBase64String(parca[3]);
            // The output length is taken from the stored hash, so the comparison is always between
            // arrays of equal length.
            var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, tur, HashAlgorithmName.SHA256, beklenen.Length);
            return CryptographicOperations.FixedTimeEquals(beklenen, ozet); // sabit zamanlı: süre özeti sızdırmaz
        }
        catch (FormatException)
        {
            // Malformed base64 in the salt or hash counts as a failed match rather than an error.
            return false;
        }
    }

    /// <summary>Kayıtlı şifre özeti biçimsiz mi ya da tur sayısı güncel turdan farklı mı (yeniden özetlenmeli mi)?</summary>
    private static bool YenidenOzetlenmeli(string? kayitli)
    {
        var parca = (kayitli ?? string.Empty).Split('$');
        if (parca.Length != 4 || parca[0] != OzetOnek)
        {
            return true; // biçimsiz/serbest metin - özete çevrilir
        }

        // A plain string comparison with Tur. For example, a stored "100000" differs from
        // "120000", so the hash is redone. Plain-text or empty values return true from the check
        // above.
        return parca[1] != Tur.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // ------------------ Kullanıcı yönetimi ------------------
    public long KullaniciOlustur(string ad, string kullaniciAdiVeyaEposta, string sifre, string rol = "yonetici", string? telefon = null, string? eposta = null)
    {
        // The role is validated before any normalization or database access.
        if (!_app.Tanim.Roller.ContainsKey(rol))
        {
            throw new Hata("Bilinmeyen rol: " + rol);
        }

        var adres = Tr.TrKucuk((kullaniciAdiVeyaEposta ?? string.Empty).Trim());
        string kadi;
        if (adres.Contains('@'))
        {
            eposta ??= adres;
            kadi = adres[..adres.IndexOf('@')];
        }
        else
        {
            kadi = adres;
        }

        if (kadi.Length == 0)
        {
            throw new Hata("Kullanıcı adı boş olamaz.");
        }

        eposta = string.IsNullOrWhiteSpace(eposta) ? null : Tr.TrKucuk(eposta.Trim());

        var db = _app.Db;

        // Çakışma: önce e-posta, sonra kullanıcı adı.
        if (eposta is not null)
        {
            var mevcutId = db.Deger("SELECT id FROM sistem_kullanici WHERE eposta = ?", eposta);
            if (mevcutId is not null)
            {
                // A matching e-mail returns the existing id without changing that row; the given
                // password and role are not applied.
                return mevcutId.Tam(); // aynı kişi tekrar giriş yaptı
            }
        }

        var mevcut = db.Satir("SELECT id, eposta FROM sistem_kullanici WHERE kullanici_adi = ?", kadi);
        if (mevcut is not null)
        {
            if (eposta is null || mevcut.MetinVeyaNull("eposta") is null)
            {
                // The username is taken but one side has no e-mail to tell the two apart, so the
                // existing id is returned.
                return mevcut.Id;
            }

            // Kullanıcı adı dolu ve e-posta farklı: çakışmasın diye son ek ekle.
            var taban = kadi;
            var i = 2;
            // The first test repeats the known-taken name, so the first candidate actually tried
            // is taban + 2. For example, "ali" is followed by "ali2", "ali3" and so on until one
            // is free.
            while (db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE kullanici_adi = ?", kadi) > 0)
            {
                kadi = taban + (i++);
            }
        }

        var simdi = Tr.Simdi();
        var yeni = db.Ekle("sistem_kullanici", new Kayit
        {
            ["kullanici_adi"] = kadi,
            ["ad"] = ad,
            ["eposta"] = eposta,
            ["telefon"] = string.IsNullOrWhiteSpace(telefon) ? null : Alan.TelefonCoz(telefon!),
            ["sifre"] = SifreOzeti(sifre),
            ["rol"] = rol,
            ["aktif"] = 1L,
            ["olusturma"] = simdi,
            ["guncelleme"] = simdi,
        });

        // New users are created active.
        _app.KullaniciOnbellegiTemizle();
        return yeni;
    }

    /// <summary>Kullanıcı ekle (id yoksa) / güncelle (id varsa). Doğrulama: ad, kullanıcı adı/e-posta (benzersiz), rol, şifre kuralı.</summary>
    public long KullaniciKaydet(KullaniciBilgisi b, long? id = null)
    {
        // An id of 0 is treated as a new user, which is the same as passing null.
        if (id == 0)
        {
            id = null;
        }

        var db = _app.Db;

        // Errors are collected per field and thrown together in one DogrulamaHatasi, so the form
        // can show them all at once.
        var hata = new Dictionary<string, string>(StringComparer.Ordinal);
        var ad = (b.Ad ?? string.Empty).Trim();
        var kadi = Tr.TrKucuk((b.KullaniciAdi ?? string.Empty).Trim());
        var eposta = string.IsNullOrWhiteSpace(b.Eposta) ? null : Tr.TrKucuk(b.Eposta!.Trim());
        var telefon = string.IsNullOrWhiteSpace(b.Telefon) ? null : Alan.TelefonCoz(b.Telefon!);
        var sifre = b.Sifre ?? string.Empty;
        Kayit? once = null;

        if (id is not null)
        {
            once = KullaniciSatiri(id.Value) ?? throw new Hata("Kullanıcı bulunamadı.");
        }

        if (ad.Length == 0)
        {
            hata["ad"] = "Ad soyad zorunludur.";
        }

        // The name is lowercased before this check, so typing uppercase letters does not fail the
        // lowercase-only pattern.
        if (!Regex.IsMatch(kadi, @"^[\p{Ll}0-9._-]{2,40}$"))
        {
            hata["kullanici_adi"] = "Kullanıcı adı 2–40 karakter olmalı (harf, rakam, nokta, tire).";
        }
        else if (db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE kullanici_adi = ? AND id <> ?", kadi, id ?? 0) > 0)
        {
            hata["kullanici_adi"] = "Bu kullanıcı adı başka bir kullanıcıda kayıtlı.";
        }

        if (eposta is not null && !Alan.EpostaGecerli(eposta))
        {
            hata["eposta"] = "Geçerli bir e-posta girin.";
        }
        else if (eposta is not null && db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE eposta = ? AND id <> ?", eposta, id ?? 0) > 0)
        {
            hata["eposta"] = "Bu e-posta başka bir kullanıcıda kayıtlı.";
        }

        if (!_app.Tanim.Roller.ContainsKey(b.Rol ?? string.Empty))
        {
            hata["rol"] = "Rol seçin.";
        }

        // A password is required only for new users; on update, an empty password keeps the stored
        // hash.
        if (id is null && sifre.Length == 0)
        {
            hata["sifre"] = "Yeni kullanıcı için şifre belirleyin.";
        }
        else if (sifre.Length > 0)
        {
            var sMesaj = SifreGucluMu(sifre);
            if (sMesaj is not null)
            {
                hata["sifre"] = sMesaj;
            }
        }

        // Kullanıcı kendi yönetici yetkisini kaldırıp ya da hesabını pasifleştirip kendini dışarıda bırakamaz.
        if (id is not null && id == KullaniciId && (!b.Aktif || b.Rol != "yonetici"))
        {
            // When the saved row is the signed-in user's own, it must stay active with role
            // "yonetici", or the save is rejected.
            hata["rol"] = "Kendi yönetici yetkinizi kaldıramaz, hesabınızı pasifleştiremezsiniz.";
        }
        else if (!hata.ContainsKey("rol") && once is not null && once.Metin("rol") == "yonetici" && (b.Rol != "yonetici" || !b.Aktif)
                 && db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1 AND id <> ?", id!.Value) == 0)
        {
            // Runs only when the row was an administrator and this save demotes or deactivates it.
            // The count excludes this row, so 0 means no other active administrator would remain.
            hata["rol"] = "Son yöneticinin yetkisi kaldırılamaz.";
        }

        if (hata.Count > 0)
        {
            throw new DogrulamaHatasi(hata);
        }

        var alanlar = new Kayit
        {
            ["kullanici_adi"] = kadi,
            ["ad"] = ad,
            ["eposta"] = eposta,
            ["telefon"] = telefon,
            ["rol"] = b.Rol,
            ["aktif"] = b.Aktif ? 1L : 0L,
            ["guncelleme"] = Tr.Simdi(),
        };
        if (sifre.Length > 0)
        {
            alanlar["sifre"] = SifreOzeti(sifre);
        }

        long sonuc;
        if (id is not null)
        {
            db.Guncelle("sistem_kullanici", alanlar, id.Value);
            sonuc = id.Value;
        }
        else
        {
            alanlar["olusturma"] = Tr.Simdi();
            sonuc = db.Ekle("sistem_kullanici", alanlar);
        }

        _app.KullaniciOnbellegiTemizle();
        _app.KayitEkle("ayar", null, sonuc, "Kullanıcı kaydedildi: " + ad);
        // Only the session row is refreshed here; OturumDegisti is not raised and the engine cache
        // is not cleared.
        if (sonuc == KullaniciId)
        {
            Kullanici = KullaniciSatiri(sonuc); // kendi profilini düzenlediyse oturum da yenilensin
        }

        return sonuc;
    }

    /// <summary>Kullanıcıyı siler. Kendin ve son yönetici silinemez.</summary>
    public void KullaniciSil(long id)
    {
        // The lookup comes first, so a missing id fails before the self-delete and
        // last-administrator checks.
        var kul = KullaniciSatiri(id) ?? throw new Hata("Kullanıcı bulunamadı.");
        if (id == KullaniciId)
        {
            throw new Hata("Kendi hesabınızı silemezsiniz.");
        }

        // Blocked only when no other active administrator would remain; the count includes this
        // one when it is active.
        if (kul.Metin("rol") == "yonetici" && _app.Db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE rol = 'yonetici' AND aktif = 1") - (kul.Bool("aktif") ? 1 : 0) <= 0)
        {
            throw new Hata("Son yönetici silinemez.");
        }

        _app.Db.SilId("sistem_kullanici", id);
        _app.KullaniciOnbellegiTemizle();
        _app.KayitEkle("sil", null, id, "Kullanıcı silindi: " + kul.Metin("ad"));
    }

    /// <summary>Giriş yapmış kullanıcı kendi profilini günceller: ad, telefon, isteğe bağlı şifre değişikliği.</summary>
    public void ProfilGuncelle(string ad, string? telefon, string? mevcutSifre = null, string? yeniSifre = null, string? tekrar = null)
    {
        var kul = Kullanici ?? throw new Hata("Oturum açık değil.");

        var hata = new Dictionary<string, string>(StringComparer.Ordinal);
        ad = (ad ?? string.Empty).Trim();
        if (ad.Length == 0)
        {
            hata["ad"] = "Ad soyad zorunludur.";
        }

        var alanlar = new Kayit
        {
            ["ad"] = ad,
            ["telefon"] = string.IsNullOrWhiteSpace(telefon) ? null : Alan.TelefonCoz(telefon!),
            ["guncelleme"] = Tr.Simdi(),
        };

        if (!string.IsNullOrEmpty(yeniSifre))
        {
            // The current password is checked against the hash in the session row, not a fresh
            // read from the database.
            if (!SifreDogrula(mevcutSifre ?? string.Empty, kul.MetinVeyaNull("sifre")))
            {
                hata["mevcut"] = "Mevcut şifre hatalı.";
            }
            else
            {
                var sMesaj = SifreGucluMu(yeniSifre);
                if (sMesaj is not null)
                {
                    hata["yeni"] = sMesaj;
                }
                else if (yeniSifre != tekrar)
                {
                    hata["tekrar"] = "Şifreler aynı değil.";
                }
                else
                {
                    // The new hash is added only when every password check passes, and nothing is
                    // written while any error exists.
                    alanlar["sifre"] = SifreOzeti(yeniSifre!);
                }
            }
        }

        if (hata.Count > 0)
        {
            throw new DogrulamaHatasi(hata);
        }

        _app.Db.Guncelle("sistem_kullanici", alanlar, kul.Id);
        _app.KullaniciOnbellegiTemizle();
        // The session row is reloaded so that later ProfilGuncelle calls verify against the new
        // hash.
        Kullanici = KullaniciSatiri(kul.Id);
    }

    /// <summary>Şifre sıfırlama: kullanıcı adı/e-posta ile bulunan kullanıcıya yeni şifre atanır, kullanıcı aktifleştirilir.</summary>
    public void SifreSifirla(string kullaniciAdiVeyaEposta, string yeniSifre)
    {
        // Strength is checked before the lookup, so a weak password fails even for an unknown
        // user.
        var sifreSorun = SifreGucluMu(yeniSifre);
        if (sifreSorun is not null)
        {
            throw new DogrulamaHatasi("sifre", sifreSorun);
        }

        var kul = KullaniciBul(kullaniciAdiVeyaEposta) ?? throw new Hata("Kullanıcı bulunamadı: " + kullaniciAdiVeyaEposta);
        _app.Db.Guncelle("sistem_kullanici", new Kayit { ["sifre"] = SifreOzeti(yeniSifre), ["aktif"] = 1L, ["guncelleme"] = Tr.Simdi() }, kul.Id);
        // Failed attempts are stored under whatever form was typed at login, so the rows are
        // cleared for both the username and the e-mail.
        _app.Db.Sorgu("DELETE FROM sistem_giris_deneme WHERE eposta = ? OR eposta = ?", kul.Metin("kullanici_adi"), kul.Metin("eposta"));
        _app.KayitEkle("ayar", null, kul.Id, "Şifre sıfırlandı: " + kul.Metin("ad"));
    }

    public List<Kayit> TumKullanicilar()
    {
        // Active users are listed first, then sorted by name; the hash column is removed from each
        // returned row.
        var kullanicilar = _app.Db.Satirlar("SELECT * FROM sistem_kullanici ORDER BY aktif DESC, ad");
        foreach (var k in kullanicilar)
        {
            k.Remove("sifre");
        }

        return kullanicilar;
    }

    /// <summary>
    /// Shows the role's display name from the definitions, or the raw key when none is defined.
    /// </summary>
    public string RolAdi(string rol) => rol is null ? string.Empty : (_app.Tanim.Roller.TryGetValue(rol, out var ad) ? ad : rol);
}

/// <summary>Kullanıcı ekle/düzenle formundan gelen alanlar.</summary>
public sealed class KullaniciBilgisi
{
    public string Ad { get; set; } = string.Empty;
    public string KullaniciAdi { get; set; } = string.Empty;
    public string? Eposta { get; set; }
    public string? Telefon { get; set; }
    /// <summary>Boşsa şifre değiştirilmez; doluysa güç kontrolünden geçirilir.</summary>
    public string? Sifre { get; set; }
    /// <summary>
    /// When not set by the form, Rol defaults to "yonetici" and Aktif to true.
    /// </summary>
    public string Rol { get; set; } = "yonetici";
    public bool Aktif { get; set; } = true;
}
