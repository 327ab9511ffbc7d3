/*
 * Tests MimeIleti header encoding, address formatting and whole-message assembly. The Coz helper
 * turns encoded headers back into text, so the checks compare decoded content instead of exact
 * encoded bytes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ALMERO.Veri.Tests;

public class PostaMimeTestleri
{
    /// <summary>
    /// Coz joins the decoded payload of every UTF-8 "B" encoded word and ignores any text between
    /// them, so a folded multi-line header decodes back into one string.
    /// </summary>
    private static string Coz(string baslik) => string.Concat(Regex.Matches(baslik, @"=\?UTF-8\?B\?([^?]*)\?=")
        .Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value))));

    [Fact]
    public void Baslik_AsciiAynenTurkceKodlanirUzunuBolunur()
    {
        // A pure ASCII header is returned unchanged, with no encoding.
        Assert.Equal("Fatura 2024/5", MimeIleti.BaslikKodla("Fatura 2024/5"));
        var konu = "Günlük özet: " + string.Concat(Enumerable.Repeat("şğüİı€ ", 12));
        var kodlu = MimeIleti.BaslikKodla(konu);
        // A long non-ASCII header is folded into several encoded words separated by CRLF plus a
        // space, and each folded piece must be a complete encoded word on its own.
        var satirlar = kodlu.Split("\r\n ");
        Assert.True(satirlar.Length > 1);
        Assert.All(satirlar, s => Assert.Matches(@"^=\?UTF-8\?B\?[A-Za-z0-9+/=]+\?=$", s));
        Assert.Equal(konu, Coz(kodlu));

        // A display name containing a comma is wrapped in double quotes, a non-ASCII name is
        // encoded, and a blank name leaves only the bracketed address.
        Assert.Equal("\"Ali, Veli\" <a@b.com>", MimeIleti.Adres("Ali, Veli", "a@b.com"));
        Assert.Equal("Şahin", Coz(MimeIleti.Adres("Şahin", "s@b.com")));
        Assert.Equal("<s@b.com>", MimeIleti.Adres(" ", "s@b.com"));
    }

    [Fact]
    public void Olustur_KonuVeEkParcasi()
    {
        // Bytes 0 to 199 include non-text values, so the base64 round trip below checks binary
        // content.
        var icerik = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
        var tarih = new DateTimeOffset(2024, 3, 5, 10, 0, 0, TimeSpan.FromHours(3));
        var ileti = MimeIleti.Olustur("rapor@firma.com.tr", "Firma", ["a@b.com", "c@d.com"], "Aylık rapor",
            "<p>Merhaba</p>", "Merhaba", [new PostaEki("rapor.pdf", icerik, "application/pdf")], tarih);

        Assert.StartsWith("Date: Tue, 05 Mar 2024 10:00:00 +0300\r\n", ileti);
        Assert.Contains("\r\nTo: a@b.com, c@d.com\r\n", ileti);
        Assert.Equal("Aylık rapor", Coz(Regex.Match(ileti, "\r\nSubject: (.*)\r\n").Groups[1].Value));
        // Message-ID is 32 lowercase hex characters followed by the sender's domain.
        Assert.Matches(@"\r\nMessage-ID: <[0-9a-f]{32}@firma\.com\.tr>\r\n", ileti);

        var sinir = Regex.Match(ileti, "multipart/mixed; boundary=\"([^\"]+)\"").Groups[1].Value;
        // Splitting on "--" plus the boundary gives four pieces: the headers, the alternative body
        // part, the attachment part, and the closing "--" with CRLF.
        var parcalar = ileti.Split("--" + sinir);
        Assert.Equal(4, parcalar.Length);
        Assert.Contains("multipart/alternative", parcalar[1]);
        Assert.Contains("Content-Type: text/plain; charset=UTF-8", parcalar[1]);
        var ek = parcalar[2];
        Assert.Contains("Content-Type: application/pdf; name=\"rapor.pdf\"\r\n", ek);
        Assert.Contains("Content-Disposition: attachment; filename=\"rapor.pdf\"\r\n", ek);
        var govde = ek[(ek.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..];
        // Each base64 line of the attachment body is at most 76 characters, and joining the lines
        // gives back the original bytes.
        Assert.All(govde.Split("\r\n", StringSplitOptions.RemoveEmptyEntries), s => Assert.True(s.Length <= 76));
        Assert.Equal(icerik, Convert.FromBase64String(govde.Replace("\r\n", "")));
        Assert.Equal("--\r\n", parcalar[3]);

        // Without attachments there is no multipart/mixed wrapper, and an empty sender name leaves
        // a bracket-only From.
        var eksiz = MimeIleti.Olustur("a@b.com", "", ["c@d.com"], "x", "<b>x</b>", "x");
        Assert.DoesNotContain("multipart/mixed", eksiz);
        Assert.Contains("\r\nFrom: <a@b.com>\r\n", eksiz);
    }
}
