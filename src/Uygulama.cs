/*
 * Ties a definition, its behaviours and one database together and hands the same instance to every
 * service. Construction builds the services, opens the database and syncs the schema only when the
 * definition fingerprint has changed. YenidenBaglan repeats the last two steps and drops the
 * in-memory caches. Settings, the action log, users, menus, reminders and media files go through
 * Db. A notification queue and a user-name cache are the mutable state on the instance.
 */
using System.Diagnostics.CodeAnalysis;

namespace ALMERO.Veri;

/// <summary>
/// Bir veri klasöründe açılmış uygulama: tanım, davranışlar, veritabanı ve bütün hizmetler.
/// Hizmetler tek kez kurulur ve her şeye bu nesne üzerinden ulaşır.
/// </summary>
public sealed class Uygulama : IDisposable
{
    /// <summary>Şemanın son eşitlendiği parmak izinin tutulduğu ayar.</summary>
    private const string ParmakAyari = "sema_parmak";

    private readonly List<Bildirim> _bildirimler = new();
    private Dictionary<long, string>? _kullaniciAdlari;

    /// <summary>
    /// Services are created before Db is assigned, so any of their constructors sees Db still null.
    /// SemaEsitle runs last because it needs both Db and Tanim.
    /// </summary>
    public Uygulama(Tanim tanim, Davranis davranis, VeriYollari yollar, bool testKipi = false, Marka? marka = null)
    {
        Tanim = tanim;
        Davranis = davranis;
        Yollar = yollar.Olustur();
        Marka = marka ?? Marka.TanimdanUret(tanim);
        TestKipi = testKipi;
        Motor = new Motor(this);
        Kimlik = new Kimlik(this);
        Arama = new AramaMotoru(this);
        Notlar = new NotHizmeti(this);
        Ekler = new EkHizmeti(this);
        Pano = new PanoMotoru(this);
        Raporlar = new RaporMotoru(this);
        Takvim = new TakvimMotoru(this);
        Yedekleme = new Yedekleme(this);
        Posta = new EPosta(this);
        Excel = new ExcelHizmeti(this);
        Db = new Db(Yollar.VeritabaniDosyasi);
        // Şema kurulamazsa bağlantı açık kalmasın; çağıran klasörü silebilsin.
        try { SemaEsitle(); }
        catch { Db.Dispose(); throw; }
    }

    public Tanim Tanim { get; }
    public Davranis Davranis { get; }
    public VeriYollari Yollar { get; }
    public Marka Marka { get; }
    public bool TestKipi { get; }
    public Db Db { get; private set; }
    /// <summary>Yeni kayıtta e-posta bildirimi kendiliğinden gönderilsin mi.</summary>
    public bool PostaBildirimiOtomatik { get; set; } = true;

    public Motor Motor { get; }
    public Kimlik Kimlik { get; }
    public AramaMotoru Arama { get; }
    public NotHizmeti Notlar { get; }
    public EkHizmeti Ekler { get; }
    public PanoMotoru Pano { get; }
    public RaporMotoru Raporlar { get; }
    public TakvimMotoru Takvim { get; }
    public Yedekleme Yedekleme { get; }
    public EPosta Posta { get; }
    public ExcelHizmeti Excel { get; }

    /// <summary>Parmak izi kayıtlı olandan farklıysa şemayı eşitler ve yeni izi saklar.</summary>
    private void SemaEsitle()
    {
        // The fingerprint is read only when sistem_ayar exists, since Ayar queries that table, so
        // on a first open Esitle always runs. The new fingerprint is stored only after Esitle
        // returns, so a sync that throws keeps the old value and the next open retries.
        var parmak = Dalmenia.Parmak(Tanim);
        if (Db.TabloVar("sistem_ayar") && Ayar(ParmakAyari) == parmak) return;
        var degisiklik = Dalmenia.Esitle(Db, Tanim);
        AyarYaz(ParmakAyari, parmak);
        if (degisiklik.Count > 0) GunlukYaz("Şema eşitlendi: " + string.Join("; ", degisiklik));
    }

