using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ALMERO.Veri;

/// <summary>
/// Otomatik test çalıştırıcısının sonucu — adım adım ne yapıldı, ne oldu.
/// </summary>
public sealed class OzTestSonucu
{
    public TimeSpan Sure { get; internal set; }

    public List<OzTestSatiri> Satirlar { get; } = new();

    /// <summary>
    /// Status strings are matched exactly and case-sensitively.
    /// </summary>
    public int Gecen   => Satirlar.Count(s => s.Durum == "ok");
    public int Uyari   => Satirlar.Count(s => s.Durum == "uyari");
    public int HataSayisi => Satirlar.Count(s => s.Durum == "hata");

    /// <summary>
    /// Warnings never fail the run; only rows with status "hata" do.
    /// </summary>
    public bool Basarili => HataSayisi == 0;

    /// <summary>Komut satırı çıkış kodu — başarılıysa 0.</summary>
    public int CikisKodu => Basarili ? 0 : 1;

    /// <summary>"BAŞARILI · 52 geçti, 0 uyarı, 0 hata · 2.4 sn" gibi tek satırlık özet.</summary>
    public string Ozet => $"{(Basarili ? "BAŞARILI" : "BAŞARISIZ")} · {Gecen} geçti, {Uyari} uyarı, {HataSayisi} hata · {Sure.TotalSeconds.ToString("0.0", Tr.Kultur)} sn";

    /// <summary>
    /// Tam rapor metni. <paramref name="ayrinti"/> kapalıysa yalnız uyarı
    /// ve hatalar dökülür — başarılı adımlar özette sayılı kalır.
    /// </summary>
    public string Metin(bool ayrinti = false)
    {
        var sb = new StringBuilder();
        foreach (var s in Satirlar)
        {
            // Skipped ok rows still count towards the summary line.
            if (!ayrinti && s.Durum == "ok") continue;
            // Any status other than "ok" or "uyari" is labelled [HATA], yet only the exact string
            // "hata" is counted in HataSayisi, so such a row prints as an error without failing
            // the run.
            var etiket = s.Durum switch { "ok" => "[ OK ]", "uyari" => "[UYARI]", _ => "[HATA]" };
            sb.Append(etiket).Append(' ').Append(s.Baslik);
            // Mesaj must not be null here; an empty string means no message.
            if (s.Mesaj.Length > 0) sb.Append(" — ").Append(s.Mesaj);
            sb.AppendLine();
        }
        sb.AppendLine(new string('-', 60));
        sb.AppendLine(Ozet);
        return sb.ToString();
    }

    /// <summary>
    /// Raporu dosyaya yazar — UTF-8, BOM ile.
    /// </summary>
    public void Yaz(string dosya, bool ayrinti = true)
    {
        // GetFullPath turns a bare file name like "rapor.txt" into a path with a directory, so the
        // directory can be created before writing.
        var dizin = Path.GetDirectoryName(Path.GetFullPath(dosya));
        if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
        File.WriteAllText(dosya, Metin(ayrinti), new UTF8Encoding(true));
    }
}

/// <summary>
/// <see cref="OzTest"/> içinden uygulama adımlarını sürebilmek için
/// verilen bağlam.
/// </summary>
public sealed class OzTestBaglami
{
    private readonly OzTest _test;

    internal OzTestBaglami(OzTest test, Uygulama app)
    {
        _test = test;
        App = app;
    }

    public Uygulama App { get; }

    /// <summary>Adımı test çalıştırıcısına devreder.</summary>
    public bool Adim(string baslik, Action fn) => _test.Adim(baslik, fn);

    /// <summary>Sonuç defterine bir satır işler.</summary>
    public void Kaydet(string durum, string baslik, string mesaj = "")
        => _test.Kaydet(durum, baslik, mesaj);
}
