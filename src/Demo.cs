/*
 * Produces realistic Turkish sample values (names, companies, phone numbers, addresses, dates,
 * identity and tax numbers, IBANs, plates and note sentences) from one shared pseudo-random
 * stream. Every helper draws from the generator behind Uretec, which each thread creates lazily
 * and seeds from the tick count unless Tohum is called first. Each value consumes numbers from
 * that stream. So calling Tohum and then the same helpers in the same order on the same thread
 * repeats the output, while changing the order shifts every later value. List picks go through
 * Sec, which returns default for an empty list.
 */
using System.Globalization;

namespace ALMERO.Veri;

/// <summary>Gerçekçi örnek veri üreticisi. Tüm seçim/sayı işlemleri mt_rand uyumlu üreteçle yapılır (aynı tohum → aynı akış).</summary>
public static class Demo
{
    // [ThreadStatic]: yarış koşulu olmadan thread başına bir üreteç
    [ThreadStatic]
    private static PhpMt? _mt;

    /// <summary>Modül üreteci (null ise tohumsuz kurulur).</summary>
    public static PhpMt Uretec => _mt ??= new PhpMt(unchecked((uint)Environment.TickCount));

    /// <summary>Üreteci tohumlar.</summary>
    public static void Tohum(int n = 42) => Uretec.Tohumla(unchecked((uint)n));

    /// <summary>mt_rand.</summary>
    public static long MtRand() => Uretec.Sonraki();

    /// <summary>mt_rand(min,max).</summary>
    public static long MtRand(long min, long max) => Uretec.Sonraki(min, max);

    // ---- seçim ----
    /// <summary>Listeden rastgele eleman.</summary>
    public static T? Sec<T>(IReadOnlyList<T> liste) => liste.Count == 0 ? default : liste[(int)MtRand(0, liste.Count - 1)];

    /// <summary>Listeden rastgele eleman.</summary>
    public static T? Sec<T>(IEnumerable<T> liste) => Sec(liste.ToList());

    /// <summary>Seçenekler dizisinin anahtarları üzerinden seçer.</summary>
    public static string Anahtar(IEnumerable<KeyValuePair<string, string>> secenekler)
        => Sec(secenekler.Select(kv => kv.Key).ToList()) ?? string.Empty;

    /// <summary>Alan tanımının seçeneklerinden rastgele bir anahtar seçer.</summary>
    public static string Anahtar(AlanTanim alan)
        => alan.Secenekler is { } s ? Anahtar(s) : string.Empty;