    /// <summary>Geri yüklemeden sonra: veritabanını yeniden açar, şemayı eşitler, önbellekleri boşaltır.</summary>
    public void YenidenBaglan()
    {
        // The old connection is closed before a new one opens on the same file, and the schema is
        // synced against the restored data. Caches are emptied last so that nothing read from the
        // previous database survives.
        Db.Dispose();
        Db = new Db(Yollar.VeritabaniDosyasi);
        SemaEsitle();
        Motor.OnbellekTemizle();
        KullaniciOnbellegiTemizle();
    }

    public void Dispose() => Db.Dispose();

    // --- Motor ve tanım kısayolları

    public VarlikTanim Varlik(string v) => Tanim.Varlik(v);
    public bool VarlikVar(string v) => Tanim.VarlikVar(v);
    public Kayit? Bul(string v, long id) => Motor.Bul(v, id);
    public List<Kayit> Listele(string v, Kosul? kosul = null, string? sirala = null, int? limit = null, int ofset = 0) => Motor.Listele(v, kosul, sirala, limit, ofset);
    public int Say(string v, Kosul? kosul = null) => Motor.Say(v, kosul);
    public decimal Topla(string v, string alan, Kosul? kosul = null) => Motor.Topla(v, alan, kosul);
    public long Kaydet(string v, IEnumerable<KeyValuePair<string, object?>>? veri, long? id = null, IEnumerable<IEnumerable<KeyValuePair<string, object?>>>? kalemler = null, KaydetSecenek? secenek = null)
        => Motor.Kaydet(v, veri, id, kalemler, secenek);
    public void Sil(string v, long id) => Motor.Sil(v, id);
    public string GorunumAdi(string v, long id) => Motor.GorunumAdi(v, id);
    public string GorunumAdi(string v, Kayit kayit) => Motor.GorunumAdi(v, kayit);

    // --- Ayarlar (sistem_ayar)

    [return: NotNullIfNotNull(nameof(varsayilan))]
    public string? Ayar(string anahtar, string? varsayilan = null)
        => Db.DegerMetin("SELECT deger FROM sistem_ayar WHERE anahtar = ?", anahtar) ?? varsayilan;

    public void AyarYaz(string anahtar, string? deger)
    {
        // Güncellenecek satır yoksa eklenir; tek kilit altında, araya başka yazma girmez.
        Db.Islem(() =>
        {
            // A result of 0 means no row had that key, so an INSERT follows. A null deger is
            // written as it is rather than removing the row.
            if (Db.Sorgu("UPDATE sistem_ayar SET deger = ? WHERE anahtar = ?", deger, anahtar) == 0)
                Db.Sorgu("INSERT INTO sistem_ayar (anahtar, deger) VALUES (?, ?)", anahtar, deger);
        });
    }

