using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary>Panoda gösterilen veya bir grafiğe dönüşmekte olan hesaplanmış bir öğe.</summary>
public sealed class PanoKarti
{
    /// <summary>Pano ayarındaki ham öğe.</summary>
    public required PanoOge Oge { get; init; }

    /// <summary>Öğenin tipi.</summary>
    public string Tip => Oge.Tip;

    /// <summary>Görünen başlık.</summary>
    public string Baslik => Oge.Baslik;

    /// <summary>Kullanıcı ikonu ya da varlığın varsayılan ikonu.</summary>
    public string? Ikon { get; init; }

    /// <summary>Kabuğun uygun bir paletle çizeceği renk adı.</summary>
    public string Renk => Oge.Renk;

    /// <summary>Izgara genişliği (1/2/3).</summary>
    public string Genislik => Oge.Genislik;

    /// <summary>Aciklama satırı ya da karşılaştırma ifadesi.</summary>
    public string Alt => Oge.Alt;

    /// <summary>Veri kümesi; özel partiller için boş.</summary>
    public string? Varlik => Oge.Varlik;

    /// <summary>Sayı kutucukları için biçimlendirilmiş değer; özel ve hatalı öğelerde boş.</summary>
    public string? Deger { get; init; }

    /// <summary>Sayı kutucuğunun biçimsiz değeri; rozetler ve karşılaştırma eşikleri yüzde metnini ayrıştırmak zorunda kalmasın diye buradan okur.</summary>
    public decimal? HamDeger { get; init; }

    /// <summary>Grafik kartları için etiket/ondalık çiftleri.</summary>
    public List<(string Etiket, decimal Deger)>? Seri { get; init; }

    /// <summary>Seri değerlerinin okunuş biçimi: para ya da sayi.</summary>
    public string? Bicim { get; init; }

    /// <summary>Küçük liste kartlarının sütun başlıkları.</summary>
    public List<string>? Basliklar { get; init; }

    /// <summary>Küçük liste kartlarının satırları: kimlik, gösterge, hücreler.</summary>
    public List<(long Id, string Gosterge, List<string> Hucreler)>? Satirlar { get; init; }

    /// <summary>Kartın seçtiği süzgeci kayıt ekranına vermek için geçerli alan anahtarları ve metin değerleri.</summary>
    public Dictionary<string, string> Filtre { get; init; } = [];

    /// <summary>Kabuğun kendisinin çizdiği özel öğe mi.</summary>
    public bool Ozel => Oge.Tip == "ozel";

    /// <summary>Hesaplanamayan öğenin hata metni.</summary>
    public string? Hata { get; init; }
}

/// <summary>Kabuğun <c>ekran:'pano'</c> için çevirdiği veri.</summary>
public sealed class PanoVerisi
{
    /// <summary>Zamana göre karşılama.</summary>
    public required string Selam { get; init; }

    /// <summary>Tarih ve firma adı satırı.</summary>
    public required string AltBaslik { get; init; }

    /// <summary>Kullanıcının kısayolları, yoksa geçerli rolün varsayılanı.</summary>
    public required List<HizliOge> Hizli { get; init; }

    /// <summary>Üstteki kutucuk şeridi.</summary>
    public required List<PanoKarti> Kutucuklar { get; init; }

    /// <summary>Izgaradaki kartlar; ayar sırası korunur.</summary>
    public required List<PanoKarti> Kartlar { get; init; }

    /// <summary>Anma tarihi yaklaşan kayıtlar.</summary>
    public required List<Hatirlatma> Hatirlatmalar { get; init; }

    /// <summary>Son işlemler; yalnız yönetici görür.</summary>
    public required List<Kayit> SonIslemler { get; init; }
}

/// <summary>Pano yapılandırmasını okuyup hesaplayan motor; izin ve kiracı kapsamı tıpkı kayıt ekranındaki gibi uygulanır.</summary>
public sealed class PanoMotoru
{
    private readonly Uygulama _app;
    internal PanoMotoru(Uygulama app) => _app = app;

