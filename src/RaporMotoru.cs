using System.Globalization;

namespace ALMERO.Veri;

/// <summary>
/// JSON rapor tanımları: WHERE (kendi koşulları + erişim koşulu + tarih aralığı) → GROUP BY (tarih dönemi veya
/// varlık alanı) + sayı/toplam/ortalama/min/maks ölçümleri. Rol veya izin dışı rapor okuma
/// girişimi SORGUDAN ÖNCE reddedilir — yetkisiz veri sorguya bile girmez.
/// </summary>
public sealed class RaporMotoru
{
    readonly Uygulama _app;
    internal RaporMotoru(Uygulama app) => _app = app;

    /// <summary>Kimlik kapıları (rol + varlık okuma izni) onayında kalan JSON raporları.</summary>
    public List<RaporTanim> Erisilebilir() =>
        _app.Tanim.Raporlar.Values.Where(Erisebilir).ToList();

    /// <summary>Tek rapor için erişim kapıları; özel fn raporlarına da aynı kapı geçerlidir.</summary>
    public bool Erisebilir(RaporTanim r) =>
        _app.Kimlik.RolIzinli(r.Roller) && (r.Varlik == null || _app.Kimlik.Izin(r.Varlik, "oku"));

    public RaporTanim RaporTanimi(string k)
    {
        if (!_app.Tanim.Raporlar.TryGetValue(k, out var r)) throw new Hata("Rapor bulunamadı.");
        return r;
    }

    /// <summary>Özel rapor fonksiyonu: kullanıcı fn() ile veriyi kendi çizer.</summary>
    public object? Ozel(string k, SayfaBaglami? baglam = null)
    {
        // Resolving the report first means an unknown key fails with "not found" before any
        // permission check runs.
        var t = RaporTanimi(k);
        if (!Erisebilir(t)) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        return (_app.Davranis.RaporFn(k) ?? throw new Hata($"Taşınmamış fonksiyon: raporlar.{k}.fn")).Invoke(_app, baglam ?? new SayfaBaglami());
    }