    /// <summary>
    /// Missing text, empty text and anything that is not a whole invariant-culture integer, such as
    /// 'abc' or '1.5', all yield varsayilan.
    /// </summary>
    public long AyarTam(string anahtar, long varsayilan)
        => long.TryParse(Ayar(anahtar), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : varsayilan;

    /// <summary>
    /// A missing or empty value yields varsayilan. Any other text is true only when it is exactly
    /// '1' or 'true', so 'True' or 'evet' give false.
    /// </summary>
    public bool AyarBool(string anahtar, bool varsayilan = false)
        => Ayar(anahtar) is { Length: > 0 } s ? s is "1" or "true" : varsayilan;

    /// <summary>firma_* ayarlarından firma bilgileri; ad yoksa tanımın adı.</summary>
    public FirmaBilgisi Firma
    {
        get
        {
            // The ESCAPE clause makes the underscore literal, so only keys beginning with 'firma_'
            // match. [6..] strips that prefix, turning 'firma_adi' into 'adi'. Empty values are
            // dropped here, so an empty firma_adi still falls back to Tanim.Ad.
            var f = Db.Satirlar("SELECT anahtar, deger FROM sistem_ayar WHERE anahtar LIKE 'firma!_%' ESCAPE '!'")
                .Where(r => r.Metin("deger").Length > 0).ToDictionary(r => r.Metin("anahtar")[6..], r => r.Metin("deger"));
            string? D(string k) => f.GetValueOrDefault(k);
            return new FirmaBilgisi
            {
                Ad = D("adi") ?? Tanim.Ad, Yetkili = D("yetkili"), Telefon = D("telefon"), Eposta = D("eposta"), Web = D("web"),
                VergiDairesi = D("vergi_dairesi"), VergiNo = D("vergi_no"), Mersis = D("mersis"), Iban = D("iban"),
                Adres = D("adres"), BelgeAltNotu = D("belge_alt_notu"), LogoYolu = D("logo"),
            };
        }
    }

    /// <summary>Tanımdaki program ayarının türüne çevrilmiş değeri; kayıtlı değer yoksa varsayılanı.</summary>
    public object? SektorAyar(string anahtar)
    {
        // An unknown key throws Hata rather than returning null. A missing or empty stored value
        // is replaced by Motor.VarsayilanCoz. The result is then converted by Alan.GirdidenAl as
        // form input would be, so a stored '0' on an evethayir setting comes back as 0L.
        var a = Tanim.Ayarlar.TryGetValue(anahtar, out var x) ? x : throw new Hata("Bilinmeyen ayar: " + anahtar);
        var ham = Ayar(anahtar);
        return Alan.GirdidenAl(a, string.IsNullOrEmpty(ham) ? Motor.VarsayilanCoz(a) : ham);
    }

    // --- İşlem geçmişi (sistem_kayit) ve günlük

    public void KayitEkle(string islem, string? varlik, long? kayitId, string? ozet)
    {
        // kullanici_ad falls back to 'Sistem' only in system mode and is otherwise null when no
        // user is signed in. The ip column receives the machine name.
        Db.Ekle("sistem_kayit", new Kayit
        {
            ["kullanici_id"] = Kimlik.KullaniciId,
            ["kullanici_ad"] = Kimlik.Kullanici?.Metin("ad") ?? (Kimlik.SistemKipinde ? "Sistem" : null),
            ["islem"] = islem, ["varlik"] = varlik, ["kayit_id"] = kayitId, ["ozet"] = ozet,
            ["ip"] = Environment.MachineName, ["tarih"] = Tr.Simdi(),
        });
    }

    public List<Kayit> SonIslemler(int adet) => Db.Satirlar("SELECT * FROM sistem_kayit ORDER BY id DESC LIMIT ?", adet);

    public IslemGecmisiSonucu IslemGecmisi(IslemGecmisiFiltresi? filtre = null)
    {
        var f = filtre ?? new IslemGecmisiFiltresi();
        var kosul = new List<string>();
        var p = new List<object?>();
        // Ekle keeps each SQL fragment and its parameters in step, so the placeholders in the
        // final WHERE line up with p in order.
        void Ekle(string sql, params object?[] degerler) { kosul.Add(sql); p.AddRange(degerler); }
        if (!string.IsNullOrEmpty(f.Islem)) Ekle("islem = ?", f.Islem);
        if (!string.IsNullOrEmpty(f.Varlik)) Ekle("varlik = ?", f.Varlik);
        if (f.KullaniciId is { } kid) Ekle("kullanici_id = ?", kid);
        if (f.KayitId is { } rid) Ekle("kayit_id = ?", rid);
        if (!string.IsNullOrWhiteSpace(f.Arama))
            Ekle("(" + Db.AraIfadesi("ozet") + " OR " + Db.AraIfadesi("kullanici_ad") + ")", Db.AraDegeri(f.Arama), Db.AraDegeri(f.Arama));
        if (Alan.TarihCoz(f.Bas) is { } bas) Ekle("tarih >= ?", bas);
        // Both dates are normalised to yyyy-MM-dd, and unparseable ones add no condition. The end
        // bound gets ' 23:59:59' appended so that entries from any time on the last day still
        // compare as less or equal.
        if (Alan.TarihCoz(f.Bit) is { } bit) Ekle("tarih <= ?", bit + " 23:59:59");
        var where = kosul.Count == 0 ? "" : " WHERE " + string.Join(" AND ", kosul);
        var toplam = (int)Db.DegerTam("SELECT COUNT(*) FROM sistem_kayit" + where, [.. p]);
        // ListeSorgula gibi: 0 ya da eksi adet tüm satırlar, sayfa geçerli aralığa çekilir.
        var adet = f.Adet <= 0 ? 50000 : f.Adet;
        // For 120 matching rows and adet 50 there are 3 pages; a requested page 7 is clamped to 3
        // and the offset becomes 100. With no rows, sayfaSayisi is still 1 and the offset is 0.
        var sayfaSayisi = Math.Max(1, (int)Math.Ceiling(toplam / (double)adet));
        var sayfa = Math.Clamp(f.Sayfa, 1, sayfaSayisi);
        var satirlar = Db.Satirlar("SELECT * FROM sistem_kayit" + where + " ORDER BY id DESC LIMIT ? OFFSET ?", [.. p, adet, (sayfa - 1) * adet]);
        return new IslemGecmisiSonucu(toplam, sayfa, sayfaSayisi, satirlar);
    }

    public void GunlukYaz(string mesaj) => Gunluk.Yaz(Yollar.GunlukDosyasi, mesaj);

    // --- Kullanıcılar

    /// <summary>Kullanıcının adı (önbellekten); bilinmeyen ya da boş kimlikte boş metin.</summary>
    public string KullaniciAdi(long? id)
    {
        if (id is null) return string.Empty;
        // Kilitsiz: yükleme Db kilidini alır, ayrı bir kilit kilitlenmeye yol açabilirdi.
        var adlar = _kullaniciAdlari ??= Db.Satirlar("SELECT id, ad FROM sistem_kullanici").ToDictionary(k => k.Id, k => k.Metin("ad"));
        // An id that is not in the cached table, including a user added since the load, gives an
        // empty string.
        return adlar.GetValueOrDefault(id.Value, string.Empty);
    }

    public void KullaniciOnbellegiTemizle() => _kullaniciAdlari = null;

    /// <summary>Kimlik → ad çiftleri, ada göre sıralı.</summary>
    public OrderedDictionary<long, string> Kullanicilar(bool sadeceAktif)
    {
        // Order comes from ORDER BY ad and is kept by OrderedDictionary. sadeceAktif limits the
        // rows to aktif = 1.
        var r = new OrderedDictionary<long, string>();
        foreach (var k in Db.Satirlar("SELECT id, ad FROM sistem_kullanici" + (sadeceAktif ? " WHERE aktif = 1" : "") + " ORDER BY ad"))
            r[k.Id] = k.Metin("ad");
        return r;
    }

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol = "yonetici") => Kimlik.KullaniciOlustur(ad, eposta, sifre, rol);

