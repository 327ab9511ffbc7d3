/*
 * Runs a loopback SMTP server for tests. The constructor starts a listener on a free port and a
 * background accept loop; each connection runs Oturum on its own task, which reads command lines,
 * sends fixed replies, and queues the finished DATA content in Iletiler. Kullanici, Sifre and
 * ReddedilenAlici are read while each command is handled, so a test can change them before it
 * sends. Dispose stops the listener, which makes the pending accept throw and ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ALMERO.Veri.Tests;

/// <summary>
/// Testler için 127.0.0.1'de küçük SMTP sunucusu: gelen iletileri kaydeder. AUTH yöntemleri, bir
/// alıcının reddi, STARTTLS (sertifika verilirse) ve baştan TLS (ssl) ayarlanabilir.
/// </summary>
public sealed class SmtpDinleyici : IDisposable
{
    /// <summary>
    /// Yontem is the AUTH mechanism last used on the connection, or null if the client never
    /// authenticated.
    /// </summary>
    public sealed record Ileti(string Gonderen, List<string> Alicilar, string Veri, string? Yontem);

    /// <summary>
    /// Port 0 lets the operating system choose a free port; Port reads back the one it picked.
    /// </summary>
    private readonly TcpListener _dinleyici = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2? _sertifika;
    private readonly bool _ssl;
    /// <summary>
    /// The accept loop and the test thread both use this counter, so it is increased with
    /// Interlocked and read with Volatile.
    /// </summary>
    private int _baglanti;

    /// <param name="auth">EHLO'da duyurulan AUTH yöntemleri ("PLAIN LOGIN", "LOGIN"); null: AUTH yok.</param>
    public SmtpDinleyici(string? auth = null, X509Certificate2? sertifika = null, bool ssl = false)
    {
        Auth = auth;
        _sertifika = sertifika;
        _ssl = ssl;
        _dinleyici.Start();
        _ = Task.Run(Dongu);
    }

    public int Port => ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
    public string? Auth { get; }
    public string Kullanici { get; set; } = "posta@firma.test";
    public string Sifre { get; set; } = "Dogru.Parola1";
    public string? ReddedilenAlici { get; set; }
    public int Baglanti => Volatile.Read(ref _baglanti);
    public ConcurrentQueue<Ileti> Iletiler { get; } = new();

    public void Dispose() => _dinleyici.Stop();

    private async Task Dongu()
    {
        while (true)
        {
            TcpClient c;
            // Once Dispose stops the listener the accept throws, and the loop ends quietly.
            try { c = await _dinleyici.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            Interlocked.Increment(ref _baglanti);
            // Each client runs on its own task so a slow session does not hold up further accepts.
            _ = Task.Run(() =>
            {
                using (c)
                {
                    try { Oturum(c.GetStream()); }
                    catch (Exception) { } // istemcinin kestiği el sıkışma / bağlantı
                }
            });
        }
    }

    private Stream Tls(Stream akis)
    {
        var ssl = new SslStream(akis);
        // The server side of the handshake uses the certificate given to the constructor.
        ssl.AuthenticateAsServer(_sertifika!);
        return ssl;
    }

    /// <summary>
    /// Returns a line reader and a writer that adds CRLF, encodes in UTF-8 without a BOM and
    /// flushes, so each reply reaches the client before the next read; a wrapped stream needs a new
    /// pair because the reader buffers the old stream.
    /// </summary>
    private static (Func<string?> Oku, Action<string> Yaz) Ac(Stream akis)
    {
        var r = new StreamReader(akis, new UTF8Encoding(false));
        return (r.ReadLine, s =>
        {
            var b = Encoding.UTF8.GetBytes(s + "\r\n");
            akis.Write(b);
            akis.Flush();
        });
    }

    /// <summary>
    /// Takes the text between the first '&lt;' and the last '&gt;', so "MAIL FROM:&lt;x@y&gt;"
    /// gives "x@y".
    /// </summary>
    private static string Adres(string satir) => satir[(satir.IndexOf('<') + 1)..satir.LastIndexOf('>')];

    private static string Coz(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64));

    private void Oturum(Stream akis)
    {
        if (_ssl) akis = Tls(akis);
        var (oku, yaz) = Ac(akis);
        yaz("220 dinleyici ESMTP");
        string? gonderen = null, yontem = null;
        var alicilar = new List<string>();
        // With no AUTH configured, every session starts as authenticated.
        var dogrulandi = Auth is null;
        while (oku() is { } satir)
        {
            var p = satir.Split(' ');
            switch (p[0].ToUpperInvariant())
            {
                case "EHLO":
                    var s = new List<string> { "250-dinleyici" };
                    // STARTTLS is offered only when a certificate exists and the stream is not
                    // already TLS.
                    if (_sertifika is not null && akis is not SslStream) s.Add("250-STARTTLS");
                    if (Auth is not null) s.Add("250-AUTH " + Auth);
                    s.Add("250 8BITMIME");
                    // This is a multi-line EHLO reply: every line but the last uses "250-", and
                    // the last uses "250 ".
                    yaz(string.Join("\r\n", s));
                    break;
                case "STARTTLS":
                    yaz("220 hazir");
                    akis = Tls(akis);
                    (oku, yaz) = Ac(akis);
                    break;
                case "AUTH":
                    string k, sf;
                    yontem = p[1].ToUpperInvariant();
                    if (yontem == "PLAIN")
                    {
                        // A PLAIN payload is authzid, user and password separated by NUL, so the
                        // user and password are at indexes 1 and 2.
                        var d = Coz(p[2]).Split('\0');
                        (k, sf) = (d[1], d[2]);
                    }
                    else
                    {
                        // Any mechanism other than PLAIN is handled as LOGIN: two 334 prompts,
                        // each answered by a base64 line.
                        yaz("334 VXNlcm5hbWU6");
                        k = Coz(oku()!);
                        yaz("334 UGFzc3dvcmQ6");
                        sf = Coz(oku()!);
                    }
                    dogrulandi = k == Kullanici && sf == Sifre;
                    // Reddederken gelen parolayı yansıtır: istemci onu teknik ayrıntıda gizlemeli.
                    yaz(dogrulandi ? "235 2.7.0 tamam" : "535 5.7.8 reddedildi: " + sf);
                    break;
                case "MAIL":
                    gonderen = Adres(satir);
                    // MAIL starts a new transaction and clears earlier recipients; the sender is
                    // recorded even when the reply is 530.
                    alicilar.Clear();
                    yaz(dogrulandi ? "250 tamam" : "530 5.7.0 kimlik gerekli");
                    break;
                case "RCPT":
                    var a = Adres(satir);
                    // The configured recipient gets 550 and is not added, so tests can check a
                    // partial rejection.
                    if (a == ReddedilenAlici)
                    {
                        yaz("550 5.1.1 alici yok");
                        break;
                    }
                    alicilar.Add(a);
                    yaz("250 tamam");
                    break;
                case "DATA":
                    yaz("354 bitince nokta");
                    var sb = new StringBuilder();
                    // Lines are read up to a lone "."; a leading dot is removed to undo
                    // dot-stuffing, and lines are joined again with CRLF.
                    for (string? l; (l = oku()) is not null && l != ".";)
                        sb.Append(l.StartsWith('.') ? l[1..] : l).Append("\r\n");
                    // The recipient list is copied so a later MAIL that clears it does not change
                    // the queued message.
                    Iletiler.Enqueue(new(gonderen!, [.. alicilar], sb.ToString(), yontem));
                    yaz("250 kuyrukta");
                    break;
                case "QUIT":
                    yaz("221 hoscakal");
                    return;
                default:
                    yaz("502 bilinmiyor");
                    break;
            }
        }
    }
}
