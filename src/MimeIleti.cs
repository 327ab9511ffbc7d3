/*
 * Builds a complete email message as one CRLF-terminated string, ready to be sent as raw SMTP
 * DATA. Olustur writes the headers, then a multipart/alternative body holding a plain-text part
 * and an HTML part. When attachments are given, that body is nested as the first part of a
 * multipart/mixed container, followed by one base64 part per attachment. Adres and BaslikKodla
 * make display names and other header text fit for headers, and Parca and Base64Satirlari write
 * every part body as base64 lines. DuzMetin can supply the plain-text argument by stripping tags
 * from the HTML.
 */
namespace ALMERO.Veri;

/// <summary>Bir e-posta ekini tanımlar.</summary>
/// <param name="Ad">Ekin dosya adı.</param>
/// <param name="Icerik">Ham ikili veri.</param>
/// <param name="Tur">Ek parçasında kullanılan İçerik-Türü.</param>
public sealed record PostaEki(string Ad, byte[] Icerik, string Tur = "application/octet-stream");

/// <summary>
/// <see cref="SmtpIstemcisi"/>'in ham olarak gönderdiği MIME iletisini oluşturan kodlayıcı.
/// </summary>
public static class MimeIleti
{
    /// <summary>
    /// MIME iletisini oluşturur; ekler (<paramref name="ekler"/>) bulunuyorsa <c>multipart/mixed</c> altında
    /// <c>multipart/alternative</c> olarak, aksi hâlde doğrudan <c>multipart/alternative</c> olarak sarmalar.
    /// </summary>
    public static string Olustur(
        string gonderen, string gonderenAd,
        IReadOnlyList<string> alicilar,
        string konu, string html, string duzMetin,
        IReadOnlyList<PostaEki>? ekler = null,
        DateTimeOffset? tarih = null)
    {
        // One builder accumulates the whole message, and the helpers append into it in call order,
        // so header, boundary and part lines must be written in exactly this sequence.
        var sb = new System.Text.StringBuilder();
        // The domain is whatever follows the last '@', so "a@b@host" gives "host"; with no '@' it
        // falls back to "localhost". It is used only in Message-ID.
        var alanAdi = gonderen.Contains('@') ? gonderen[(gonderen.LastIndexOf('@') + 1)..] : "localhost";
        // Each boundary is a fixed prefix plus a GUID in "N" form (32 hex digits), so the two
        // boundaries differ. Because '_' and '-' are outside the base64 alphabet, no encoded body
        // line can match a boundary line.
        var sinirMixed = "=_cy_" + Guid.NewGuid().ToString("N");
        var sinirAlt = "=_cy_" + Guid.NewGuid().ToString("N");
        var zaman = tarih ?? DateTimeOffset.Now;

        // Invariant culture keeps the day and month names in English. "zzz" yields an offset such
        // as "+03:00", and removing the colon gives "+0300", the form the Date header uses.
        sb.Append("Date: ").Append(zaman.ToString("ddd, dd MMM yyyy HH:mm:ss ",
                    System.Globalization.CultureInfo.InvariantCulture))
          .Append(zaman.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture).Replace(":", ""))
          .Append("\r\n");
        sb.Append("From: ").Append(Adres(gonderenAd, gonderen)).Append("\r\n");
        // Recipients are joined as given, with ", " between them; no encoding is applied here.
        sb.Append("To: ").Append(string.Join(", ", alicilar)).Append("\r\n");
        sb.Append("Subject: ").Append(BaslikKodla(konu)).Append("\r\n");
        sb.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append('@').Append(alanAdi).Append(">\r\n");
        sb.Append("MIME-Version: 1.0\r\n");

        // Both null and an empty list mean no multipart/mixed wrapper, and the same flag is
        // checked again after the alternative part is closed.
        var ekliMi = ekler is not null && ekler.Count > 0;
        if (ekliMi)
        {
            // The blank line ends the top-level header block, and the first mixed part begins
            // immediately. That part's only header is the alternative Content-Type written next.
            // Without attachments, that Content-Type is itself the top-level header.
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(sinirMixed).Append("\"\r\n\r\n");
            sb.Append("--").Append(sinirMixed).Append("\r\n");
        }
        sb.Append("Content-Type: multipart/alternative; boundary=\"").Append(sinirAlt).Append("\"\r\n\r\n");
        sb.Append("--").Append(sinirAlt).Append("\r\n");
        // Plain text comes first and HTML last, because in multipart/alternative the last part is
        // the preferred one.
        Parca(sb, "text/plain; charset=UTF-8", System.Text.Encoding.UTF8.GetBytes(duzMetin));
        sb.Append("--").Append(sinirAlt).Append("\r\n");
        Parca(sb, "text/html; charset=UTF-8", System.Text.Encoding.UTF8.GetBytes(html));
        sb.Append("--").Append(sinirAlt).Append("--\r\n");