    // --- Kurulum ve örnek veri

    /// <summary>İlk kurulum: firma adı, ilk yönetici, tanımın başlangıç işi; istenirse örnek veri. Yönetici oturum açar.</summary>
    public void Kur(KurulumBilgisi b)
    {
        // All field errors are collected before DogrulamaHatasi is thrown, so they can be shown
        // together. Only a valid form reaches the check that refuses a second setup when any user
        // already exists.
        var hata = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(b.Firma)) hata["firma"] = "Firma adı zorunludur.";
        if (string.IsNullOrWhiteSpace(b.YoneticiAd)) hata["yonetici_ad"] = "Ad soyad zorunludur.";
        if (string.IsNullOrWhiteSpace(b.KullaniciAdi)) hata["kullanici_adi"] = "Kullanıcı adı zorunludur.";
        if (Kimlik.SifreGucluMu(b.Sifre) is { } sifreHatasi) hata["sifre"] = sifreHatasi;
        if (hata.Count > 0) throw new DogrulamaHatasi(hata);
        if (Db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici") > 0) throw new Hata("Kurulum daha önce yapılmış.");
        long id = 0;
        // The firm name, the first administrator and the start routine run in one transaction
        // under the system identity. id is captured from the closure and signed in only after that
        // transaction returns, and demo data loads after the sign-in.
        Kimlik.SistemOlarak(() => Db.Islem(() =>
        {
            AyarYaz("firma_adi", b.Firma.Trim());
            id = Kimlik.KullaniciOlustur(b.YoneticiAd.Trim(), b.KullaniciAdi, b.Sifre, "yonetici", b.Telefon, b.Eposta);
            Davranis.BaslangicFn?.Invoke(this);
        }));
        Kimlik.OturumAc(id);
        if (b.Demo) DemoYukle();
    }

