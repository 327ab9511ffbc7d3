using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary>Bir ayın görüntülenen takvim olayı.</summary>
public sealed record TakvimOlayi(string Gun, string Saat, string Ad, string Varlik, long Id, string Renk, string Etiket);

/// <summary>Takvimde yayımlanan bir tarih alanı; ızgara ve gösterge etiketi bununla kurulur.</summary>
public sealed record TakvimKaynagi(string Etiket, string Renk, string Varlik, string Alan);

/// <summary>Ayın sınırları, boşlukları ve o aya düşen olaylar.</summary>
public sealed class TakvimAyi
{
    /// <summary>Yıl değeri.</summary>
    public int Yil { get; init; }

    /// <summary>Ay değeri.</summary>
    public int Ay { get; init; }

    /// <summary>Üst çubuktaki ay başlığı.</summary>
    public required string Baslik { get; init; }

    /// <summary>Ayın ilk günü.</summary>
    public required string Ilk { get; init; }

    /// <summary>Ayın son günü.</summary>
    public required string Son { get; init; }

    /// <summary>Önceki ayın anahtarı.</summary>
    public required string OncekiAy { get; init; }

    /// <summary>Sonraki ayın anahtarı.</summary>
    public required string SonrakiAy { get; init; }

    /// <summary>İlk haftadaki boş hücre sayısı.</summary>
    public int IlkGunBosluk { get; init; }

    /// <summary>Bu ayın gün sayısı.</summary>
    public int GunSayisi { get; init; }

    /// <summary>Takvimde yayımlanan tarih alanları; ızgara ve gösterge için.</summary>
    public required List<TakvimKaynagi> Kaynaklar { get; init; }

    /// <summary>Güne göre sıralı olaylar.</summary>
    public required SortedDictionary<string, List<TakvimOlayi>> Olaylar { get; init; }
}

/// <summary>Takvim ya da hatırlatma alanlarından bir ayın olaylarını toplar.</summary>
public sealed class TakvimMotoru
{
    private readonly Uygulama _app;
    internal TakvimMotoru(Uygulama app) => _app = app;

    /// <summary>
    /// Colours go to sources in the order they are found and repeat after eight.
    /// </summary>
    private static readonly string[] Renkler = ["mavi", "yesil", "mor", "turuncu", "turkuaz", "pembe", "sari", "kirmizi"];

    /// <summary>yyyy-MM biçimindeki ayı, geçersizse bu ayı verir.</summary>
    public TakvimAyi Ay(string? yilAy = null)
    {
        var m = Regex.Match(yilAy ?? string.Empty, @"^([0-9]{4})-([0-9]{2})$");
        // A month outside 1 to 12, a year outside 2 to 9998 (where the month or its neighbours
        // could not be dated) or any other shape falls back to the current month.
        return m.Success && int.Parse(m.Groups[2].Value) is >= 1 and <= 12 && int.Parse(m.Groups[1].Value) is >= 2 and <= 9998
            ? Ay(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))
            : Ay(Saat.Bugun.Year, Saat.Bugun.Month);
    }

    /// <summary>Verilen yıl ve ay için ızgara, kaynaklar ve olaylar.</summary>
    public TakvimAyi Ay(int yil, int ay)
    {
        var ilkGun = new DateTime(yil, ay, 1);
        var ilk = ilkGun.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var son = Tr.AySonu(ilkGun);

        // Ayın günlerine düşen kayıtlar.
        var olaylar = new SortedDictionary<string, List<TakvimOlayi>>(StringComparer.Ordinal);
        // Takvimde yayımlanan tarih alanları.
        var kaynaklar = new List<TakvimKaynagi>();
        var renk = 0;

        foreach (var (v, tanim) in _app.Tanim.Varliklar)
        {
            // Item entities that have a KalemUst are skipped along with those the user cannot
            // read.
            if (!_app.Kimlik.Izin(v, "oku") || tanim.KalemUst is not null) continue;
            foreach (var (ad, a) in tanim.Alanlar)
            {
                if (a.Tip is not ("tarih" or "tarihsaat") || a.Sanal) continue;
                // A field qualifies through either the Takvim flag or a reminder setting.
                if (!a.Takvim && a.Hatirlat is null) continue;
                // The colour index advances once per published field, so sources keep stable
                // colours when the entity and field order stays the same.
                var r = Renkler[renk++ % Renkler.Length];
                var etiket = tanim.Tekil + " · " + a.Etiket;
                kaynaklar.Add(new(etiket, r, v, ad));
                // Reminder-only fields also apply their reminder condition; calendar fields use
                // only the access condition.
                var k = Kosul.Kesisim(_app.Motor.ErisimKosulu(v), a.Takvim ? null : a.HatirlatKosul);
                k[ad + " >="] = ilk;
                // For date-time fields the upper bound reaches the last second of the final day,
                // so events on that evening are still included.
                k[ad + " <="] = son + (a.Tip == "tarihsaat" ? " 23:59:59" : string.Empty);
                // Each field returns at most 500 records for the month, ordered by date.
                foreach (var s in _app.Listele(v, k, ad + " ASC", 500, 0))
                {
                    var t = s.Metin(ad);
                    // The day key is the first ten characters of the stored value, so days sort
                    // correctly as yyyy-MM-dd text.
                    var gun = Tr.AltMetin(t, 0, 10);
                    var saat = a.Tip == "tarihsaat" ? Tr.AltMetin(t, 11, 5) : string.Empty;
                    if (!olaylar.TryGetValue(gun, out var liste)) olaylar[gun] = liste = [];
                    liste.Add(new(gun, saat, _app.GorunumAdi(v, s), v, s.Id, r, etiket));
                }
            }
        }

        return new TakvimAyi
        {
            Yil = yil, Ay = ay,
            Baslik = Tr.AyAdi(ay) + " " + yil.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Ilk = ilk, Son = son,
            OncekiAy = ilkGun.AddMonths(-1).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            SonrakiAy = ilkGun.AddMonths(1).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            // Hafta pazartesiyle başlar; ilk günden önceki hücreler boş kalır.
            IlkGunBosluk = Tr.IsoGun(ilkGun) - 1,
            GunSayisi = DateTime.DaysInMonth(yil, ay),
            Kaynaklar = kaynaklar,
            Olaylar = olaylar,
        };
    }
}