    /// <summary>Bir öğede çıkan hata panoyu düşürmez; öğe atlanmaz, kartı hata metni taşır.</summary>
    public PanoVerisi Hesapla()
    {
        var tanim = _app.Tanim;
        var kutucuklar = new List<PanoKarti>();
        var kartlar = new List<PanoKarti>();

        foreach (var o in tanim.Pano)
        {
            // A null role list means every role may see the item; only an explicit list is
            // checked.
            if (o.Roller is not null && !_app.Kimlik.RolIzinli(o.Roller)) continue;
            // Every type except ozel reads a data set, so an item with no Varlik or without read
            // permission is dropped rather than reported as an error.
            if (o.Tip != "ozel" && (o.Varlik is null || !_app.Kimlik.Izin(o.Varlik, "oku"))) continue;
            try
            {
                switch (o.Tip)
                {
                    case "sayi":
                        // The item's own condition is merged with the access condition, so the
                        // count never includes records outside the user's scope.
                        var say = _app.Say(o.Varlik!, Kosul.Kesisim(o.Kosul, _app.Motor.ErisimKosulu(o.Varlik!)));
                        // Ham değer kutucuktan alınır; kart metninden parse etmek rozetleri kırılgan kılar.
                        kutucuklar.Add(new() { Oge = o, Deger = Tr.SayiBicim(say, 0), HamDeger = say,
                            Ikon = o.Ikon ?? tanim.Varliklar[o.Varlik!].Ikon, Filtre = KosulFiltresi(o.Kosul) });
                        break;
                    case "toplam":
                        var alan = tanim.Varliklar[o.Varlik!].Alanlar[o.Alan!];
                        var toplam = _app.Topla(o.Varlik!, o.Alan!, Kosul.Kesisim(o.Kosul, _app.Motor.ErisimKosulu(o.Varlik!)));
                        // An empty formatted total falls back to the text "0" so the tile never
                        // shows a blank value.
                        kutucuklar.Add(new() { Oge = o, Deger = Alan.Goster(alan, toplam, _app) is { Length: > 0 } s ? s : "0",
                            HamDeger = toplam, Ikon = o.Ikon ?? "para", Filtre = KosulFiltresi(o.Kosul) });
                        break;
                    case "grafik":
                        var (seri, bicim) = AylikSeri(o);
                        kartlar.Add(new() { Oge = o, Seri = seri, Bicim = bicim, Ikon = o.Ikon });
                        break;
                    case "liste":
                        kartlar.Add(KucukListe(o));
                        break;
                    case "ozel":
                        kartlar.Add(new() { Oge = o, Ikon = o.Ikon });
                        break;
                }
            }
            catch (Hata h)
            {
                // Failed items always land in the card grid, even sayi and toplam ones that would
                // otherwise be tiles.
                kartlar.Add(new() { Oge = o, Hata = h.Message, Ikon = o.Ikon });
            }
        }

        var saat = Saat.Simdi.Hour;
        // Hours 0 to 11 give the morning greeting, 12 to 17 the daytime one, and 18 onward the
        // evening one.
        var selam = saat < 12 ? "Günaydın" : saat < 18 ? "İyi günler" : "İyi akşamlar";
        // Only the first word of the user's name is used; with no user the name part is empty and
        // the greeting ends with a comma and a space.
        var ad = (_app.Kimlik.Kullanici?.Metin("ad") ?? string.Empty).Split(' ')[0];

        return new PanoVerisi
        {
            Selam = $"{selam}, {ad}",
            AltBaslik = $"{Tr.TarihUzun(Saat.Simdi, true)} · {_app.Ayar("firma_adi", tanim.Ad)}",
            Hizli = _app.HizliOgeler(),
            Kutucuklar = kutucuklar,
            Kartlar = kartlar,
            Hatirlatmalar = _app.Hatirlatmalar(365),
            // Son işlemler yalnız yöneticiye gösterilir.
            SonIslemler = _app.Kimlik.Yonetici ? _app.SonIslemler(8) : [],
        };
    }