    /// <summary>Tanımın demo işini sistem kimliğiyle, tek işlemde çalıştırır; örnek kayıtlar bildirim üretmez.</summary>
    public void DemoYukle()
    {
        var fn = Davranis.DemoFn ?? throw new Hata("Tanımda 'demo' fonksiyonu yok.");
        // Automatic mail is switched off for the demo run, and the previous value is restored in
        // finally even if the demo throws.
        var posta = PostaBildirimiOtomatik;
        PostaBildirimiOtomatik = false;
        try { Kimlik.SistemOlarak(() => Db.Islem(() => fn(this))); }
        finally
        {
            PostaBildirimiOtomatik = posta;
            // Draining the queue discards the notifications the demo saves produced. Caches are
            // cleared because the demo wrote rows behind them.
            BildirimleriAl();
            Motor.OnbellekTemizle();
            KullaniciOnbellegiTemizle();
        }
    }

    // --- Ekranlar

    /// <summary>Tanımdaki menü; yalnız kullanıcının açabildiği öğeler, boş gruplar atılır.</summary>
    public List<MenuGrubu> MenuGruplari()
    {
        var sonuc = new List<MenuGrubu>();
        foreach (var g in Tanim.Menu)
        {
            var ogeler = new List<MenuOgesi>();
            foreach (var o in g.Ogeler)
            {
                // Entries without a key become links only when they have a URL and either no role
                // list or a permitted role. 'sayfa:' and 'rapor:' are both six characters, so
                // [6..] leaves the bare key, e.g. 'sayfa:ozet' becomes 'ozet'. Any other key is
                // looked up as an entity and needs 'oku' permission.
                var an = o.Anahtar ?? string.Empty;
                MenuOgesi? m = null;
                if (o.Anahtar is null)
                {
                    if (o.Url is { Length: > 0 } url && (o.Roller is null || Kimlik.RolIzinli(o.Roller)))
                        m = new MenuOgesi("baglanti", url, o.Etiket ?? url, o.Ikon ?? "baglanti", url, o.YeniSekme);
                }
                else if (an.StartsWith("sayfa:", StringComparison.Ordinal))
                {
                    if (Tanim.Sayfalar.TryGetValue(an[6..], out var s) && (s.Roller is null || Kimlik.RolIzinli(s.Roller)))
                        m = new MenuOgesi("sayfa", an[6..], s.Baslik, s.Ikon);
                }
                else if (an.StartsWith("rapor:", StringComparison.Ordinal))
                {
                    if (Tanim.Raporlar.TryGetValue(an[6..], out var r) && Raporlar.Erisebilir(r))
                        m = new MenuOgesi("rapor", an[6..], r.Baslik, r.Ikon);
                }
                else if (an == "takvim") m = new MenuOgesi("takvim", an, "Takvim", "takvim");
                else if (an == "pano") m = new MenuOgesi("pano", an, "Pano", "pano");
                else if (an == "raporlar") { if (Raporlar.Erisilebilir().Count > 0) m = new MenuOgesi("raporlar", an, "Raporlar", "grafik"); }
                else if (Tanim.Varliklar.TryGetValue(an, out var t) && Kimlik.Izin(an, "oku"))
                    m = new MenuOgesi("varlik", an, t.Baslik, t.Ikon);
                // A label or icon set on the menu entry overrides the target's own; a null keeps
                // the target's value. Groups left with no items are dropped below.
                if (m is not null) ogeler.Add(m with { Baslik = o.Etiket ?? m.Baslik, Ikon = o.Ikon ?? m.Ikon });
            }
            if (ogeler.Count > 0) sonuc.Add(new MenuGrubu(g.Grup, ogeler));
        }
        return sonuc;
    }

