using System.Globalization;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary>
/// Alan kuralları: girdinin saklanan biçime çevrilmesi, doğrulama, gösterim, maskeleme ve
/// öz-sınama için örnek değer.
/// </summary>
public static class Alan
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sayısal alan tipleri.</summary>
    public static readonly string[] SAYISAL = { "sayi", "para", "ondalik", "yuzde" };

    /// <summary>Gizli alanın yerine yazılan işaret; sıradan girdide bulunmaz.</summary>
    private const string MASKE = "••••••";

    private static readonly Regex SaatDesen = new(@"^([01]?[0-9]|2[0-3])[:.]([0-5][0-9])(?::[0-5][0-9])?$");
    private static readonly Regex EpostaDesen = new(
        @"^(?!\.)(?!.*\.\.)[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+(?<!\.)@(?:[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$");

    /// <summary>Alanın soyut kolon tipi (<see cref="Dalmenia.SqlTipi"/>'nin girdisi).</summary>
    public static string SoyutTip(AlanTanim a) => a.Tip switch
    {
        "sayi" or "iliski" or "kullanici" => "tam",
        "evethayir" => "mantik",
        "para" => "para",
        "ondalik" or "yuzde" => "ondalik",
        "uzunmetin" or "coklusecim" => "uzun",
        "tarih" => "tarih",
        "tarihsaat" => "tarihsaat",
        _ => "metin",
    };

    /// <summary>
    /// Form ya da dosya girdisini saklanan biçime çevirir. Boş metin null olur; çözülemeyen girdi
    /// olduğu gibi kalır ki <see cref="Dogrula"/> bildirsin.
    /// </summary>
    public static object? GirdidenAl(AlanTanim a, object? d)
    {
        if (d is null or DBNull || (d is string bos && bos.Trim().Length == 0)) return null;
        if (d is string s) d = s.Trim();
        switch (a.Tip)
        {
            case "sayi" or "iliski" or "kullanici":
                // A whole number is stored as long; a fraction or an overflow keeps its decimal so
                // that Dogrula reports it.
                if (Tr.SayiCoz(d) is not { } t) return d;
                return t == decimal.Truncate(t) && t >= long.MinValue && t <= long.MaxValue ? (object)(long)t : t;
            case "para" or "ondalik" or "yuzde":
                return Tr.SayiCoz(d) ?? d;
            case "evethayir":
                return d is string e
                    ? (Tr.TrKucuk(e) is "0" or "false" or "hayır" or "hayir" or "off" ? 0L : 1L)
                    : (Cevir.Bool(d) ? 1L : 0L);
            case "tarih":
                return Cevir.Tarih(d) is { } tarih ? tarih.ToString("yyyy-MM-dd", Inv) : d;
            case "tarihsaat":
                return Cevir.Tarih(d) is { } ts ? ts.ToString("yyyy-MM-dd HH:mm:ss", Inv) : d;
            case "saat":
                return d is DateTime dt ? dt.ToString("HH:mm", Inv) : SaatCoz(Cevir.Metin(d)) ?? d;
            case "coklusecim":
                // A list and comma text both become "a,b"; Metin joins a list with commas.
                var parcalar = Cevir.Metin(d).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0);
                var birlesik = string.Join(",", parcalar);
                return birlesik.Length == 0 ? null : birlesik;
            case "telefon":
                return TelefonCoz(Cevir.Metin(d));
            default:
                return d;
        }
    }

    /// <summary>
    /// Bir kancanın döndürdüğü değeri tipine çevirir. Kanca C# kodu olduğundan sayısal metin
    /// sabit kültürle okunur ("1.5" = 1,5); gerisi <see cref="GirdidenAl"/> gibidir.
    /// </summary>
    public static object? TurNormallestir(AlanTanim a, object? d) =>
        GirdidenAl(a, a.Sayisal && d is string s && Cevir.SayisalMi(s) ? Cevir.Ondalik(s) : d);

    /// <summary>Saklanacak değeri alan kurallarına göre denetler: geçerliyse null, değilse Türkçe mesaj.</summary>
    public static string? Dogrula(AlanTanim a, object? d)
    {
        if (Cevir.NullVeyaBos(d)) return null;
        var m = Cevir.Metin(d);
        switch (a.Tip)
        {
            case "sayi" or "para" or "ondalik" or "yuzde":
                if (Tr.SayiCoz(d) is not { } n) return "Geçerli bir sayı girin.";
                if (a.Tip == "sayi" && n != decimal.Truncate(n)) return "Tam sayı girin.";
                if (a.Min is { } min && n < min) return $"En az {Tr.SayiKisa(min)} olmalıdır.";
                if (a.Max is { } max && n > max) return $"En fazla {Tr.SayiKisa(max)} olabilir.";
                break;
            case "iliski":
                if (!Cevir.TamTuruMu(d)) return "Geçerli bir kayıt seçin.";
                break;
            case "kullanici":
                if (!Cevir.TamTuruMu(d)) return "Geçerli bir kullanıcı seçin.";
                break;
            case "tarih":
                if (Tr.TarihCoz(m) == null) return "Geçerli bir tarih girin (gg.aa.yyyy).";
                break;
            case "tarihsaat":
                if (Tr.TarihCoz(m) == null) return "Geçerli bir tarih ve saat girin.";
                break;
            case "saat":
                if (SaatCoz(m) == null) return "Geçerli bir saat girin (ss:dd).";
                break;
            case "eposta":
                if (!EpostaGecerli(m)) return "Geçerli bir e-posta girin.";
                break;
            case "telefon":
                if (!Regex.IsMatch(m, @"^(0[0-9]{10}|\+[0-9]{8,15})$")) return "Geçerli bir telefon numarası girin.";
                break;
            case "tckn":
                if (!Tr.TcknGecerli(m)) return "Geçerli bir T.C. kimlik numarası girin.";
                break;
            case "vkn":
                if (!Tr.VknGecerli(m)) return "Geçerli bir vergi kimlik numarası girin.";
                break;
            case "vkn_tckn":
                if (!Tr.VknGecerli(m) && !Tr.TcknGecerli(m)) return "Geçerli bir vergi ya da T.C. kimlik numarası girin.";
                break;
            case "secim":
                if (a.Secenekler is { Count: > 0 } s && !s.ContainsKey(m)) return "Listede olmayan bir seçenek girildi.";
                break;
            case "coklusecim":
                if (a.Secenekler is { Count: > 0 } cs && m.Split(',').Any(p => !cs.ContainsKey(p.Trim()))) return "Listede olmayan bir seçenek girildi.";
                break;
            case "dosya" or "resim":
                if (a.Uzantilar is { Count: > 0 } uz)
                {
                    var uzanti = Path.GetExtension(m).TrimStart('.');
                    if (!uz.Any(u => string.Equals(u.Trim().TrimStart('.'), uzanti, StringComparison.OrdinalIgnoreCase)))
                        return "İzin verilen dosya türleri: " + string.Join(", ", uz) + ".";
                }
                break;
        }
        if (!a.Sayisal)
        {
            var uzunluk = Tr.KarakterSayisi(m);
            if (a.Uzunluk is { } enCok && uzunluk > enCok) return $"En fazla {enCok} karakter olabilir.";
            if (a.EnAz is { } enAz && uzunluk < enAz) return $"En az {enAz} karakter olmalıdır.";
        }
        if (!string.IsNullOrEmpty(a.Desen) && !PhpRegex.Eslesir(a.Desen, m)) return a.DesenMesaji ?? "Değer beklenen biçimde değil.";
        return null;
    }

    /// <summary>
    /// Değerin ekranda görünen metni; boş değer boş metin. <paramref name="app"/> verilmişse
    /// kullanıcının göremediği alan maskelenir, ilişki ve kullanıcı adları çözülür.
    /// </summary>
    public static string Goster(AlanTanim a, object? d, Uygulama? app = null, Kayit? kayit = null)
    {
        if (Cevir.NullVeyaBos(d)) return string.Empty;
        if (app != null && !app.Kimlik.AlaniGorur(a)) return Maskele(a, d);
        var m = Cevir.Metin(d);
        switch (a.Tip)
        {
            case "sayi" or "para" or "ondalik" or "yuzde":
                if (!Cevir.SayisalMi(d)) return m;
                var s = Tr.SayiBicim(d, a.EtkinBasamak);
                // The group separator is "." and the decimal one ",", so dropping the dots removes
                // only the grouping.
                if (!a.BinlikAyrac) s = s.Replace(".", string.Empty);
                if (a.Tip == "para") s = SimgeEkle(s, ParaSimgesi(a, kayit));
                else if (a.Tip == "yuzde") s = "%" + s;
                return string.IsNullOrEmpty(a.Birim) ? s : s + " " + a.Birim;
            case "evethayir":
                return Cevir.Bool(d) ? "Evet" : "Hayır";
            case "tarih":
                return Tr.TarihBicim(d);
            case "tarihsaat":
                return Tr.TarihSaatBicim(d);
            case "secim":
                return Etiket(a, m);
            case "coklusecim":
                return string.Join(", ", m.Split(',').Select(p => Etiket(a, p.Trim())));
            case "iliski":
                return app != null && a.Varlik != null && Cevir.SayisalMi(d) ? app.GorunumAdi(a.Varlik, Cevir.Tam(d)) : m;
            case "kullanici":
                return app != null && Cevir.SayisalMi(d) ? app.KullaniciAdi(Cevir.Tam(d)) : m;
            case "telefon":
                return Tr.TelefonBicim(m);
            case "dosya" or "resim":
                return m[(m.LastIndexOfAny(['/', '\\']) + 1)..];
            default:
                return m;
        }
    }

    /// <summary>Gizli alanın gösterimi; boş değer boş kalır.</summary>
    public static string Maskele(AlanTanim a, object? d) => Cevir.NullVeyaBos(d) ? string.Empty : MASKE;

    /// <summary>Değer <see cref="Maskele"/>'nin ürettiği işaret mi (form maskeli değeri geri gönderdiğinde).</summary>
    public static bool MaskeliMi(object? d) => Cevir.Metin(d).Trim() == MASKE;

    /// <summary>Para alanının simgesi: kayıttaki döviz alanı doluysa onun simgesi, değilse alanın simgesi ya da ₺.</summary>
    public static string ParaSimgesi(AlanTanim a, Kayit? kayit) =>
        a.DovizAlani != null && kayit != null && !Cevir.NullVeyaBos(kayit[a.DovizAlani])
            ? Tr.DovizSimgesi(Cevir.Metin(kayit[a.DovizAlani]))
            : a.Simge ?? "₺";

    /// <summary>Tarih metnini "yyyy-MM-dd" biçimine çevirir; çözülemezse null.</summary>
    public static string? TarihCoz(string? metin) => Tr.TarihCoz(metin)?.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Telefonu saklanan biçime getirir: yurt içi "0XXXXXXXXXX", yurt dışı "+" ve rakamlar;
    /// tanınmayan girdi kırpılmış haliyle döner.
    /// </summary>
    public static string TelefonCoz(string tel)
    {
        var t = tel.Trim();
        var s = Regex.Replace(t, "[^0-9]", string.Empty);
        var yurtDisi = t.StartsWith('+') || s.StartsWith("00", StringComparison.Ordinal);
        if (yurtDisi) s = s.TrimStart('0');
        if (s.Length == 12 && s.StartsWith("90", StringComparison.Ordinal)) return "0" + s[2..];
        if (yurtDisi) return s.Length is >= 8 and <= 15 ? "+" + s : t;
        if (s.Length == 10 && s[0] != '0') return "0" + s;
        return s.Length == 11 && s[0] == '0' ? s : t;
    }

    /// <summary>E-posta adresi biçimce geçerli mi.</summary>
    public static bool EpostaGecerli(string? eposta) => !string.IsNullOrEmpty(eposta) && EpostaDesen.IsMatch(eposta);

    /// <summary>
    /// Öz-sınama için tipine uygun geçerli örnek değer. Sistemin doldurduğu alanlar (otomatik no,
    /// dosya, resim) ve hedefi boş ilişki için null.
    /// </summary>
    public static object? OrnekDeger(AlanTanim a, Uygulama app, int sira)
    {
        switch (a.Tip)
        {
            case "otomatik_no" or "dosya" or "resim": return null;
            case "sayi": return (long)decimal.Ceiling(Sinirla(a, sira));
            case "para": return Sinirla(a, 100m);
            case "ondalik": return Sinirla(a, 1.5m);
            case "yuzde": return Sinirla(a, 10m);
            case "evethayir": return true;
            case "tarih": return Tr.Bugun();
            case "tarihsaat": return Tr.Simdi();
            case "saat": return "09:00";
            case "secim" or "coklusecim": return a.Secenekler?.Keys.FirstOrDefault();
            case "iliski": return a.Varlik == null ? null : app.Listele(a.Varlik, null, null, 1).FirstOrDefault()?.Id;
            case "kullanici": return app.Kimlik.KullaniciId;
            case "uzunmetin": return Demo.Cumle();
            case "eposta": return Demo.Eposta();
            case "telefon": return Demo.Telefon();
            case "tckn": return Demo.Tckn();
            case "vkn" or "vkn_tckn": return Demo.Vkn();
            case "plaka": return Demo.Plaka();
            default:
                var metin = a.Etiket.Length > 0 ? a.Etiket : "Örnek";
                if (a.EnAz is { } enAz && Tr.KarakterSayisi(metin) < enAz) metin = metin.PadRight(enAz, 'x');
                return a.Uzunluk is { } enCok ? Tr.AltMetin(metin, 0, enCok) : metin;
        }
    }

    /// <summary>"9:30", "09.30", "09:30:00" → "09:30"; geçersizse null.</summary>
    private static string? SaatCoz(string metin) =>
        SaatDesen.Match(metin.Trim()) is { Success: true } s
            ? int.Parse(s.Groups[1].Value, Inv).ToString("00", Inv) + ":" + s.Groups[2].Value
            : null;

    private static decimal Sinirla(AlanTanim a, decimal deger) => Math.Min(Math.Max(deger, a.Min ?? deger), a.Max ?? decimal.MaxValue);

    private static string SimgeEkle(string metin, string simge) => simge.Length > 0 ? metin + " " + simge : metin;

    private static string Etiket(AlanTanim a, string anahtar) =>
        a.Secenekler != null && a.Secenekler.TryGetValue(anahtar, out var etiket) ? etiket : anahtar;
}