        if (ekliMi)
        {
            foreach (var ek in ekler!)
            {
                // The leading CRLF separates the closed alternative part from the attachment
                // delimiter.
                sb.Append("\r\n--").Append(sinirMixed).Append("\r\n");
                // The name is encoded like a header value, and double quotes are removed so they
                // cannot end the quoted name and filename parameters early.
                var dosyaAdi = BaslikKodla(ek.Ad).Replace("\"", string.Empty);
                sb.Append("Content-Type: ").Append(ek.Tur).Append("; name=\"").Append(dosyaAdi).Append("\"\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"").Append(dosyaAdi).Append("\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                Base64Satirlari(sb, ek.Icerik);
            }
            sb.Append("--").Append(sinirMixed).Append("--\r\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Both text alternatives are carried as base64 of their UTF-8 bytes, so any characters survive
    /// transport.
    /// </summary>
    private static void Parca(System.Text.StringBuilder sb, string tur, byte[] icerik)
    {
        sb.Append("Content-Type: ").Append(tur).Append("\r\n");
        sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
        Base64Satirlari(sb, icerik);
    }

    private static void Base64Satirlari(System.Text.StringBuilder sb, byte[] icerik)
    {
        var b64 = Convert.ToBase64String(icerik);
        // Output is cut into lines of at most 76 characters. For example, 100 bytes become 136
        // characters, written as lines of 76 and 60. Empty content writes no line at all.
        for (var i = 0; i < b64.Length; i += 76)
            sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
    }

    /// <summary>
    /// A blank or whitespace name gives just "&lt;address&gt;", and a non-ASCII name becomes
    /// encoded words. An ASCII name that contains a special character such as ',' is wrapped in
    /// quotes with any inner quotes removed, so "Doe, J" becomes "\"Doe, J\" &lt;address&gt;".
    /// </summary>
    public static string Adres(string ad, string adres)
    {
        if (string.IsNullOrWhiteSpace(ad)) return "<" + adres + ">";
        var adKodlu = BaslikKodla(ad.Trim());
        if (adKodlu == ad.Trim() && ad.IndexOfAny(new[] { ',', ';', '"', '<', '>', '(', ')', '@', ':' }) >= 0)
            adKodlu = "\"" + ad.Replace("\"", string.Empty).Trim() + "\"";
        return adKodlu + " <" + adres + ">";
    }

    public static string BaslikKodla(string metin)
    {
        // Printable ASCII from space to '~' passes through unchanged, and so does an empty string.
        if (metin.All(c => c is >= ' ' and <= '~')) return metin;   // saf ASCII başlık

        var parcalar = new List<string>();
        var sb = new System.Text.StringBuilder();
        // Iterating by rune keeps surrogate pairs together inside one chunk.
        foreach (var rune in metin.EnumerateRunes())
        {
            // A chunk is closed before it would exceed 42 UTF-8 bytes. Those 42 bytes give 56
            // base64 characters, plus 12 for the "=?UTF-8?B?" and "?=" markers, which makes 68 and
            // stays under the 75-character encoded-word limit. For example, 22 two-byte letters
            // split into 21 and 1.
            if (System.Text.Encoding.UTF8.GetByteCount(sb + rune.ToString()) > 42)
            {
                parcalar.Add(sb.ToString());
                sb.Clear();
            }
            sb.Append(rune);
        }
        if (sb.Length > 0) parcalar.Add(sb.ToString());
        // Chunks are folded onto continuation lines with CRLF followed by a space.
        return string.Join("\r\n ", parcalar.Select(p =>
            "=?UTF-8?B?" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(p)) + "?="));
    }

    /// <summary>Basit düz metin alternatifini (<c>multipart/alternative</c>'in yalnız-metin parçasını) HTML'den türetir.</summary>
    public static string DuzMetin(string html)
    {
        // <br>, </p> and </tr> become newlines before other tags are stripped, so text from
        // separate lines or rows does not run together. Only these exact lowercase spellings are
        // matched.
        var metin = System.Text.RegularExpressions.Regex.Replace(
            html.Replace("<br>", "\n").Replace("</p>", "\n").Replace("</tr>", "\n"),
            "<[^>]+>", string.Empty);
        // Entities are decoded after tag removal, so a decoded "&lt;" is kept as text instead of
        // being stripped as a tag.
        return System.Net.WebUtility.HtmlDecode(metin).Trim();
    }
}
