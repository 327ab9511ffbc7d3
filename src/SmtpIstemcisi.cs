/*
 * Delivers a prebuilt MIME message over a hand-driven, synchronous SMTP session on a TcpClient.
 * Gonder connects and sets up TLS, either at once ("ssl") or after STARTTLS ("tls"). It then runs
 * EHLO, optional AUTH, MAIL FROM, RCPT TO for each recipient, DATA with dot-stuffing, and QUIT.
 * Each command goes out through Yaz and each reply comes back through Oku, which reads lines with
 * SatirOku. Bekle turns an unexpected reply code into an SmtpHatasi of the given kind. The stream
 * variable is replaced whenever TLS wraps it, and the last one is disposed at the end.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace ALMERO.Veri;

/// <summary>Ham SMTP istemcisi.</summary>
public static class SmtpIstemcisi
{
    /// <summary>
    /// Bir MIME iletisini SMTP ile gönderir. Bağlantı sırasında veya bir SMTP
    /// oturum adımında başarısızlık olursa sınıflandırılmış bir <see cref="SmtpHatasi"/> atar;
    /// arayüz böylece Türkçe nedeni gösterebilir.
    /// </summary>
    /// <param name="ayarlar">Taşıma ayarları.</param>
    /// <param name="gonderen">Gönderen adresi.</param>
    /// <param name="alicilar">Alıcı adresleri.</param>
    /// <param name="mime">Gönderilecek MIME iletisi.</param>
    public static void Gonder(SmtpAyarlari ayarlar, string gonderen, IReadOnlyList<string> alicilar, string mime)
    {
        // There is a floor of 3 seconds, so 0 or a negative setting becomes 3 s and 30 stays 30 s.
        // The same span limits the connect and each later read or write.
        var sure = TimeSpan.FromSeconds(Math.Max(3, ayarlar.ZamanAsimiSaniye));

        using var istemci = new TcpClient();
        try
        {
            // Cancellation when the span elapses surfaces as OperationCanceledException, which is
            // reported as a timeout.
            using var cts = new CancellationTokenSource(sure);
            istemci.ConnectAsync(ayarlar.Sunucu.Trim(), ayarlar.Port, cts.Token)
                   .AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException ex)
        {
            throw new SmtpHatasi(SmtpHataTuru.ZamanAsimi,
                "Connection timed out: " + ayarlar.Sunucu + ":" + ayarlar.Port, null, ex);
        }
        catch (SocketException ex)
        {
            // Name-lookup failures, a refused connection and a socket timeout each get their own
            // kind, and any other socket error is a general connection failure.
            var tur = ex.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => SmtpHataTuru.AdCozumleme,
                SocketError.ConnectionRefused => SmtpHataTuru.BaglantiReddedildi,
                SocketError.TimedOut => SmtpHataTuru.ZamanAsimi,
                _ => SmtpHataTuru.Baglanti
            };
            throw new SmtpHatasi(tur, "Could not connect to SMTP host: " + ex.Message, null, ex);
        }

        Stream akis = istemci.GetStream();
        // These timeouts govern the blocking reads and writes used below. An expired read arrives
        // as an IOException wrapping a TimedOut SocketException, which the first IOException
        // handler catches.
        istemci.ReceiveTimeout = (int)sure.TotalMilliseconds;
        istemci.SendTimeout = (int)sure.TotalMilliseconds;

        // The EHLO name is the configured Hostname if set, otherwise the sender's domain after the
        // last '@', otherwise the machine name.
        var ad = ayarlar.Hostname
                 ?? (gonderen.Contains('@')
                        ? gonderen[(gonderen.LastIndexOf('@') + 1)..]
                        : Environment.MachineName);

        try
        {
            // With implicit TLS the handshake happens before anything is read, so the greeting
            // already arrives encrypted.
            if (ayarlar.Guvenlik == "ssl")
                akis = TlsBaslat(akis, ayarlar);                         // örtük SSL/TLS portu

            Bekle(akis, 220, SmtpHataTuru.Protokol);                     // karşılama
            var yetenek = Ehlo(akis, ad);

            if (ayarlar.Guvenlik == "tls")
            {
                // Capability lines no longer carry their reply code, so "STARTTLS" is matched at
                // the start of a line. After a HELO fallback the list is empty, so this always
                // throws.
                if (!yetenek.Any(y => y.StartsWith("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                    throw new SmtpHatasi(SmtpHataTuru.Protokol, "SMTP server does not support STARTTLS.");
                Yaz(akis, "STARTTLS");
                Bekle(akis, 220, SmtpHataTuru.Protokol);
                akis = TlsBaslat(akis, ayarlar);                         // TLS'yi başlat (STARTTLS)
                // After STARTTLS the session starts over, and the capability list, including the
                // AUTH methods, must be read again.
                yetenek = Ehlo(akis, ad);                                // EHLO tekrar (TLS sonrası)
            }

            // Authentication happens only when the trimmed user name is non-empty. The password is
            // sent untrimmed.
            if (ayarlar.Kullanici.Trim().Length > 0)
                KimlikDogrula(akis, yetenek, ayarlar.Kullanici.Trim(), ayarlar.Sifre);

            Yaz(akis, "MAIL FROM:<" + gonderen + ">");
            Bekle(akis, 250, SmtpHataTuru.Gonderen, "MAIL FROM command failed / From address failed");

            foreach (var alici in alicilar)
            {
                Yaz(akis, "RCPT TO:<" + alici + ">");
                var (kod, satir) = Oku(akis);
                // 251 (user not local, will forward) counts as accepted. Any other code aborts the
                // whole send and names the failing recipient.
                if (kod is not (250 or 251))
                    throw new SmtpHatasi(SmtpHataTuru.Alici, "All recipients failed: " + alici + " — " + satir, kod);
            }

            Yaz(akis, "DATA");
            Bekle(akis, 354, SmtpHataTuru.Veri, "DATA not accepted");

            // SMTP veri modunda satır başındaki '.' gövde sonu sayıldığından iki kez yazılır.
            var govde = new StringBuilder();
            // CRLF is first turned into LF so that every line, including one that ended with a
            // bare LF, is sent with exactly one CRLF. A line starting with '.' gets another dot,
            // so "a\r\n.b" is sent as "a\r\n..b\r\n.\r\n".
            foreach (var satir in mime.Replace("\r\n", "\n").Split('\n'))
                govde.Append(satir.StartsWith('.') ? "." + satir : satir).Append("\r\n");
            govde.Append(".\r\n");

            // The body is written directly rather than through Yaz, because Yaz would strip its
            // line breaks.
            var baytlar = Encoding.UTF8.GetBytes(govde.ToString());
            akis.Write(baytlar, 0, baytlar.Length);
            akis.Flush();
            // A 250 after the terminating dot means the server has taken the message for delivery.
            Bekle(akis, 250, SmtpHataTuru.Veri, "DATA not accepted");   // kuyruklanma onayı

            // Once the message is accepted, a failed QUIT or a failed read of its reply is
            // ignored. Only IOException is swallowed.
            try { Yaz(akis, "QUIT"); Oku(akis); } catch (IOException) { /* kuyruklama sonrası son selamlama önemli değildir */ }
        }
        catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
        {
            // A read or write that ran past the socket timeout.
            throw new SmtpHatasi(SmtpHataTuru.ZamanAsimi, "SMTP connection timed out.", null, ex);
        }
        catch (IOException ex)
        {
            // Any other I/O failure, including the server closing the connection, which Oku
            // reports as an IOException.
            throw new SmtpHatasi(SmtpHataTuru.Baglanti, "SMTP connection error: " + ex.Message, null, ex);
        }
        finally
        {
            // This disposes the outermost stream. When it is an SslStream, that also closes the
            // network stream beneath it.
            akis.Dispose();
        }
    }

    private static Stream TlsBaslat(Stream akis, SmtpAyarlari ayarlar)
    {
        // leaveInnerStreamOpen is false, so disposing the TLS stream closes the network stream
        // too.
        var ssl = new SslStream(akis, leaveInnerStreamOpen: false);
        try
        {
            // A null callback keeps default certificate validation against TargetHost. When
            // SslDogrula is false, the callback accepts every certificate.
            ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = ayarlar.Sunucu.Trim(),
                RemoteCertificateValidationCallback =
                    ayarlar.SslDogrula ? null : (_, _, _, _) => true   // "Doğrulamayı atla" son çaredir
            });
        }
        catch (AuthenticationException ex)
        {
            // Only AuthenticationException is classed as a certificate problem. An IOException
            // during the handshake reaches the caller's IOException handlers.
            throw new SmtpHatasi(SmtpHataTuru.Sertifika,
                "TLS/SSL certificate verification failed: " + ex.Message, null, ex);
        }
        return ssl;
    }

    private static List<string> Ehlo(Stream akis, string ad)
    {
        Yaz(akis, "EHLO " + ad);
        var (kod, satirlar) = Oku(akis);
        // Any reply other than 250 falls back to HELO and returns an empty capability list. With
        // that list, "tls" mode fails and authentication uses PLAIN.
        if (kod != 250)                                                  // eski biçim olarak HELO'ya düşer
        {
            Yaz(akis, "HELO " + ad);
            Bekle(akis, 250, SmtpHataTuru.Protokol);
            return new List<string>();
        }
        // The first entry is the server's greeting text after 250, and the rest are capability
        // keywords with their arguments.
        return satirlar.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    private static void KimlikDogrula(Stream akis, List<string> yetenek, string kullanici, string sifre)
    {
        // Takes the first AUTH line, or an empty string when none is advertised.
        var auth = yetenek.FirstOrDefault(
            y => y.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

        // LOGIN is chosen only when LOGIN is listed and PLAIN is not, so "AUTH LOGIN" uses LOGIN
        // while "AUTH PLAIN LOGIN" or no AUTH line uses PLAIN.
        if (auth.Contains("LOGIN", StringComparison.OrdinalIgnoreCase) &&
            !auth.Contains("PLAIN", StringComparison.OrdinalIgnoreCase))
        {
            // LOGIN expects two 334 prompts, answered with the base64 user name and password, and
            // then 235.
            Yaz(akis, "AUTH LOGIN");
            Bekle(akis, 334, SmtpHataTuru.KimlikDogrulama, "Could not authenticate");
            Yaz(akis, Convert.ToBase64String(Encoding.UTF8.GetBytes(kullanici)));
            Bekle(akis, 334, SmtpHataTuru.KimlikDogrulama, "Could not authenticate");
            Yaz(akis, Convert.ToBase64String(Encoding.UTF8.GetBytes(sifre)));
            Bekle(akis, 235, SmtpHataTuru.KimlikDogrulama, "Could not authenticate");
        }
        else
        {
            // The PLAIN initial response is base64 of NUL, user, NUL, password, which leaves the
            // authorization identity empty.
            Yaz(akis, "AUTH PLAIN " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes("\0" + kullanici + "\0" + sifre)));
            Bekle(akis, 235, SmtpHataTuru.KimlikDogrulama, "Could not authenticate");
        }
    }

    private static void Yaz(Stream akis, string satir)
    {
        // Embedded CR and LF are removed, so each call sends exactly one command line ended by a
        // single CRLF.
        var baytlar = Encoding.UTF8.GetBytes(satir.Replace("\r", string.Empty).Replace("\n", string.Empty) + "\r\n");
        akis.Write(baytlar, 0, baytlar.Length);
        akis.Flush();
    }

    private static void Bekle(Stream akis, int beklenen, SmtpHataTuru tur, string ingilizce = null!)
    {
        var (kod, satir) = Oku(akis);
        // Any code other than the expected one throws. The message is the given text, or
        // "Unexpected SMTP reply" when none was given, followed by the code and the reply text.
        if (kod != beklenen)
            throw new SmtpHatasi(tur, (ingilizce ?? "Unexpected SMTP reply") + ": " + kod + " " + satir, kod);
    }

    /// <summary>Bir SMTP yanıtını okur (çok satırlı <c>250-...</c> dizisini sonuna kadar tüketir).</summary>
    private static (int kod, string mesaj) Oku(Stream akis)
    {
        var mesajlar = new List<string>();
        int kod = 0;
        string satir;
        do
        {
            satir = SatirOku(akis) ?? throw new IOException("SMTP connection closed.");
            // NumberStyles.None rejects signs and spaces. A line without a numeric prefix leaves
            // kod at 0 or at the previous line's value.
            if (satir.Length >= 3 && int.TryParse(satir.AsSpan(0, 3),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var k))
                kod = k;
            // Keeps only the text after "250-" or "250 ", and a bare "250" adds an empty entry.
            // For example, "250-host", "250-STARTTLS", "250 AUTH PLAIN" give (250,
            // "host\nSTARTTLS\nAUTH PLAIN").
            mesajlar.Add(satir.Length > 4 ? satir[4..] : string.Empty);
        } while (satir.Length >= 4 && satir[3] == '-');   // çok satırlı yanıt: "250-", son satırda "250 "/"250"
        return (kod, string.Join("\n", mesajlar));
    }

    /// <summary>Bir satırı okur (<c>CR</c> karakterlerini atlar; EOF'ta <c>null</c> döner).</summary>
    private static string SatirOku(Stream akis)
    {
        // Reading one byte at a time takes nothing past the current line, so no bytes of the next
        // reply, or of the TLS handshake after STARTTLS, are consumed early.
        var tampon = new List<byte>(128);
        while (true)
        {
            var b = akis.ReadByte();
            // At end of stream a partial line is returned as is, and the next call then returns
            // null.
            if (b < 0)
                return tampon.Count == 0 ? null! : Encoding.UTF8.GetString(tampon.ToArray());
            if (b == '\n') break;
            if (b != '\r')
                tampon.Add((byte)b);
            // A line longer than 8192 bytes is cut, and its remaining bytes are read as the next
            // line.
            if (tampon.Count > 8192)                                     // savunmacı üst sınır
                break;
        }
        return Encoding.UTF8.GetString(tampon.ToArray());
    }
}