    /// <summary>Çalıştırır. bas/bit TARİH olan filtrelerde dönem ipucu; yok ise son 12 ay / bugün.</summary>
    public RaporSonucu Calistir(string k, string? bas = null, string? bit = null)
    {
        // The role and read-right checks run before any SQL is built, so a refused user never
        // reaches the database.
        var t = RaporTanimi(k);
        if (!Erisebilir(t)) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
        if (t.Ozel) throw new Hata("Bu rapor özel bir rapordur; arayüzde çizilir.");
        var db = _app.Db; var v = _app.Varlik(t.Varlik ?? throw new Hata("Rapor varlığı yok."));
        var simdi = Saat.Bugun;
        // The default start is the first day of the month eleven months back, e.g. today
        // 2026-08-14 gives 2025-09-01, which covers twelve calendar months.
        var baslangic = Alan.TarihCoz(bas) ?? new DateTime(simdi.Year, simdi.Month, 1).AddMonths(-11).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var bitis = Alan.TarihCoz(bit) ?? Tr.Bugun();
        // The access condition is merged into the report's own condition, so report filters can
        // narrow the rows a user may see but never widen them.
        var kosul = Kosul.Kesisim(t.Kosul, _app.Motor.ErisimKosulu(v.Anahtar));
        if (t.TarihAlani != null)
        {
            // An unknown date field is treated as a plain date, so no time suffix is added to it.
            var tip = v.Alan(t.TarihAlani)?.Tip ?? "tarih";
            // For date-time columns the bounds become whole days, e.g. 2026-01-01 00:00:00 to
            // 2026-01-31 23:59:59, so the last day's records are kept.
            kosul[t.TarihAlani + " >="] = baslangic + (tip == "tarihsaat" ? " 00:00:00" : string.Empty);
            kosul[t.TarihAlani + " <="] = bitis + (tip == "tarihsaat" ? " 23:59:59" : string.Empty);
        }
        var args = new List<object?>();
        var where = _app.Motor.KosulSql(v, kosul, args);
        var grp = t.Grupla ?? string.Empty; string tur = string.Empty, alanAdi;
        string ifade;
        // A "type:field" grouping buckets by day, month or year; any type other than "ay" or "yil"
        // falls back to day grouping.
        if (grp.Contains(':')) { var p = grp.Split(':', 2); tur = p[0]; alanAdi = p[1]; ifade = tur switch { "ay" => db.AyIfadesi(db.Q(alanAdi)), "yil" => db.YilIfadesi(db.Q(alanAdi)), _ => db.GunIfadesi(db.Q(alanAdi)), }; }
        else { alanAdi = grp; ifade = db.Q(alanAdi); }
        // ölçümler
        var select = new List<string>(); var olc = new List<RaporOlcumu>();
        foreach (var (alan, islem) in t.Olcumler)
        {
            var expr = islem switch { "say" => "COUNT(*)", "topla" => $"COALESCE(SUM({db.Q(alan)}),0)", "ortalama" => $"AVG({db.Q(alan)})", "en_cok" => $"MAX({db.Q(alan)})", "en_az" => $"MIN({db.Q(alan)})", _ => "COUNT(*)" };
            // Aliases are positional (o_0, o_1, ...) and are read back by index below, so olc and
            // select must stay in the same order.
            select.Add($"{expr} AS {db.Q("o_" + select.Count)}");
            var etiket = islem switch { "say" => "Adet", "topla" => "Toplam", "ortalama" => "Ortalama", "en_cok" => "En yüksek", "en_az" => "En düşük", _ => islem };
            olc.Add(new RaporOlcumu(alan, islem, alan == "*" ? "Kayıt sayısı" : etiket + " " + Tr.TrKucuk(v.Alan(alan)?.Etiket ?? alan)));
        }
        // Date-period groups, and groups with no measures, sort in group order; other groups sort by
        // the first measure, largest first.
        var siralama = tur.Length > 0 || select.Count == 0 ? "grup ASC" : "o_0 DESC";

        // The query returns at most 500 groups. It groups by position, since a field named "grup"
        // would take the place of the alias in GROUP BY.
        var rows = db.Satirlar($"SELECT {string.Join(", ", select.Prepend($"{ifade} AS grup"))} FROM {db.Q(v.Anahtar)} WHERE {where} GROUP BY 1 ORDER BY {siralama} LIMIT 500", args);
        // If the grouping field is not defined on the entity, it is shown as the creation
        // date-time column.
        var grupAlan = v.Alan(alanAdi) ?? new AlanTanim { Anahtar = alanAdi, Tip = "tarihsaat", Etiket = "Oluşturma" };
        var sonuc = new List<RaporSatiri>();
        var grafik = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        var toplamlar = new decimal[olc.Count];
        foreach (var satir in rows)
        {
            var grVal = satir["grup"];
            var grupMetin = GrupMetni(grVal, tur, grupAlan);
            var degerler = new decimal[olc.Count]; var metinler = new string[olc.Count];
            for (var i = 0; i < olc.Count; i++)
            {
                var d = Cevir.Ondalik(satir["o_" + i]); degerler[i] = d;
                // Only counts and sums are totalled, because adding averages, minimums or maximums
                // across groups gives no meaningful figure.
                if (olc[i].Islem is "say" or "topla") toplamlar[i] += d;
                metinler[i] = OlcumBicim(v, olc[i].Alan, olc[i].Islem, d);
            }
            sonuc.Add(new RaporSatiri { GrupDegeri = grVal, GrupEtiketi = grupMetin, Degerler = degerler, Metinler = metinler });
            // Groups whose labels match collapse to one chart point, and the last one wins. The
            // chart uses only the first measure.
            grafik[grupMetin] = olc.Count > 0 ? degerler[0] : 0m;
        }
        var toplamMetin = new string[olc.Count];
        var toplamlarNull = new decimal?[olc.Count];
        for (var i = 0; i < olc.Count; i++)
        {
            var toplanir = olc[i].Islem is "say" or "topla";
            // A null total tells the caller that this column has no total row value.
            toplamlarNull[i] = toplanir ? toplamlar[i] : null;
            toplamMetin[i] = toplanir ? OlcumBicim(v, olc[i].Alan, olc[i].Islem, toplamlar[i]) : string.Empty;
        }
        var ilkOlcum = olc.FirstOrDefault();
        // The chart is shown as money only when the first measure is not a count and its field is
        // of type para.
        var grafikBicim = ilkOlcum is not null && ilkOlcum.Islem != "say" && v.Alan(ilkOlcum.Alan)?.Tip == "para" ? "para" : "sayi";
        return new RaporSonucu
        {
            Rapor = t, Varlik = v, GrupBasligi = grupAlan.Etiket.Length > 0 ? grupAlan.Etiket : "Grup", Olcumler = olc, Satirlar = sonuc, Toplamlar = toplamlarNull, ToplamMetinleri = toplamMetin,
            Grafik = grafik.Take(24).Select(x => (x.Key, x.Value)).ToList(), GrafikBicimi = grafikBicim,
            Bas = baslangic, Bit = bitis, TarihFiltreli = t.TarihAlani != null,
        };
    }

    string OlcumBicim(VarlikTanim t, string alan, string islem, decimal deger)
    {
        if (islem == "say" || alan == "*") return Tr.SayiBicim(deger, 0);
        var a = t.Alan(alan);
        if (a == null) return Tr.SayiKisa(deger);
        // Averages are rounded half away from zero to 2 places before display, e.g. 12.345 becomes
        // 12.35; a whole-number field shows its average with 2 places, as the Excel export does.
        if (islem == "ortalama" && a.Tip == "sayi") { a = a.Kopya(); a.Tip = "ondalik"; a.Basamak = 2; }
        return Alan.Goster(a, islem == "ortalama" ? Math.Round(deger, 2, MidpointRounding.AwayFromZero) : deger, _app);
    }

    /// <summary>Ay grubu "YYYY-MM" → "Ağustos 2026"; yıl grubu olduğu gibi; gün grubu Türkçe tarih; aksi halde değerin biçimi.</summary>
    string GrupMetni(object? deger, string tur, AlanTanim grupAlan)
    {
        if (Cevir.NullVeyaBos(deger)) return "(Boş)";
        switch (tur)
        {
            case "ay":
                var p = Cevir.Metin(deger).Split('-');
                // A month value with no "-" part falls back to month 1.
                int ay = p.Length > 1 ? (int)Cevir.Tam(p[1]) : 1;
                return Tr.AyAdi(ay) + " " + p[0];
            case "yil": return Cevir.Metin(deger);
            case "gun": return Tr.TarihBicim(deger);
            default: return Alan.Goster(grupAlan, deger, _app);
        }
    }
}