    /// <summary>Bir sözlüğün anahtarlarından rastgele birini seçer ve kendi tipinde döndürür.</summary>
    public static TKey RastgeleAnahtar<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> sozluk)
        => Sec(sozluk.Select(kv => kv.Key).ToList());

    // ---- karıştırma: mt_rand tüketimi — tohumlu akışta tekrarlanabilir
    /// <summary>Listeyi yerinde karıştırır (Fisher-Yates, mt_rand ile).</summary>
    public static void Karistir<T>(IList<T> liste)
    {
        // Shuffles in place from the last index down. For each i from n-1 to 1 it swaps position i
        // with a drawn index j in 0..i, so a 3-item list uses two draws: j in 0..2, then j in
        // 0..1.
        int n = liste.Count;
        // Empty and single-item lists return before any draw, leaving the stream position
        // unchanged.
        if (n <= 1) return;
        for (int i = n; --i > 0;)
        {
            int j = (int)MtRand(0, i);
            (liste[i], liste[j]) = (liste[j], liste[i]);
        }
    }

    // ---- sayı/ondalık
    /// <summary>Aralıkta tam sayı (mt_rand ile).</summary>
    public static long Sayi(long enAz, long enCok) => MtRand(enAz, enCok);

    /// <summary>Aralıkta ondalık (0..1 dilimini tek mt_rand ile).</summary>
    public static decimal Ondalik(decimal enAz, decimal enCok, int basamak = 2)
    {
        // One raw draw divided by PhpMt.EnBuyuk gives the fraction t, so each call consumes
        // exactly one number whatever the range.
        double t = MtRand() / (double)PhpMt.EnBuyuk;
        var sonuc = Cevir.DoubleOndalik((double)enAz + t * ((double)enCok - (double)enAz));
        // The digit count is clamped to 0..28, the largest scale decimal allows. Halves round away
        // from zero, so 2.345 at two digits becomes 2.35 and a range of 10..20 with t = 0.25 gives
        // 12.5.
        return Math.Round(sonuc, Math.Clamp(basamak, 0, 28), MidpointRounding.AwayFromZero);
    }

    /// <summary>Yüzde olasılığı.</summary>
    public static bool Olasilik(int yuzde) => MtRand(1, 100) <= yuzde;

    // ---- kişi
    private static readonly string[] Adlar = { "Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "İsmail", "Osman", "Yusuf", "Murat", "Ömer", "Ramazan", "Halil", "Süleyman", "Emre", "Burak", "Serkan", "Kemal", "Cem", "Fatma", "Ayşe", "Emine", "Hatice", "Zeynep", "Elif", "Merve", "Özlem", "Esra", "Büşra", "Derya", "Selin", "Gamze", "Sibel", "Ebru", "Nur", "Deniz", "Ece", "Gül", "Aslı" };
    private static readonly string[] Soyadlar = { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt", "Özkan", "Şimşek", "Polat", "Korkmaz", "Erdoğan", "Güneş", "Aksoy", "Ateş", "Bulut", "Karaca", "Tekin", "Ünal" };

    /// <summary>
    /// The null-forgiving operator holds because the name arrays are non-empty, and Sec returns
    /// default only for an empty list.
    /// </summary>
    public static string Ad() => Sec(Adlar)!;
    public static string Soyad() => Sec(Soyadlar)!;
    public static string AdSoyad() => $"{Ad()} {Soyad()}";

    // ---- firma / telefon / e-posta ----
    private static readonly string[] FirmaKok = { "Anadolu", "Marmara", "Uludağ", "Ege", "Yeşil", "Güven", "Doğa", "Kardeşler", "Mavi", "Altın", "Yıldız", "Başak", "Çınar", "Akdeniz", "Toros", "Kuzey", "Birlik", "Bereket", "Umut", "Atlas" };
    private static readonly string[] FirmaTur = { "Ticaret Ltd. Şti.", "Gıda San. ve Tic. A.Ş.", "Tarım Ürünleri Ltd. Şti.", "İnşaat Taahhüt Ltd. Şti.", "Lojistik A.Ş.", "Sanayi ve Ticaret Ltd. Şti.", "Pazarlama Ltd. Şti.", "Hizmetleri A.Ş." };

    public static string Firma() => $"{Sec(FirmaKok)} {Sec(FirmaTur)}";
    /// <summary>
    /// Builds an 11-digit mobile number: "05", a two-digit code from the list, then groups of 3, 2
    /// and 2 digits, e.g. 05321234567. The ranges start at 100 and 10, so no group needs zero
    /// padding.
    /// </summary>
    public static string Telefon() => $"05{Sec(new[] { "32", "33", "35", "36", "42", "43", "44", "05", "06", "52", "53", "54" })}{MtRand(100, 999)}{MtRand(10, 99)}{MtRand(10, 99)}";
    public static string SabitTelefon(string alan = "224") => $"0{alan}{MtRand(200, 499)}{MtRand(10, 99)}{MtRand(10, 99)}";
    public static string Eposta(string? ad = null) => $"{Tr.KisaAdYap(ad ?? AdSoyad(), ".")}{MtRand(1, 99)}@{Sec(new[] { "ornek.com", "firma.com.tr", "posta.net" })}";

    // ---- adres: il/ilçe sabit bilgi ----
    private static readonly (string Il, string[] Ilceler)[] Iller =
    [
        ("Bursa", ["Osmangazi", "Nilüfer", "Yıldırım", "İnegöl", "Gemlik", "Mudanya", "Gürsu", "Kestel"]),
        ("İstanbul", ["Kadıköy", "Üsküdar", "Beşiktaş", "Ümraniye", "Pendik"]),
        ("Ankara", ["Çankaya", "Keçiören", "Yenimahalle"]),
        ("İzmir", ["Bornova", "Karşıyaka", "Buca"]),
        ("Antalya", ["Muratpaşa", "Kepez", "Alanya"]),
        ("Konya", ["Selçuklu", "Meram"]),
        ("Mersin", ["Yenişehir", "Tarsus"]),
    ];
    private static readonly string[] Sokaklar = { "Atatürk Cad.", "Cumhuriyet Cad.", "İstiklal Sk.", "Gazi Bulvarı", "Fevzi Çakmak Cad.", "Mimar Sinan Sk.", "Zafer Sk.", "Barış Cad.", "Lale Sk.", "Çamlık Sk." };
    private static readonly string[] Mahalleler = { "Yeni Mah.", "Cumhuriyet Mah.", "Fatih Mah.", "Hürriyet Mah.", "Bahçelievler Mah.", "Esentepe Mah.", "Kültür Mah.", "Sanayi Mah." };

    public static string Il() => Sec(Iller.Select(x => x.Il).ToList())!;
    /// <summary>
    /// An unknown or null il makes FirstOrDefault return the default tuple, whose Ilceler is null.
    /// The districts of the first entry, Bursa, are then used instead.
    /// </summary>
    public static string Ilce(string? il = null) => Sec((Iller.FirstOrDefault(x => x.Il == il).Ilceler ?? Iller[0].Ilceler).ToList())!;
    public static string Adres(string? il = null) => $"{Sec(Mahalleler)} {Sec(Sokaklar)} No:{MtRand(1, 180)} {Ilce(il)}/{il ?? "Bursa"}";

    // ---- tarih / saat (Saat.Simdi, aynı adlı metotla çakışmasın diye tam adla) ----
    public static string Tarih(int enAzGun = -30, int enCokGun = 30)
        => global::ALMERO.Veri.Saat.Simdi.AddDays(MtRand(enAzGun, enCokGun)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// The default upper bound of 0 days keeps the date today or earlier. An hour of 9 and a minute
    /// of 15 give "09:15:00" after the date, and seconds are always 00.
    /// </summary>
    public static string TarihSaat(int enAzGun = -30, int enCokGun = 0)
        => Tarih(enAzGun, enCokGun) + " " + MtRand(8, 18).ToString("00", CultureInfo.InvariantCulture) + ":" + Sec(new[] { 0, 15, 30, 45 }).ToString("00", CultureInfo.InvariantCulture) + ":00";
    public static string Saat(int enAz = 8, int enCok = 18)
        => MtRand(enAz, enCok).ToString("00", CultureInfo.InvariantCulture) + ":" + Sec(new[] { 0, 15, 30, 45 }).ToString("00", CultureInfo.InvariantCulture);

    // ---- TR doğrulamalı alanlar ----

    /// <summary>11 haneli, doğruluk kuralı geçen TC kimlik no.</summary>
    public static string Tckn()
    {
        var h = new List<long> { MtRand(1, 9) };
        for (int i = 1; i < 9; i++) h.Add(MtRand(0, 9));
        long tekler = h[0] + h[2] + h[4] + h[6] + h[8], ciftler = h[1] + h[3] + h[5] + h[7];
        // Adding 10 before the second modulo keeps the digit non-negative when ciftler exceeds
        // tekler*7. For digits 1 to 9 the sums are 25 and 20, and 25*7-20 = 155 gives a tenth
        // digit of 5.
        h.Add(((tekler * 7 - ciftler) % 10 + 10) % 10);
        // The eleventh digit is the sum of the first ten modulo 10. In the example 45+5 = 50 gives
        // 0, so the result is 12345678950.
        h.Add(h.Sum() % 10);
        return string.Concat(h);
    }

    /// <summary>10 haneli, GIB kuralı geçen VKN.</summary>
    public static string Vkn()
    {
        // Nine digits are drawn and a tenth computed, and the whole attempt repeats until
        // Tr.VknGecerli accepts it, so the number of draws per call varies.
        string deger;
        do
        {
            var h = new List<long>();
            for (int i = 0; i < 9; i++) h.Add(MtRand(0, 9));
            long toplam = 0;
            for (int i = 0; i < 9; i++)
            {
                long x = (h[i] + 9 - i) % 10;
                // Non-zero shifted digits are multiplied by 2^(9-i) and reduced modulo 9, with a
                // remainder of 0 replaced by 9. For example, i = 0 with digit 2 gives x = 1, and
                // 512 % 9 = 8.
                if (x != 0) x = (x * (long)Math.Pow(2, 9 - i)) % 9 is var m && m == 0 ? 9 : (x * (long)Math.Pow(2, 9 - i)) % 9;
                toplam += x;
            }
            // The check digit raises the total to a multiple of 10: a total of 43 gives 7, and a
            // total of 40 gives 0.
            deger = string.Concat(h) + (((10 - toplam % 10) % 10)).ToString();
        }
        while (!Tr.VknGecerli(deger));
        return deger;
    }

    /// <summary>Mod-97 geçen TR IBAN.</summary>
    public static string Iban()
    {
        // The bank part is 10..999 left-padded to five digits, and the account part is a literal 0
        // plus 16 random digits, so genel is 22 digits long.
        string banka = MtRand(10, 999).ToString(CultureInfo.InvariantCulture).PadLeft(5, '0'), hesap = "0";
        for (int i = 0; i < 16; i++) hesap += MtRand(0, 9);
        string genel = banka + hesap, dizi = genel + "292700";
        long mod = 0;
        // The 28-digit string does not fit in a long. It is reduced in 7-digit chunks, each
        // prefixed with the previous remainder, so each parse sees at most nine digits.
        for (int i = 0; i < dizi.Length; i += 7)
            mod = long.Parse(mod.ToString(CultureInfo.InvariantCulture) + dizi.Substring(i, Math.Min(7, dizi.Length - i)), CultureInfo.InvariantCulture) % 97;
        // The check digits are 98 minus the remainder, padded to two places. A remainder of 95
        // gives "03", and the result is always 26 characters.
        return "TR" + (98 - mod).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0') + genel;
    }

    /// <summary>Örnek il plakası.</summary>
    public static string Plaka(string il = "16")
    {
        var harf = "ABCDEFGHJKLMNPRSTUVYZ".Select(c => c.ToString()).ToList();
        string onek = string.Empty;
        // Draws one to three letters. Three letters pair with a number in 10..99 and fewer letters
        // with 100..9999, e.g. "16 AB 1234".
        long adet = MtRand(1, 3);
        for (int i = 0; i < adet; i++) onek += Sec(harf)!;
        return $"{il} {onek} {MtRand(adet == 3 ? 10 : 100, adet == 3 ? 99 : 9999)}";
    }

    // ---- metin ----
    private static readonly string[] Cumleler = { "Müşteri ile telefonda görüşüldü, bilgi verildi.", "Teslimat zamanında yapıldı.", "Ödeme planı müşteriyle birlikte belirlendi.", "Bir sonraki ziyarette kontrol edilecek.", "Belgeler eksiksiz teslim alındı.", "Fiyat teklifi e-posta ile iletildi.", "Acil değil, hafta içinde ilgilenilecek.", "Müşteri memnun, tekrar çalışmak istiyor." };
    /// <summary>
    /// The null-forgiving operator holds because Cumleler is non-empty.
    /// </summary>
    public static string Cumle() => Sec(Cumleler)!;
}