    /// <summary>Kutucuğun koşulundan kayıt ekranına verilecek basit alan süzgeçlerini çıkarır.</summary>
    public static Dictionary<string, string> KosulFiltresi(Kosul kosul)
    {
        var f = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in kosul)
            // Ham operatör bir filtre anahtarı değil; arayüz onu alan anahtarı sanıp göstermesin.
            // Dizi, aralık ve arama karşılaştırmaları süzgecin metin kutusuna sığmaz; bir dizinin ilk öğesi
            // çevrilince değer kendiliğinden metne döner, pano da o metni süzgeç sanırdı.
            if (!c.Ham && Regex.IsMatch(c.Anahtar, "^[a-z0-9_]+$") && c.Deger is not null and not bool
                    && !Cevir.ListeMi(c.Deger))
            {
                var m = Cevir.Metin(c.Deger);
                // Values that turn into text starting with a colon are left out.
                if (!m.StartsWith(':')) f[c.Anahtar] = m;
            }
        return f;
    }

    /// <summary>Son ayları tarih bağlar, boş ayları sıfırla doldurur; grafik en eski aydan başlar.</summary>
    public (List<(string Etiket, decimal Deger)> Seri, string Bicim) AylikSeri(PanoOge p)
    {
        // The month count defaults to 6 and is held between 2 and 24, so a value of 1 yields two
        // months and 30 yields twenty-four.
        var ay = Math.Clamp(p.Ay ?? 6, 2, 24);
        var tarih = p.Tarih!;
        var db = _app.Db;
        var tanim = _app.Varlik(p.Varlik!);
        // Anchoring on the first of the current month keeps AddMonths from shifting days; on 31
        // March with ay 6 the start is 1 October of the prior year.
        var bugun = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1);
        var ilk = bugun.AddMonths(-(ay - 1)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        var parametreler = new List<object?>();
        var k = Kosul.Kesisim(p.Kosul, _app.Motor.ErisimKosulu(p.Varlik!));
        // This setting replaces any lower-bound key the merged condition already had for the date
        // field.
        k[tarih + " >="] = ilk;
        var s = _app.Motor.KosulSql(tanim, k, parametreler);
        // Alan verilmişse aylık toplam, yoksa kayıt sayısı.
        var toplam = p.Alan is null ? "COUNT(*)" : $"COALESCE(SUM({db.Q(p.Alan)}),0)";

        var satirlar = db.Satirlar(
            $"SELECT {db.AyIfadesi(db.Q(tarih))} AS ay, {toplam} AS deger FROM {db.Q(p.Varlik!)} WHERE {s} GROUP BY ay ORDER BY ay", parametreler);
        // Keys must match the yyyy-MM text built below, so AyIfadesi is relied on to produce that
        // same format; a month present twice would make ToDictionary throw.
        var degerler = satirlar.ToDictionary(satir => satir.Metin("ay"), satir => Cevir.Ondalik(satir["deger"]), StringComparer.Ordinal);

        var seri = new List<(string, decimal)>();
        // Counting down from ay-1 places the oldest month first, and for example ay 3 in May gives
        // Mar, Apr and May.
        for (var i = ay - 1; i >= 0; i--)
        {
            var d = bugun.AddMonths(-i);
            var anahtar = d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            // A label is the first three letters of the month name plus a two-digit year, so
            // December 2024 becomes the first three letters of its name followed by 24.
            var etiket = Tr.AltMetin(Tr.AyAdi(d.Month), 0, 3) + " " + (d.Year % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            seri.Add((etiket, degerler.TryGetValue(anahtar, out var v) ? v : 0m));
        }

        // A series is read as money only when it sums a field typed para; counts are always sayi.
        var bicim = p.Alan is not null && tanim.Alan(p.Alan)?.Tip == "para" ? "para" : "sayi";
        return (seri, bicim);
    }

    private PanoKarti KucukListe(PanoOge p)
    {
        var tanim = _app.Varlik(p.Varlik!);
        var k = _app.Listele(p.Varlik!, Kosul.Kesisim(p.Kosul, _app.Motor.ErisimKosulu(p.Varlik!)),
            p.Sirala, p.Adet ?? 6, 0);
        // Without explicit fields, the first two list fields other than the display field are
        // shown.
        var alanlar = p.Alanlar ?? [.. tanim.ListeAlanlari.Where(a => a != tanim.Gorunum).Take(2)];

        var satirlar = k.Select(r => (r.Id, _app.GorunumAdi(p.Varlik!, r),
            alanlar.Select(a =>
            {
                var t = tanim.Alan(a);
                // Hücre kayıt ekranındaki gibi biçimlenir; satırın kendisi de verilir.
                return t is null ? string.Empty : Alan.Goster(t, r[a], _app, r);
            }).ToList()))
            .ToList();

        // The first header names the entity, because each row starts with its display name before
        // the field cells.
        var basliklar = new List<string> { tanim.Tekil }.Concat(alanlar.Select(a => tanim.Alan(a)?.Etiket ?? a)).ToList();

        return new()
        {
            Oge = p,
            Basliklar = basliklar,
            Satirlar = satirlar,
            Ikon = p.Ikon ?? tanim.Ikon,
        };
    }
}