    /// <summary>Hızlı ekle: kullanıcının yazabildiği varlıklar.</summary>
    public List<HizliOge> HizliOgeler()
        => Tanim.Hizli.Where(v => Tanim.Varliklar.TryGetValue(v, out var t) && !t.SaltOkunur && Kimlik.Izin(v, "yaz"))
            .Select(v => Tanim.Varliklar[v]).Select(t => new HizliOge(t.Anahtar, t.YeniMetni, t.Ikon)).ToList();

    /// <summary>
    /// Hatırlatmalı tarih alanlarından yaklaşan (en çok min(hatirlat, gun) gün sonrası) ve
    /// geciken_gun verilmişse o kadar gün gecikmiş kayıtlar; okunabilen, kalem olmayan varlıklardan,
    /// erişim ve hatırlatma koşuluyla, tarihe göre sıralı.
    /// </summary>
    public List<Hatirlatma> Hatirlatmalar(int gun)
    {
        var liste = new List<Hatirlatma>();
        var bugun = Saat.Bugun;
        foreach (var (v, t) in Tanim.Varliklar)
        {
            // Line-item entities (KalemUst set) and entities the user cannot read are skipped.
            // Within the rest, only non-virtual date or datetime fields with Hatirlat set are
            // scanned.
            if (t.KalemUst is not null || !Kimlik.Izin(v, "oku")) continue;
            foreach (var (ad, a) in t.Alanlar)
            {
                if (a.Hatirlat is not { } hatirlat || a.Sanal || a.Tip is not ("tarih" or "tarihsaat")) continue;
                var k = Kosul.Kesisim(Motor.ErisimKosulu(v), a.HatirlatKosul ?? new Kosul());
                // The window runs from today minus GecikenGun to today plus the smaller of
                // hatirlat and gun. For hatirlat 7, gun 30 and GecikenGun 3, it covers three days
                // back to seven days ahead. Datetime fields get ' 23:59:59' on the upper bound so
                // the whole last day counts.
                k[ad + " >="] = bugun.AddDays(-(a.GecikenGun ?? 0)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                k[ad + " <="] = bugun.AddDays(Math.Min(hatirlat, gun)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    + (a.Tip == "tarihsaat" ? " 23:59:59" : string.Empty);
                var etiket = a.HatirlatEtiketi ?? t.Tekil + " · " + a.Etiket;
                // At most 500 records are read per field, earliest first.
                foreach (var s in Listele(v, k, ad + " ASC", 500, 0))
                {
                    var tarih = s.Metin(ad);
                    liste.Add(new Hatirlatma(v, s.Id, ad, tarih, Tr.GunFarki(null, tarih), etiket, GorunumAdi(v, s)));
                }
            }
        }
        // The bounds and GirdidenAl both use yyyy-MM-dd text, so an ordinal sort puts the merged
        // list in date order.
        return liste.OrderBy(h => h.Tarih, StringComparer.Ordinal).ToList();
    }

    // --- Bildirimler

    /// <summary>Yeni kayıt bildirimini kuyruğa koyar; açıksa e-postayı arka planda gönderir.</summary>
    public void YeniKayitBildir(string v, long id)
    {
        // The lock guards only the list. Mail is handed to Posta.KayitBildir with arkaPlanda set,
        // and only while PostaBildirimiOtomatik is true.
        var b = new Bildirim("bilgi", "Yeni " + Varlik(v).Tekil + ": " + GorunumAdi(v, id));
        lock (_bildirimler) _bildirimler.Add(b);
        if (PostaBildirimiOtomatik) Posta.KayitBildir(v, id, arkaPlanda: true);
    }

    /// <summary>Kuyruktaki bildirimleri verir ve kuyruğu boşaltır.</summary>
    public List<Bildirim> BildirimleriAl()
    {
        lock (_bildirimler)
        {
            // Copying and clearing under the same lock means a notification added concurrently
            // lands in either this batch or the next, never lost.
            var l = _bildirimler.ToList();
            _bildirimler.Clear();
            return l;
        }
    }

    // --- Dosyalar (Yollar.MedyaKlasoru altında)

    /// <summary>
    /// Dosyayı medya klasöründeki <paramref name="klasor"/> altına boş bir adla kopyalar ve göreli yolu döndürür;
    /// <paramref name="yolOlarak"/> ile kopyalamaz, kaynağın tam yolunu bağ olarak döndürür.
    /// </summary>
    public string DosyaKaydet(string kaynak, string klasor, bool yolOlarak = false, string? ad = null)
    {
        // A missing source throws even in link mode. With yolOlarak the full path is returned and
        // nothing is copied; that rooted path is what BagliDosyaMi treats as a linked file.
        if (!File.Exists(kaynak)) throw new Hata("Dosya bulunamadı: " + kaynak);
        if (yolOlarak) return Path.GetFullPath(kaynak);
        var dizin = Path.Combine(Yollar.MedyaKlasoru, klasor);
        Directory.CreateDirectory(dizin);
        // An explicit ad replaces the source name. GetFileName drops any directory part, and
        // invalid file-name characters become '_'.
        var dosyaAdi = string.Concat(Path.GetFileName(string.IsNullOrWhiteSpace(ad) ? kaynak : ad)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var hedef = dosyaAdi;
        // Clashing names get a counter before the extension: if 'fatura.pdf' exists, the copy
        // becomes 'fatura-2.pdf', then 'fatura-3.pdf'.
        for (var i = 2; File.Exists(Path.Combine(dizin, hedef)); i++)
            hedef = Path.GetFileNameWithoutExtension(dosyaAdi) + "-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + Path.GetExtension(dosyaAdi);
        File.Copy(kaynak, Path.Combine(dizin, hedef));
        return klasor + "/" + hedef;
    }

    /// <summary>Kayıtlı yolun tam yolu (göreliyse medya klasörüne göre); dosya yoksa null.</summary>
    public string? DosyaYolu(string? yol)
    {
        if (string.IsNullOrEmpty(yol)) return null;
        // Rooted paths are used as they are, and others are joined to the media folder. Null,
        // empty and non-existent paths all give null.
        var tam = Path.GetFullPath(BagliDosyaMi(yol) ? yol : Path.Combine(Yollar.MedyaKlasoru, yol));
        return File.Exists(tam) ? tam : null;
    }

    /// <summary>Medya klasörü dışındaki bağlı dosya mı (tam yolla saklanır; silmede dokunulmaz).</summary>
    public static bool BagliDosyaMi(string? yol) => !string.IsNullOrEmpty(yol) && Path.IsPathRooted(yol);

    /// <summary>
    /// Dışa aktarım sorgusunu saran kapsam: süresince veritabanı kilidi tutulur, sayım ile satırlar
    /// arasına bu süreçte başka yazma giremez.
    /// </summary>
    public IDisposable DisaAktarimKapsami()
    {
        // The lock taken here is released only when the returned object is disposed. That must
        // happen on the same thread, because Monitor.Exit from another thread throws
        // SynchronizationLockException.
        var kilit = Db.Kilit;
        Monitor.Enter(kilit);
        return new Kapsam(() => Monitor.Exit(kilit));
    }

    private sealed class Kapsam(Action bitir) : IDisposable
    {
        /// <summary>
        /// Clearing _bitir after the first call makes a second Dispose do nothing, so the lock is
        /// never exited twice.
        /// </summary>
        private Action? _bitir = bitir;
        public void Dispose() { _bitir?.Invoke(); _bitir = null; }
    }
}
