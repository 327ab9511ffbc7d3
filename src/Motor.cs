/*
 * Reads, lists, counts and sums records of entities described by `VarlikTanim` through the `Db`
 * wrapper, turning `Kosul` key/value conditions into parameterised WHERE text with `KosulSql` and
 * ORDER BY text with `SiralaSql`. `Kaydet` is the write path. It merges input with the stored
 * record, fills defaults, prepares item rows and their totals, runs formulas and the before-save
 * hook, and validates. Then, inside one `Db.Islem` call, it writes the row, syncs item rows,
 * clears the display-name cache, runs the after-save hook and logs. `Sil` refuses to delete a
 * record that other rows still reference, deletes it and its dependants inside `Db.Islem`, and
 * removes attached files afterwards. Form, detail, print and relation-option methods check
 * `Kimlik` permissions and record scope through `ErisimVar` and `ErisimKosulu` before they use
 * these. Display names are cached in a lock-guarded dictionary that every save and delete clears.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary>
/// Kayıt motoru: varlık tanımlarına göre kayıtları okur, listeler, doğrular, kaydeder ve siler;
/// form, detay ve döküm verilerini hazırlar.
/// </summary>
public sealed class Motor
{
    /// <summary>
    /// Every query, entity lookup, hook lookup and identity check goes through this application
    /// object; the `Db` and `D` properties below read its members on each access.
    /// </summary>
    private readonly Uygulama _app;
    /// <summary>
    /// Used as the `Hata` message by the permission and scope checks in this class; `IliskiAra`
    /// returns an empty list instead of throwing.
    /// </summary>
    public const string YetkiYokMesaji = "Bu işlem için yetkiniz yok. Yöneticinizle görüşün.";

    /// <summary>
    /// Internal, so only code in the same assembly can build an engine; it keeps the given
    /// application for every later call.
    /// </summary>
    internal Motor(Uygulama app)
    {
        _app = app;
    }

    /// <summary>
    /// Shortcut to `_app.Db`, read again on each use rather than copied at construction.
    /// </summary>
    private Db Db => _app.Db;
    /// <summary>
    /// Shortcut to `_app.Davranis`, where the per-entity hook functions (virtual fields, defaults,
    /// before/after save, list scope and others) are looked up.
    /// </summary>
    private Davranis D => _app.Davranis;

    // --- kayıt okuma -------------------------------------------------------------------

    public Kayit? Bul(string v, long id)
    {
        // `_app.Varlik` runs before the query, so an unknown entity name fails there instead of
        // reaching SQL.
        var t = _app.Varlik(v);
        var k = Db.Satir($"SELECT * FROM {Db.Q(v)} WHERE `id` = ?", [id]);
        // A missing row gives null; a found row goes through `SanalEkle` so ids are integers and
        // virtual fields are filled like every other read path.
        return k == null ? null : SanalEkle(t, k);
    }
    public List<Kayit> Listele(string v, Kosul? kosul = null, string? sirala = null, int? limit = null, int ofset = 0)
    {
        // With `limit` null no LIMIT clause is written and `ofset` is ignored; negatives are
        // clamped, so `limit` 20 with `ofset` -5 yields "LIMIT 20 OFFSET 0".
        var t = _app.Varlik(v);
        var p = new List<object?>();
        // `KosulSql` appends values to `p` in the same order as the ? marks it writes, so `p` must
        // be passed on untouched to the query below.
        var sql = KosulSql(t, kosul, p);
        // The sort falls back to the entity's default `Sirala`, and `SiralaSql` adds an id
        // tie-breaker when the sort does not include id.
        var s = $"SELECT * FROM {Db.Q(v)} WHERE {sql} ORDER BY {SiralaSql(t, sirala ?? t.Sirala)}";
        if (limit != null) s += $" LIMIT {Math.Max(0, limit.Value).ToString(CultureInfo.InvariantCulture)} OFFSET {Math.Max(0, ofset).ToString(CultureInfo.InvariantCulture)}";
        return Db.Satirlar(s, [..p]).Select(r => SanalEkle(t, r)).ToList();
    }
    public int Say(string v, Kosul? kosul = null)
    {
        var t = _app.Varlik(v);
        var p = new List<object?>();
        var sql = KosulSql(t, kosul, p);
        // The COUNT result is narrowed to int here, so callers get an int count.
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM {Db.Q(v)} WHERE {sql}", [..p]);
    }
    public decimal Topla(string v, string alan, Kosul? kosul = null)
    {
        var t = _app.Varlik(v);
        // The pattern fails both for an unknown field (null) and for a virtual one, since virtual
        // fields have no column to sum.
        if (t.Alan(alan) is not { Sanal: false }) throw new Hata($"Toplanacak alan bulunamadı: {v}.{alan}");
        var p = new List<object?>();
        var sql = KosulSql(t, kosul, p);
        // COALESCE makes an empty match sum to 0 instead of NULL before `Cevir.Ondalik` converts
        // it.
        return Cevir.Ondalik(Db.Deger($"SELECT COALESCE(SUM({Db.Q(alan)}), 0) FROM {Db.Q(v)} WHERE {sql}", [..p]));
    }

    /// <summary>
    /// Item entities (`KalemUst` set) get an empty condition here because their scope is decided
    /// through the parent in `ErisimVar`; other entities use the `ListeKosulFn` hook, and an absent
    /// hook or a null result means no restriction.
    /// </summary>
    public Kosul ErisimKosulu(string v) => _app.Varlik(v).KalemUst != null
        ? new Kosul()
        : D.ListeKosulFn(v)?.Invoke(_app) ?? new Kosul();
    public bool ErisimVar(string v, long id)
    {
        var t = _app.Varlik(v);
        // An item row is accessible when its parent record is; a row with no parent has no scope.
        if (t.KalemUst != null && t.KalemBaglanti != null)
            return Bul(v, id) is not { } k || Cevir.Bos(k[t.KalemBaglanti]) || ErisimVar(t.KalemUst, Cevir.Tam(k[t.KalemBaglanti]));
        // The record is in scope when the entity has no scope condition, or when a count with both
        // the scope and `id = id` finds a row; with scope {"sube_id": 3} and id 42 the query is
        // "sube_id = 3 AND id = 42".
        var kosul = ErisimKosulu(v);
        return kosul.Bos || Say(v, Kosul.Kesisim(kosul, new Kosul { ["id"] = id })) > 0;
    }
    public List<Kayit> Kalemler(string v, long ustId)
    {
        var t = _app.Varlik(v);
        // Entities without item definitions get an empty list; otherwise item rows are those whose
        // link field equals the parent id.
        return t.Kalemler == null
            ? new List<Kayit>()
            : Listele(t.Kalemler.Varlik, new Kosul { [t.Kalemler.Alan] = ustId },
                _app.Varlik(t.Kalemler.Varlik).Alan("sira") is { Sanal: false } ? "sira ASC, id ASC" : "id ASC");
    }

    /// <summary>Sanal alanları doldurur, sayısal değerleri tipine göre tamsayıya çevirir ya da yuvarlar.</summary>
    public Kayit SanalEkle(VarlikTanim t, Kayit r)
    {
        // The two system integer columns are converted to `long` first so later code and hooks can
        // read them as numbers.
        foreach (var k in new[] { "id", "olusturan_id" })
            if (r.Var(k)) r[k] = Cevir.Tam(r[k]);
        // Only stored numeric-typed fields holding a numeric value are touched; for example a
        // "para" value 12.345 with `EtkinBasamak` 2 becomes 12.35 because midpoint values round
        // away from zero, while "sayi", "iliski", "kullanici" and "evethayir" values become
        // `long`.
        foreach (var (alan, a) in t.Alanlar)
            if (!a.Sanal && r.Var(alan) && (a.Tip is "sayi" or "iliski" or "kullanici" or "para" or "ondalik" or "yuzde" or "evethayir") && Cevir.SayisalMi(r[alan]))
                r[alan] = a.Tip is "sayi" or "iliski" or "kullanici" or "evethayir"
                    ? (object)Cevir.Tam(r[alan])
                    : Math.Round(Cevir.Ondalik(r[alan]), a.EtkinBasamak, MidpointRounding.AwayFromZero);
        // Virtual fields are computed after the numeric pass, so hooks see converted values; they
        // run in `t.Alanlar` order, so a hook reading another virtual field sees its computed
        // value only when that field comes earlier.
        foreach (var (alan, a) in t.Alanlar)
            if (a.Sanal)
            {
                // A virtual field with no hook is set to null; a hook that throws `Hata` also
                // yields null, while other exceptions propagate to the caller.
                var fn = D.SanalFn(t.Anahtar, alan);
                if (fn == null) r[alan] = null;
                else try { r[alan] = fn(r, _app); } catch (Hata) { r[alan] = null; }
            }
        // The same `Kayit` instance is changed in place and returned.
        return r;
    }

    // --- koşul / sıralama SQL'i ----------------------------------------------------------
    // Koşul anahtarı = kolon adı, sonunda isteğe bağlı operatör. Birden çok kural VE'lenir.
    // Bilinmeyen kolon ya da geçersiz koşul Hata.

    private static readonly Regex KosulDesen = new(@"^([a-z0-9_]+)\s*(=|!=|<>|>=|<=|>|<|like|not like|in|not in|ara)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the four placeholders allowed in an automatic number format; any other brace text is
    /// left as it is.
    /// </summary>
    private static readonly Regex OtomatikNoDesen = new(@"\{(onek|yil|ay|sira)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public string KosulSql(VarlikTanim t, Kosul? kosul, List<object?> p)
    {
        // "1=1" lets callers place the result after WHERE even when there is nothing to filter.
        if (kosul == null || kosul.Bos) return "1=1";
        var parca = new List<string>();
        foreach (var oge in kosul)
        {
            // A raw entry is placed in parentheses as its own text and adds no parameter to `p`.
            if (oge.Ham) { parca.Add($"({Cevir.Metin(oge.Deger)})"); continue; } // ham SQL
            var m = KosulDesen.Match(oge.Anahtar.Trim());
            if (!m.Success) throw new Hata("Geçersiz koşul: " + oge.Anahtar);
            var alan = m.Groups[1].Value.ToLowerInvariant();
            // A key with no operator compares for equality.
            var op = m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value.ToLowerInvariant() : "=";
            // Virtual and undefined fields are rejected unless they are system columns, because
            // `KolonVar` is the only gate between a condition key and the column name written into
            // SQL.
            if (!KolonVar(t, alan)) throw new Hata($"Koşulda bilinmeyen alan: {t.Anahtar}.{alan}");
            var q = Db.Q(alan);
            var a = t.Alan(alan);
            // Relative tokens such as ":bugun" are resolved first, then dates are turned into the
            // text form the field type is stored in.
            var deg = KosulDegeri(a, DegerCoz(oge.Deger));
            switch (op)
            {
                // The search operator uses whatever expression and value shaping `Db.AraIfadesi`
                // and `Db.AraDegeri` provide for this database.
                case "ara": parca.Add(Db.AraIfadesi(q)); p.Add(Db.AraDegeri(Cevir.Metin(deg))); break;
                default:
                    // A null value never becomes "= NULL": "!=" and "<>" become IS NOT NULL, and
                    // every other operator, including "like" or ">", becomes IS NULL.
                    if (deg == null) parca.Add(q + (op is "!=" or "<>" ? " IS NOT NULL" : " IS NULL"));
                    else if (Cevir.ListeMi(deg) || op is "in" or "not in")
                    {
                        // A list value with "=" turns into IN, and a single value with "in"
                        // becomes a one-element list, so {"durum in": "acik"} gives "durum IN
                        // (?)".
                        var eleman = Cevir.ListeMi(deg)
                            ? ((System.Collections.IEnumerable)deg).Cast<object?>().ToList()
                            : new List<object?> { deg };
                        // "!=" and "<>" with a list become NOT IN, so {"durum !=": ["a","b"]}
                        // excludes both values.
                        var olumsuz = op is "!=" or "<>" or "not in";
                        // An empty list cannot be written as "IN ()", so a positive test matches
                        // nothing ("1=0") and a negative test matches everything ("1=1").
                        if (eleman.Count == 0) parca.Add(olumsuz ? "1=1" : "1=0");
                        else
                        {
                            parca.Add(q + (olumsuz ? " NOT IN (" : " IN (") + string.Join(",", Enumerable.Repeat("?", eleman.Count)) + ")");
                            // Each element is resolved and date-formatted on its own, so a list
                            // may mix tokens such as ":bugun" with literal values.
                            foreach (var e in eleman) p.Add(KosulDegeri(a, DegerCoz(e)));
                        }
                    }
                    else if (op is "!=" or "<>") { parca.Add($"({q} <> ? OR {q} IS NULL)"); p.Add(deg); } // NULL olanlar da "eşit değil" sayılır
                    else { parca.Add(q + " " + op.ToUpperInvariant() + " ?"); p.Add(deg); }
                    break;
            }
        }
        // Every rule is joined with AND, so all of them must hold.
        return parca.Count > 0 ? string.Join(" AND ", parca) : "1=1";
    }
    /// <summary>
    /// Tarih değerlerini alan tipine uygun metne çevirir (SQLite'ta tarihler metin olarak karşılaştırılır).
    /// </summary>
    private static object? KosulDegeri(AlanTanim? a, object? deger) => deger switch
    {
        DateTime dt => a?.Tip == "tarih" ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                     : a?.Tip == "saat" ? dt.ToString("HH:mm", CultureInfo.InvariantCulture)
                     : dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (a?.Tip == "tarihsaat" ? " 00:00:00" : ""),
        _ => deger,
    };

    /// <summary>Kolon gerçek veri alanı mı; sistem kolonları her zaman geçerli.</summary>
    public bool KolonVar(VarlikTanim t, string alan) => t.Alanlar.TryGetValue(alan, out var a) && !a.Sanal || TanimYukleyici.SistemKolonlari.Contains(alan);

    /// <summary>":+2gun", ":bugun" gibi göreceli değeri somut değere çevirir.</summary>
    public object? DegerCoz(object? deger)
    {
        if (deger is bool b) return b ? 1L : 0L; // SQLite her zaman 1/0 tutar; form/listede true/false olarak gelebiliyor.
        // Only strings that start with ':' are tokens; every other value, including numbers and
        // plain text, passes through unchanged.
        if (deger is not string s || !s.StartsWith(':')) return deger;
        // The clock is read once, so all month and year tokens in one call are based on the same
        // instant.
        var n = Saat.Simdi;
        switch (s)
        {
            case ":bugun": return Tr.Bugun();
            case ":simdi": return Tr.Simdi();
            case ":ay_basi": return Tr.AyBasi(n);
            case ":ay_sonu": return Tr.AySonu(n);
            // The month and day are literal text in the format, so only the year comes from the
            // clock.
            case ":yil_basi": return n.ToString("yyyy-01-01", CultureInfo.InvariantCulture);
            case ":yil_sonu": return n.ToString("yyyy-12-31", CultureInfo.InvariantCulture);
            case ":hafta_basi": return Tr.HaftaBasi(n);
            // The previous month is reached by stepping back one month from day 1 of the current
            // month, and `Tr.AyBasi` or `Tr.AySonu` then gives its first or last day.
            case ":gecen_ay_basi": return Tr.AyBasi(new DateTime(n.Year, n.Month, 1).AddMonths(-1));
            case ":gecen_ay_sonu": return Tr.AySonu(new DateTime(n.Year, n.Month, 1).AddMonths(-1));
            // With nobody signed in this gives 0L instead of null, so a condition on it still
            // becomes an equality test rather than IS NULL.
            case ":kullanici": return _app.Kimlik.Kullanici?.Id ?? 0L;
        }
        // Offsets need a sign and a unit; ":+2gun" adds two days and ":-1ay" goes back one month,
        // and each is returned as a "yyyy-MM-dd" string.
        var ek = Regex.Match(s, @"^:([+-][0-9]+)(gun|hafta|ay|yil)$");
        if (ek.Success)
        {
            // The Turkish unit is mapped to the English unit names `Tr.SureEkle` takes; any
            // matched unit other than the first three is "yil" and maps to "year".
            var birim = ek.Groups[2].Value switch { "gun" => "day", "hafta" => "week", "ay" => "month", _ => "year" };
            var dt = Tr.SureEkle(n, int.Parse(ek.Groups[1].Value, CultureInfo.InvariantCulture), birim);
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // An unknown token such as ":yarin" is returned as it is and is compared as literal text.
        return deger;
    }

    /// <summary>"tarih DESC, adi" → güvenli ORDER BY parçası; bilinmeyen kolon atlanır, sonuna benzersizlik için id eklenir.</summary>
    public string SiralaSql(VarlikTanim t, string? sirala)
    {
        var p = new List<string>();
        // A null sort text is treated as empty, so the result is just the id tie-breaker.
        foreach (var alan in (sirala ?? "").Split(','))
        {
            var s = alan.Trim();
            if (s.Length == 0) continue;
            var parcalar = Regex.Split(s, @"\s+");
            var ad = parcalar[0].ToLowerInvariant();
            // Any second word other than DESC, in any case, gives ASC; further words are ignored.
            var yon = parcalar.Length > 1 && parcalar[1].Equals("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
            // Unknown or virtual columns are dropped silently, so "tarih DESC, adi, yok" keeps
            // tarih DESC and adi ASC, then adds id DESC.
            if (KolonVar(t, ad)) p.Add(Db.Q(ad) + " " + yon);
        }
        // The tie-breaker gives paging a stable order when sort values are equal; it is added only
        // when no sorted column is the quoted id.
        if (p.Count == 0 || !string.Join(",", p).Contains("`id`", StringComparison.Ordinal)) p.Add("`id` DESC");
        return string.Join(", ", p);
    }

    // --- kaydet (oluştur / güncelle) -----------------------------------------------------

    /// <summary>Kaydı oluşturur ya da günceller; kalemli varlıklarda kalem satırlarını da eşitler.</summary>
    public long Kaydet(string v, IEnumerable<KeyValuePair<string, object?>>? veri, long? id = null, IEnumerable<IEnumerable<KeyValuePair<string, object?>>>? kalemler = null, KaydetSecenek? secenek = null)
    {
        // Callers that pass no options get `KaydetSecenek.Varsayilan`, whose `Denetim` and
        // `Sessiz` flags decide the audit entry and the new-record notice below.
        secenek ??= KaydetSecenek.Varsayilan;
        var t = _app.Varlik(v);
        // Input keys are matched to stored fields without regard to case, and values are then kept
        // under the definition's own key spelling.
        var saklanan = t.SaklananAlanlar.ToDictionary(a => a.Anahtar, StringComparer.OrdinalIgnoreCase);
        // An id of 0 is treated like null, so it creates a record.
        if (id is 0) id = null;
        Kayit? eski = null;
        // Updating a missing record throws before any input is read.
        if (id != null) eski = Bul(v, id.Value) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı (#{id.Value.ToString(CultureInfo.InvariantCulture)}).");
        var girdi = new Kayit();
        // Keys that are not stored fields are dropped. For fields visible only to some roles
        // (`GorurRoller` non-empty), a value `Alan.MaskeliMi` reports as masked is dropped so the
        // stored value survives; kept values are converted with `Alan.GirdidenAl`.
        foreach (var (k, deger) in veri ?? Enumerable.Empty<KeyValuePair<string, object?>>()) if (saklanan.TryGetValue(k, out var a)) if ((a.GorurRoller is not { Count: > 0 }) || !Alan.MaskeliMi(deger)) girdi[a.Anahtar] = Alan.GirdidenAl(a, deger);
        // On update the old record, cut down to stored fields, is overlaid with the input, so
        // fields the caller did not send keep their stored values.
        var kayit = eski != null ? eski.Sec(saklanan.Keys).Birlestir(girdi) : girdi;
        // Defaults apply only to new records and only where the input left the field null; a
        // yes/no field still missing after that is set to 0.
        if (eski == null)
            foreach (var (alan, a) in saklanan)
            {
                kayit.TryGetValue(alan, out var dolu);
                if (dolu == null && VarsayilanVar(a)) kayit[alan] = Alan.GirdidenAl(a, VarsayilanCoz(a));
                if (a.Tip == "evethayir" && !kayit.Var(alan)) kayit[alan] = 0L;
            }
        var dogEtiketler = new Dictionary<string, string>(StringComparer.Ordinal);
        List<Kayit>? kalemSatirlari = null;
        // Item rows are processed only when the caller passes them. Each parent total field
        // becomes the sum of its item field, so with `Toplamlar` {"ara_toplam": "tutar"} and rows
        // 10.5 and 4.25 the parent gets 14.75, rounded for the parent field's type.
        if (t.Kalemler is { } kd && kalemler != null)
        {
            (kalemSatirlari, var kalemHatalari) = KalemleriHazirla(t, kalemler);
            // Item errors are added first, so on a key clash `TryAdd` keeps the item message.
            foreach (var x in kalemHatalari) dogEtiketler.TryAdd(x.Key, x.Value);
            foreach (var (ust, altAlan) in kd.Toplamlar)
            {
                var toplam = kalemSatirlari.Sum(s => Cevir.Ondalik(s[altAlan]));
                kayit[ust] = TipeGoreYuvarla(t.Alanlar[ust], toplam);
            }
        }
        else if (t.Kalemler != null && eski == null)
            foreach (var (ust, _) in t.Kalemler.Toplamlar) kayit[ust] ??= 0L;

        FormulHesapla(t, kayit); // formül alanları önceden hesaplanır
        // The before-save hook gets copies of the record, the old record and the item rows, so it
        // can change the saved data only by returning a replacement record.
        var onceFn = D.KaydetOnceFn(v);
        if (onceFn != null)
        {
            var d = onceFn(kayit.Kopya(), eski?.Kopya(), _app, KopyaListe(kalemSatirlari));
            if (d != null) { kayit = d; FormulHesapla(t, kayit); } // değişen alanlara göre formüller yeniden hesaplanır
        }
        // Types are normalised after the hook, so values the hook returned are brought into the
        // same form as user input.
        foreach (var (alan, a) in saklanan)
            if (kayit.ContainsKey(alan)) kayit[alan] = Alan.TurNormallestir(a, kayit[alan]);
        // Validation runs on the final record after formulas and the hook, and the id is passed so
        // the unique-field check can exclude this record.
        foreach (var (anahtar, etiket) in AlanlariDogrula(t, kayit, id: id))
            dogEtiketler.TryAdd(anahtar, etiket);
        // All collected messages are thrown together, before any write.
        if (dogEtiketler.Count > 0) throw new DogrulamaHatasi(dogEtiketler);

        // The row write, item sync, cache clear, after-save hook and audit entry all run inside
        // one `Db.Islem` call, and its result is the record id.
        var sonId = Db.Islem(() =>
        {
            var simdi = Tr.Simdi();
            var kv = new Kayit();
            // Only fields present in the record are written, each converted by `DbDegeri` to the
            // column form (yes/no as 1/0, empty as null).
            foreach (var (alan, a) in saklanan) if (kayit.ContainsKey(alan)) kv[alan] = DbDegeri(a, kayit[alan]);
            long kayitId;
            if (eski == null)
            {
                // Automatic numbers are generated only on insert, and only when the field is still
                // empty, so a number the user typed is kept.
                foreach (var (alan, a) in saklanan) if (a.Tip == "otomatik_no" && kv[alan] == null) kv[alan] = OtomatikNo(v, a);
                kv["olusturma"] = simdi;
                kv["guncelleme"] = simdi;
                // The creator is null when nobody is signed in.
                kv["olusturan_id"] = _app.Kimlik.Kullanici?.Id;
                kayitId = Db.Ekle(v, kv);
            }
            else
            {
                kv["guncelleme"] = simdi;
                // An update writes `guncelleme` but leaves the stored creation time and creator as
                // they are.
                Db.Guncelle(v, kv, id!.Value);
                kayitId = id.Value;
            }
            // Items are synced only when they were prepared above; otherwise existing item rows
            // are not touched.
            if (kalemSatirlari != null) KalemleriEsitle(t, kayitId, kalemSatirlari);
            // The name cache is cleared before the record is re-read, so the display names below
            // and later reflect the new values.
            OnbellekTemizle();
            // The record is read back so the after-save hook and the audit see the stored values
            // with virtual fields filled.
            var yeni = Bul(v, kayitId)!;
            D.KaydetSonraFn(v)?.Invoke(yeni.Kopya(), eski?.Kopya(), _app, KopyaListe(kalemSatirlari));
            // An update logs a summary of changed fields; an insert logs the new record's display
            // name.
            if (secenek.Denetim) _app.KayitEkle(eski != null ? "guncelle" : "ekle", v, kayitId, eski != null ? FarkOzeti(t, eski, yeni) : GorunumAdi(v, yeni));
            return kayitId;
        });
        // The new-record notice is sent only after `Db.Islem` returns, only for inserts, only when
        // the entity has `Bildir` set, and never for silent saves.
        if (eski == null && t.Bildir && !secenek.Sessiz) _app.YeniKayitBildir(v, sonId);
        return sonId;
    }

    /// <summary>
    /// A null list stays null, so hooks can tell "no items sent" from "empty item list".
    /// </summary>
    private static List<Kayit>? KopyaListe(List<Kayit>? liste) => liste?.Select(k => k.Kopya()).ToList();

    private (List<Kayit> Satirlar, Dictionary<string, string> Hatalar) KalemleriHazirla(VarlikTanim t, IEnumerable<IEnumerable<KeyValuePair<string, object?>>> kalemler)
    {
        var kt = _app.Varlik(t.Kalemler!.Varlik);
        var bag = t.Kalemler.Alan;
        var liste = new List<Kayit>();
        var hatalar = new Dictionary<string, string>(StringComparer.Ordinal);
        var i = 0;
        foreach (var ks in kalemler)
        {
            // Null rows are skipped without counting toward the row index used in error keys.
            if (ks == null) continue;
            // A `Kayit` is used as it is; any other key/value sequence is wrapped in a new
            // `Kayit`.
            var k = ks as Kayit ?? new Kayit(ks);
            var ham = new Kayit();
            var bos = true; // tamamen boş satır atlanır, hata değil
            // Only stored fields of the item entity are copied, and never the link field, which
            // `KalemleriEsitle` sets to the parent id later.
            foreach (var (alan, ka) in kt.Alanlar)
                if (!ka.Sanal && alan != bag && k.ContainsKey(alan))
                {
                    var v = Alan.GirdidenAl(ka, k[alan]);
                    // Formula fields, empty values and unticked yes/no boxes do not make a row
                    // count as filled, so a row with only those is skipped in full.
                    if (string.IsNullOrEmpty(ka.Formul) && !Cevir.NullVeyaBos(v) && !(ka.Tip == "evethayir" && Cevir.Tam(v) == 0)) bos = false;
                    ham[alan] = v;
                }
            if (bos) continue;
            var id = k["id"];
            ham["id"] = id is not null && Cevir.Metin(id) is { Length: > 0 } ids && ids.All(char.IsAsciiDigit) ? Cevir.Tam(id) : null; // negatif/boş/sayı değil: yeni satır
            // As on the parent, defaults fill only new rows; a missing yes/no field counts as an
            // unticked box unless it is hidden from the form, so an existing row keeps it.
            foreach (var (alan, ka) in kt.Alanlar) if (!ka.Sanal && alan != bag && ham[alan] == null && ham["id"] == null && VarsayilanVar(ka)) ham[alan] = Alan.GirdidenAl(ka, VarsayilanCoz(ka));
            // A new item row gets 0 for every missing yes/no field; an existing row gets 0 only
            // for fields shown on the form, so a hidden field keeps its stored value.
            foreach (var (alan, ka) in kt.Alanlar) if (ka.Tip == "evethayir" && !ham.Var(alan) && alan != bag && (ham["id"] == null || !ka.FormdanGizle)) ham[alan] = 0L;
            // Formulas are computed per row before validation and before the parent totals are
            // summed from these rows.
            FormulHesapla(kt, ham);
            // The link field is skipped because it is not set yet; error keys use `i`, which
            // counts only kept rows, so a missing field "miktar" on the second kept row gives key
            // "kalem.1.miktar" and message "2. satır, Miktar: …".
            foreach (var (anahtar, etiket) in AlanlariDogrula(kt, ham, atla: [bag], id: ham.TamVeyaNull("id")))
                hatalar[$"kalem.{i}.{anahtar}"] = $"{i + 1}. satır, {kt.Alanlar[anahtar].Etiket}: {etiket}";
            liste.Add(ham);
            i++;
        }
        // The minimum row count is checked after empty rows were dropped, so blank rows do not
        // satisfy `EnAz`.
        if (liste.Count < t.Kalemler.EnAz) hatalar["_kalemler"] = $"En az {t.Kalemler.EnAz} satır girilmelidir.";
        return (liste, hatalar);
    }

    private void KalemleriEsitle(VarlikTanim t, long ustId, List<Kayit> satirlar)
    {
        var kt = t.Kalemler!.Varlik;
        var bag = t.Kalemler.Alan;
        var kv = _app.Varlik(kt);
        // Only rows already linked to this parent are candidates for update; any other id,
        // including an id from another parent, makes a new row.
        var mevcut = Db.KolonTam($"SELECT `id` FROM {Db.Q(kt)} WHERE {Db.Q(bag)} = ?", [ustId]);
        var kalan = new List<long>();
        var simdi = Tr.Simdi();
        for (var sira = 0; sira < satirlar.Count; sira++)
        {
            var s = satirlar[sira];
            var sid = s.TamVeyaNull("id");
            var veri = new Kayit();
            foreach (var (alan, a) in kv.Alanlar) if (!a.Sanal && s.ContainsKey(alan)) veri[alan] = DbDegeri(a, s[alan]);
            veri[bag] = ustId;
            // When the item entity has a real "sira" column, it is rewritten from list position
            // starting at 1, so the submitted order becomes the stored order.
            if (kv.Alan("sira") is { Sanal: false }) veri["sira"] = sira + 1L;
            if (sid is long satirId && mevcut.Contains(satirId))
            {
                veri["guncelleme"] = simdi;
                Db.Guncelle(kt, veri, satirId);
                kalan.Add(satirId);
            }
            else
            {
                // Automatic numbers are generated only for inserted item rows that have none, the
                // same as on the parent.
                foreach (var (alan, a) in kv.Alanlar) if (a.Tip == "otomatik_no" && veri[alan] == null) veri[alan] = OtomatikNo(kt, a);
                veri["olusturma"] = simdi;
                veri["guncelleme"] = simdi;
                veri["olusturan_id"] = _app.Kimlik.Kullanici?.Id;
                kalan.Add(Db.Ekle(kt, veri));
            }
        }
        // Stored rows of this parent that were not updated are deleted; with stored ids 4, 5, 6
        // and submitted rows id 5 plus one new row, 5 is updated, one row is inserted and 4 and 6
        // are deleted.
        foreach (var eski in mevcut.Except(kalan)) Db.SilId(kt, eski);
    }

    /// <summary>Kaydedilmek için gelen değerleri tipe/kurala göre doğrular; alan adı → hata.</summary>
    public Dictionary<string, string> AlanlariDogrula(VarlikTanim t, Kayit kayit, IEnumerable<string>? atla = null, long? id = null)
    {
        var hatalar = new Dictionary<string, string>(StringComparer.Ordinal);
        var atlaSet = atla == null ? new HashSet<string>() : new HashSet<string>(atla, StringComparer.Ordinal);
        foreach (var (alan, a) in t.Alanlar)
        {
            // Virtual fields, explicitly skipped fields and fields hidden by their `GosterEger`
            // rule are not checked, so a required field that is hidden for the current choice may
            // stay empty.
            if (a.Sanal || atlaSet.Contains(alan) || !GorunurMu(a, kayit)) continue;
            var deger = kayit[alan];
            // Automatic numbers are exempt from "required" because they are generated on insert
            // after validation.
            if (a.Zorunlu && a.Tip != "otomatik_no")
            {
                if (Cevir.NullVeyaBos(deger)) { hatalar[alan] = "Bu alan zorunludur."; continue; }
                // A required yes/no field must be ticked, not just present, since 0 is a valid
                // stored value.
                if (a.Tip == "evethayir" && !Cevir.Bool(deger)) { hatalar[alan] = "Bu kutu işaretlenmelidir."; continue; }
            }
            // Format errors from `Alan.Dogrula` take precedence; the database lookups below run
            // only when the format is valid and the value is not empty.
            var sorun = Alan.Dogrula(a, deger);
            if (sorun != null) hatalar[alan] = sorun;
            else if (!Cevir.NullVeyaBos(deger))
            {
                // A relation value must name an existing row of the target entity.
                if (a.Tip == "iliski" && a.Varlik != null && Db.DegerTam($"SELECT COUNT(*) FROM {Db.Q(a.Varlik)} WHERE `id` = ?", [Cevir.Tam(deger)]) == 0) hatalar[alan] = "Seçilen kayıt bulunamadı.";
                else if (a.Tip == "kullanici" && Db.DegerTam("SELECT COUNT(*) FROM sistem_kullanici WHERE `id` = ?", [Cevir.Tam(deger)]) == 0) hatalar[alan] = "Seçilen kullanıcı bulunamadı.";
                else if (a.Benzersiz)
                {
                    var parametreler = new List<object?> { deger };
                    var sql = $"SELECT COUNT(*) FROM {Db.Q(t.Anahtar)} WHERE {Db.Q(alan)} = ?";
                    if (id != null && id != 0) { sql += " AND `id` <> ?"; parametreler.Add(id); }
                    if (Db.DegerTam(sql, [..parametreler]) > 0) hatalar[alan] = "Bu değer başka bir kayıtta zaten kullanılıyor.";
                }
            }
        }
        return hatalar;
    }

    public bool GorunurMu(AlanTanim a, Kayit kayit)
    {
        // A field with no condition is visible; otherwise the controlling field's value as text
        // must be one of the listed values.
        if (a.GosterEger == null) return true;
        var deger = Cevir.Metin(kayit[a.GosterEger.Alan]);
        return a.GosterEger.Deger.Contains(deger);
    }

    /// <summary>Formül alanlarını kayıt üzerinde iki turda hesaplar.</summary>
    public void FormulHesapla(VarlikTanim t, Kayit kayit)
    {
        // Definition order is kept, and nothing is done when no field has a formula.
        var formuller = t.Alanlar.Values.Where(a => !string.IsNullOrEmpty(a.Formul)).ToList();
        if (formuller.Count == 0) return;
        // Two passes let a formula read another formula field listed after it. With "toplam = ara
        // + kdv" listed before "kdv = ara * 0.2", the first pass uses the old kdv and the second
        // pass corrects toplam.
        for (var tur = 0; tur < 2; tur++) foreach (var a in formuller) kayit[a.Anahtar] = TipeGoreYuvarla(a, Ifade.Hesapla(a.Formul!, kayit));
    }

    /// <summary>Formül sonucu önce ondalığa çevrilir, sonra tipe göre yuvarlanır.</summary>
    public object TipeGoreYuvarla(AlanTanim a, double sonuc) => TipeGoreYuvarla(a, Cevir.DoubleOndalik(sonuc));
    public object TipeGoreYuvarla(AlanTanim a, decimal sonuc)
    {
        switch (a.Tip)
        {
            // Whole-number rounding goes away from zero, so 2.5 becomes 3 and -2.5 becomes -3; a
            // result outside the `long` range gives 0.
            case "sayi": var yuvarlanmis = Math.Round(sonuc, 0, MidpointRounding.AwayFromZero); return yuvarlanmis is >= long.MinValue and <= long.MaxValue ? (decimal)(long)yuvarlanmis : 0m;
            case "para": return Math.Round(sonuc, 2, MidpointRounding.AwayFromZero);
            // Percent fields default to 2 decimals and other types to 4; the clamp keeps the digit
            // count within 0 to 28, the range decimal rounding accepts.
            case "yuzde": return Math.Round(sonuc, Math.Clamp(a.Basamak ?? 2, 0, 28), MidpointRounding.AwayFromZero);
            default: return Math.Round(sonuc, Math.Clamp(a.Basamak ?? 4, 0, 28), MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Değeri kolona uygun biçime getirir (sayı/boolean/boş değer).</summary>
    private static object? DbDegeri(AlanTanim a, object? deger) => a.Tip == "evethayir"
        ? (Cevir.Bool(deger) ? 1L : 0L)
        : Cevir.NullVeyaBos(deger) ? null : (deger is bool bl ? (bl ? 1L : 0L) : deger);
    /// <summary>
    /// A field has a default when it has a static value, or when its owning entity has a default
    /// hook for it; `&amp;&amp;` binds tighter than `||` here.
    /// </summary>
    private bool VarsayilanVar(AlanTanim a) => a.Varsayilan != null || a.SahipVarlik != null && D.VarsayilanFn(a.SahipVarlik, a.Anahtar) != null;
    public object? VarsayilanCoz(AlanTanim a)
    {
        // A hook default wins over the static value and is called with the application on every
        // use.
        if (a.SahipVarlik != null && D.VarsayilanFn(a.SahipVarlik, a.Anahtar) is { } fn) return fn(_app);
        var v = a.Varsayilan;
        switch (v)
        {
            case FnIsareti: return null; // modül fn kullanır (yukarıda); burası çökmezlik emniyeti
            case "bugun": return Tr.Bugun();
            case "simdi": return Tr.Simdi();
            // The "kullanici" default is null when nobody is signed in.
            case "kullanici": return _app.Kimlik.Kullanici?.Id;
        }
        if (v is string s)
        {
            var m = Regex.Match(s, @"^bugun([+-][0-9]+)$");
            // "bugun+3" gives the date three days ahead and "bugun-1" the day before; without a
            // sign the text is returned as it is.
            if (m.Success) return Tr.TarihEkle(Tr.Bugun(), int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), "day");
        }
        return v;
    }

    /// <summary>{onek}/{yil}/{ay}/{sira} biçimli numara üretir; biçimde yıl varsa sayaç yıla göre ayrılır; çakışmada bir sonrakini dener.</summary>
    public string OtomatikNo(string v, AlanTanim a)
    {
        var bicim = a.Bicim ?? "{onek}-{yil}-{sira}";
        var simdi = Saat.Simdi;
        var yil = simdi.Year.ToString(CultureInfo.InvariantCulture);
        // The counter key is entity and field, plus the current year when the format uses {yil},
        // so yearly formats restart at 1 each year.
        var anahtar = v + "." + a.Anahtar + (bicim.Contains("{yil}") ? "." + yil : "");
        return Db.Islem(() =>
        {
            var sayac = Db.Satir("SELECT `id`, `deger` FROM sistem_sayac WHERE anahtar = ?", [anahtar]);
            // With no counter row the count starts at 0, so the first number uses sequence 1.
            var deger = sayac?.Tam("deger") ?? 0L;
            // Numbers are left-padded to 4 digits by default; `PadLeft` does not cut, so 12345
            // stays five digits.
            var hane = a.Hane ?? 4;
            var ay = simdi.ToString("MM", CultureInfo.InvariantCulture);
            string no;
            // The counter is advanced until the number is unused in the table, so numbers entered
            // by hand are skipped; with counter 7, four digits and prefix "FT", the next number is
            // "FT-2025-0008", or "FT-2025-0009" if that is taken. A format without "{sira}" gives
            // the same number on every pass, so it is used as it is.
            do
            {
                deger++;
                var sira = deger.ToString(CultureInfo.InvariantCulture).PadLeft(hane, '0');
                no = OtomatikNoDesen.Replace(bicim, m => m.Groups[1].Value switch { "onek" => a.Onek ?? "", "yil" => yil, "ay" => ay, _ => sira });
            } while (bicim.Contains("{sira}") && Db.DegerTam($"SELECT COUNT(*) FROM {Db.Q(v)} WHERE {Db.Q(a.Anahtar)} = ?", [no]) > 0);
            // The counter stores the last number handed out, including numbers skipped because
            // they were taken.
            if (sayac != null) Db.Guncelle("sistem_sayac", new Kayit { ["deger"] = deger }, sayac.Id);
            else Db.Ekle("sistem_sayac", new Kayit { ["anahtar"] = anahtar, ["deger"] = deger });
            return no;
        });
    }

    // --- kayıt silme --------------------------------------------------------------------

    public void Sil(string v, long id)
    {
        var t = _app.Varlik(v);
        // The existence check runs before `Silinemez`, so a missing record reports "not found"
        // even for entities that cannot be deleted.
        var kayit = Bul(v, id) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı.");
        if (t.Silinemez) throw new Hata($"{t.Tekil} kayıtları silinemez.");
        var ek = new List<string>();
        // File paths are collected before the rows are deleted, because the record and its
        // attachment rows are gone afterwards.
        foreach (var (alan, a) in t.Alanlar)
            if ((a.Tip is "dosya" or "resim") && !Cevir.Bos(kayit[alan])) ek.Add(Cevir.Metin(kayit[alan])!);
        ek.AddRange(Db.Kolon("SELECT yol FROM sistem_ek WHERE varlik = ? AND kayit_id = ?", [v, id]).Select(Cevir.Metin)!);
        Db.Islem(() =>
        {
            // The before-delete hook runs first inside the transaction, before the reference check
            // below.
            _app.Davranis.SilOnceFn(v)?.Invoke(kayit.Kopya(), _app); // silme öncesi davranış
            // Bu kayda bağlı kayıt varsa silme reddedilir.
            foreach (var (vAd, vt) in _app.Tanim.Varliklar)
                foreach (var (alan, a) in vt.Alanlar)
                    if (a.Tip == "iliski" && a.Varlik == v && !a.Sanal
                        && !(t.Kalemler is { } tkl && tkl.Varlik == vAd && tkl.Alan == alan)
                        && Say(vAd, new Kosul { [alan] = id }) is { } baglanti && baglanti > 0)
                        throw new Hata($"Bu kayıt silinemez: {baglanti} adet «{vt.Baslik}» kaydı bu kayda bağlı. Önce o kayıtları silin ya da değiştirin.");
            // Item rows are removed with one DELETE, without per-row hooks or reference checks.
            if (t.Kalemler != null)
                Db.Sorgu($"DELETE FROM {Db.Q(t.Kalemler.Varlik)} WHERE {Db.Q(t.Kalemler.Alan)} = ?", [id]);
            Db.Sorgu("DELETE FROM sistem_ek WHERE varlik = ? AND kayit_id = ?", [v, id]);
            Db.Sorgu("DELETE FROM sistem_not WHERE varlik = ? AND kayit_id = ?", [v, id]);
            Db.SilId(v, id);
            _app.Davranis.SilSonraFn(v)?.Invoke(kayit.Kopya(), _app);
            _app.KayitEkle("sil", v, id, GorunumAdi(v, kayit));
        });
        OnbellekTemizle();
        // Files are deleted only after the transaction and the cache clear, skipping any path
        // `Uygulama.BagliDosyaMi` reports as linked; I/O and permission errors are ignored, so the
        // delete counts as done even when a file stays on disk.
        foreach (var ad in ek) if (!Uygulama.BagliDosyaMi(ad)) { var full = _app.DosyaYolu(ad); if (full != null) try { File.Delete(full); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>Yetki + kapsam denetimli silme; dönüş: üst varlığın anahtarı (kalem silinirse üst sayfaya).</summary>
    public string YetkiliSil(string v, long id)
    {
        var t = _app.Varlik(v);
        // Both the entity-level "sil" permission and the record's scope must pass before deleting.
        if (!_app.Kimlik.Izin(v, "sil") || !ErisimVar(v, id)) throw new Hata(YetkiYokMesaji);
        Sil(v, id);
        return t.KalemUst ?? v;
    }

    /// <summary>Okuma için yetki + kapsam denetimi.</summary>
    public void ErisimDenetle(string v, long id, string islem = "oku")
    {
        // The action name defaults to "oku", and callers can pass another action to check it with
        // the same scope test.
        if (!_app.Kimlik.Izin(v, islem) || !ErisimVar(v, id)) throw new Hata(YetkiYokMesaji);
    }

    // --- görünüm adı -------------------------------------------------------------------

    private readonly Dictionary<string, string> _gorunumOnbellek = new(StringComparer.Ordinal);
    /// <summary>
    /// A private object used only as the lock for the name cache.
    /// </summary>
    private readonly object _onbellekKilit = new();

    public string GorunumAdi(string v, long id)
    {
        var anahtar = v + "#" + id.ToString(CultureInfo.InvariantCulture);
        // The lock is held only for cache reads and writes; the lookup and name building run
        // outside it, so two callers may build the same name at once, which is harmless because
        // both write the same value, or one may read the placeholder cached below.
        lock (_onbellekKilit) if (_gorunumOnbellek.TryGetValue(anahtar, out var onb)) return onb;
        var k = Bul(v, id);
        // A missing record is cached as "#id (silinmiş)" and keeps that text until the cache is
        // cleared.
        if (k == null) { var bulunmadi = "#" + id.ToString(CultureInfo.InvariantCulture) + " (silinmiş)"; lock (_onbellekKilit) _gorunumOnbellek[anahtar] = bulunmadi; return bulunmadi; }
        // "Tekil #id" is cached while the name is built, so a relation that leads back to this
        // record reads it instead of recursing without end.
        lock (_onbellekKilit) _gorunumOnbellek[anahtar] = _app.Varlik(v).Tekil + " #" + id.ToString(CultureInfo.InvariantCulture);
        // The record overload builds the name and replaces the cached text with it.
        return GorunumAdi(v, k);
    }
    public string GorunumAdi(string v, Kayit kayit)
    {
        var t = _app.Varlik(v);
        var sablon = t.Gorunum;
        string ad;
        // A template with braces fills each {field}, a template of "id" gives "Tekil #id", and any
        // other template is the key of a single field.
        if (sablon.Contains('{'))
        {
            ad = Regex.Replace(sablon, @"\{([a-z0-9_]+)\}", m =>
            {
                var a = t.Alan(m.Groups[1].Value);
                // A name that is not a defined field is read straight from the record, so system
                // columns such as "id" can appear in templates.
                if (a == null) return Cevir.Metin(kayit[m.Groups[1].Value]) ?? "";
                // Related fields expand to the target's display name; a relation that points back
                // along the chain reads the placeholder that GorunumAdi(v, id) cached.
                if (a.Tip == "iliski") return !Cevir.Bos(kayit[a.Anahtar]) && a.Varlik != null ? GorunumAdi(a.Varlik, Cevir.Tam(kayit[a.Anahtar])) : "";
                // Other fields use their display form, such as a formatted amount or an option
                // label.
                return Alan.Goster(a, kayit[a.Anahtar], _app, kayit);
            });
            // Whitespace is collapsed and separator characters are trimmed from both ends, so
            // "{kod} - {adi}" with an empty "adi" gives "K01" instead of "K01 -".
            ad = Regex.Replace(ad, @"\s+", " ").Trim(' ', '-', '–', '·', ',');
        }
        else if (sablon == "id") ad = t.Tekil + " #" + Cevir.Metin(kayit["id"]);
        else
        {
            var a = t.Alanlar[sablon];
            // A single relation field shows the target's display name; any other field shows its
            // display form.
            ad = a.Tip == "iliski" && !Cevir.Bos(kayit[sablon]) && a.Varlik != null ? GorunumAdi(a.Varlik, Cevir.Tam(kayit[sablon])) : Alan.Goster(a, kayit[sablon], _app, kayit);
        }
        // An empty result falls back to "Tekil #id", or "Tekil #?" when the record has no id.
        if (ad.Length == 0) ad = t.Tekil + " #" + (kayit.Var("id") ? Cevir.Metin(kayit["id"]) : "?");
        // Records with an id store the finished name, overwriting any placeholder cached by the id
        // overload.
        if (kayit.Var("id")) lock (_onbellekKilit) _gorunumOnbellek[v + "#" + Cevir.Tam(kayit["id"]).ToString(CultureInfo.InvariantCulture)] = ad;
        return ad;
    }

    /// <summary>Düzenlemede: eski → yeni farkı özet olsun diye.</summary>
    private string FarkOzeti(VarlikTanim t, Kayit eski, Kayit yeni)
    {
        // With a null new record the summary is empty.
        if (yeni == null) return "";
        var parcalar = new List<string>();
        foreach (var (alan, a) in t.Alanlar)
            if (!a.Sanal && a.Tip is not ("dosya" or "resim"))
            {
                var onceki = eski[alan];
                var simdiki = yeni[alan];
                if (Cevir.AyniMi(onceki, simdiki)) continue;
                parcalar.Add(a.Etiket + ": " + Tr.Kisalt(Alan.Goster(a, onceki, _app), 40) + " → " + Tr.Kisalt(Alan.Goster(a, simdiki, _app), 40));
                // After 8 changes, "…" is added and the rest are left out, keeping the audit text
                // short.
                if (parcalar.Count >= 8) { parcalar.Add("…"); break; }
            }
        // The result is the display name, followed by " — " and the changes joined with "; " when
        // there are any.
        return GorunumAdi(t.Anahtar, yeni) + (parcalar.Count > 0 ? " — " + string.Join("; ", parcalar) : "");
    }

    // --- ilişkili (yabancı anahtar) alan yardımı -------------------------------------------

    /// <summary>Görünüm adı önbelleğini temizler.</summary>
    public void OnbellekTemizle() { lock (_onbellekKilit) _gorunumOnbellek.Clear(); }
    public string ListeKosulSql(VarlikTanim t, ListeIstegi istek, List<object?> p)
    {
        var filtre = new Kosul();
        foreach (var (anahtar, ham) in istek.Filtreler)
        {
            var deger = (ham ?? "").Trim();
            // Empty filter values are skipped, so an empty filter box does not restrict the list.
            if (deger.Length == 0) continue;
            // "alan__bas" / "alan__bit": tarih aralığı filtresi.
            var aralik = Regex.Match(anahtar, @"^([a-z0-9_]+)__(bas|bit)$");
            // Range keys apply only to fields the entity defines; for a "tarihsaat" field, "__bas"
            // adds " 00:00:00" and "__bit" adds " 23:59:59" so the whole end day is included, and
            // a value `Alan.TarihCoz` cannot read drops the filter.
            if (aralik.Success && t.Alanlar.TryGetValue(aralik.Groups[1].Value, out var aAlan))
            {
                if (Alan.TarihCoz(deger) is { } tarih)
                {
                    var basla = aralik.Groups[2].Value == "bas";
                    filtre[aralik.Groups[1].Value + (basla ? " >=" : " <=")] =
                        aAlan.Tip == "tarihsaat" ? tarih + (basla ? " 00:00:00" : " 23:59:59") : tarih;
                }
            }
            else if (KolonVar(t, anahtar)) filtre[anahtar] = deger == "__bos" ? null : deger; // "__bos" = boş olanları göster
        }
        Kosul? rol = D.ListeKosulFn(t.Anahtar)?.Invoke(_app);
        // The role condition is added to the user filters, both holding on a shared key, so it
        // always applies to list queries.
        if (rol != null) filtre = Kosul.Kesisim(filtre, rol);
        // An extra condition from the request is joined the same way, so callers cannot widen the
        // list past the role scope.
        if (istek.EkKosul != null) filtre = Kosul.Kesisim(filtre, istek.EkKosul);
        var parcalar = new List<string> { KosulSql(t, filtre, p) };
        var arama = (istek.Arama ?? "").Trim();
        // Search is added only when there is text and the entity has search fields; each field is
        // tested and the tests are ORed together.
        if (arama.Length > 0 && t.AraAlanlari.Count > 0)
        {
            var or = new List<string>();
            // One parameter is added per field, after those `KosulSql` added, matching the order
            // of the ? marks.
            foreach (var k in t.AraAlanlari) { or.Add(Db.AraIfadesi(Db.Q(k))); p.Add(Db.AraDegeri(arama)); }
            // Text of digits only also matches the record id, so typing "42" finds record 42.
            if (arama.All(char.IsAsciiDigit)) { or.Add("`id` = ?"); p.Add(Cevir.Tam(arama)); }
            parcalar.Add("(" + string.Join(" OR ", or) + ")");
        }
        return string.Join(" AND ", parcalar);
    }
    public ListeSonucu ListeSorgula(string v, ListeIstegi? istek = null)
    {
        istek ??= new ListeIstegi();
        var t = _app.Varlik(v);
        var p = new List<object?>();
        var sql = ListeKosulSql(t, istek, p);
        var sirala = t.Sirala;
        // İstenen sıralama yalnız geçerli bir kolonsa uygulanır.
        var siraIstek = istek.Siralama ?? "";
        // A requested sort is used only when it names a real column; "-tarih" becomes "tarih DESC"
        // and "tarih" becomes "tarih ASC".
        if (siraIstek.Length > 0 && KolonVar(t, siraIstek.TrimStart('-')))
            sirala = siraIstek.TrimStart('-') + (siraIstek.StartsWith('-') ? " DESC" : " ASC");
        // The total counts every matching row, not just the current page.
        var toplam = (int)Db.DegerTam($"SELECT COUNT(*) FROM {Db.Q(v)} WHERE {sql}", [..p]);
        // Without a page size the entity's setting is clamped to 5 to 200; a size of 0 or less
        // becomes 50000.
        var adet = istek.Adet is null ? Math.Clamp(t.SayfaBasina, 5, 200) : istek.Adet <= 0 ? 50000 : istek.Adet.Value; // 0 = tüm kayıtlar (yazdırma)
        // There is at least one page even when nothing matches; 45 rows at 20 per page give 3
        // pages.
        var sayfaSayisi = Math.Max(1, (int)Math.Ceiling(toplam / (double)adet));
        // The page number is clamped to the range, so page 0 shows page 1 and page 9 of 3 shows
        // page 3, with offset (3 - 1) × 20 = 40.
        var sayfa = Math.Clamp(istek.Sayfa, 1, sayfaSayisi);
        var kayitlar = Db.Satirlar(
            $"SELECT * FROM {Db.Q(v)} WHERE {sql} ORDER BY {SiralaSql(t, sirala)} LIMIT {adet.ToString(CultureInfo.InvariantCulture)} OFFSET {((sayfa - 1) * adet).ToString(CultureInfo.InvariantCulture)}",
            [..p]).Select(r => SanalEkle(t, r)).ToList();
        var toplamlar = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var toplamDovizleri = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var alan in t.ListeAlanlari)
        {
            var a = t.Alanlar[alan];
            if (!a.Toplam || a.Sanal || !a.Sayisal) continue;
            // Column totals are summed over all matching rows, not only the rows on the page.
            toplamlar[alan] = Db.DegerOndalik($"SELECT COALESCE(SUM({Db.Q(alan)}),0) FROM {Db.Q(v)} WHERE {sql}", [..p]);
            if (a.Tip == "para" && !string.IsNullOrEmpty(a.DovizAlani) && KolonVar(t, a.DovizAlani))
            {
                // At most three distinct currency values among non-zero amounts are read, which is
                // enough to tell one currency from several.
                var simgeler = Db.Satirlar(
                    $"SELECT DISTINCT {Db.Q(a.DovizAlani)} AS d FROM {Db.Q(v)} WHERE ({sql}) AND {Db.Q(alan)} IS NOT NULL AND {Db.Q(alan)} <> 0 LIMIT 3",
                    [..p])
                    .Select(r => Tr.DovizSimgesi(Cevir.Metin(r["d"])!))
                    .Distinct()
                    .ToList();
                // A single currency gives its symbol, no rows give the field's own symbol or "₺",
                // and mixed currencies give null.
                toplamDovizleri[alan] = simgeler.Count == 1 ? simgeler[0] : simgeler.Count == 0 ? (a.Simge ?? "₺") : null;
            }
        }
        // Satır rengi: varlığın renk işlevi varsa sayfadaki kayıtlar için hesaplanır.
        var renkler = new Dictionary<long, string>();
        // Colours are computed only for the rows on the page; an empty or null colour adds no
        // entry.
        if (D.SatirRengiFn(v) is { } renkFn)
            foreach (var k in kayitlar) { var renk = renkFn(k, _app); if (!string.IsNullOrEmpty(renk)) renkler[k.Id] = renk!; }
        return new ListeSonucu { Varlik = t, Kayitlar = kayitlar, Toplam = toplam, Sayfa = sayfa, SayfaSayisi = sayfaSayisi, Adet = adet, Siralama = sirala, Toplamlar = toplamlar, ToplamDovizleri = toplamDovizleri, SatirRenkleri = renkler };
    }
    /// <summary>Varlık ayarı: satıra arka plan rengi.</summary>
    public string? SatirRengi(string v, Kayit k) => D.SatirRengiFn(v)?.Invoke(k, _app);
    /// <summary>
    /// Filtre çubuğu için: hedef varlık küçükse tüm seçenekler, değilse null (seçim arama ile yapılır).
    /// </summary>
    public List<IliskiSecenegi>? IliskiFiltreSecenekleri(AlanTanim a, int sinir = 300)
    {
        if (a.Varlik == null) return null;
        // The size check counts every row of the target without scope; the list below applies the
        // relation condition and the user's scope and is capped at `sinir`.
        if (Say(a.Varlik) > sinir) return null;
        return Listele(a.Varlik, Kosul.Kesisim(a.IliskiKosul, ErisimKosulu(a.Varlik)), limit: sinir)
            .Select(k => new IliskiSecenegi(k.Id, GorunumAdi(a.Varlik, k))).OrderBy(x => x.Ad, DogalSiralama.Ornek).ToList();
    }
    /// <summary>Form seçenekleri: hedef çok kayıtlıysa ve doldurma yoksa arama moduna döner.</summary>
    public IliskiListesi FormIliskiSecenekleri(AlanTanim a, object? mevcutDeger = null)
    {
        // Throws when the field has no target entity.
        var hedef = a.Varlik ?? throw new Hata("İlişki hedefi yok: " + a.Anahtar);
        var kosul = Kosul.Kesisim(a.IliskiKosul, ErisimKosulu(hedef));
        var toplam = Say(hedef, kosul);
        var mevcut = Cevir.TamVeyaNull(mevcutDeger);
        var doldurur = a.Doldur is { Count: > 0 };
        // Above 400 reachable targets, and when the field fills other fields from the chosen
        // record, the form switches to search mode with only the current value as an option.
        if (toplam > 400 && !doldurur)
        {
            var secenekler = new List<IliskiSecenegi>();
            // A null or non-positive current value compares false here, so no option is added.
            if (mevcut > 0) secenekler.Add(new IliskiSecenegi(mevcut!.Value, GorunumAdi(hedef, mevcut.Value)));
            return new IliskiListesi(true, secenekler, toplam);
        }
        var ht = _app.Varlik(hedef);
        // Up to 1000 targets are listed in the target's default order, each option carrying its
        // record.
        var sonuc = Listele(hedef, kosul, ht.Sirala, 1000).Select(k => new IliskiSecenegi(k.Id, GorunumAdi(hedef, k), k)).ToList();
        // The current value is added when it is missing from the list, for example beyond the
        // first 1000 rows or outside the condition, so the form can still show it.
        if (mevcut > 0 && sonuc.All(s => s.Id != mevcut)) sonuc.Add(new IliskiSecenegi(mevcut!.Value, GorunumAdi(hedef, mevcut.Value), Bul(hedef, mevcut.Value)));
        return new IliskiListesi(false, sonuc, toplam);
    }

    /// <summary>«ilişki ara» uç noktası: arama alanlarında aranır; yalnız erişilebilen kayıtlar döner.</summary>
    public List<IliskiSecenegi> IliskiAra(string v, string? q, int limit = 20, Kosul? ekKosul = null)
    {
        var t = _app.Varlik(v);
        // A user without read permission gets an empty list instead of an error.
        if (!_app.Kimlik.Izin(v, "oku")) return new();
        var arama = (q ?? "").Trim();
        var p = new List<object?>();
        var or = new List<string>();
        // Without search fields the display template is tried as a column, and it is kept only if
        // `KolonVar` accepts it.
        var liste = t.AraAlanlari.Count > 0 ? t.AraAlanlari : new List<string> { t.Gorunum };
        foreach (var alan in liste)
            if (KolonVar(t, alan)) { or.Add(Db.AraIfadesi(Db.Q(alan))); p.Add(Db.AraDegeri(arama)); }
        var parcalar = new List<string>();
        if (or.Count > 0 && arama.Length > 0) parcalar.Add("(" + string.Join(" OR ", or) + ")");
        else p.Clear();
        var kosul = Kosul.Kesisim(ErisimKosulu(v), ekKosul);
        // Scope and extra conditions are added after the search part, and their parameters follow
        // the search parameters.
        if (!kosul.Bos) parcalar.Add(KosulSql(t, kosul, p));
        // The limit is at least 1.
        var sql = "SELECT * FROM " + Db.Q(v) + (parcalar.Count > 0 ? " WHERE " + string.Join(" AND ", parcalar) : "") + " ORDER BY " + SiralaSql(t, t.Sirala) + " LIMIT " + Math.Max(1, limit).ToString(CultureInfo.InvariantCulture);
        return Db.Satirlar(sql, [..p]).Select(k => SanalEkle(t, k)).Select(k => new IliskiSecenegi(k.Id, GorunumAdi(v, k), k)).ToList();
    }

    // --- form, detay, döküm ---------------------------------------------------------------

    public List<(string Ad, List<AlanTanim> Alanlar)> FormGruplari(VarlikTanim t)
    {
        var gruplar = new List<(string, List<AlanTanim>)>();
        foreach (var (alan, a) in t.Alanlar)
        {
            // Virtual fields, form-hidden fields and the item link field do not appear on the
            // form.
            if (a.Sanal || a.FormdanGizle || alan == t.KalemBaglanti) continue;
            var ad = a.Grup ?? "";
            // Groups keep the order in which their first field appears; fields without a group
            // share the "" group.
            var i = gruplar.FindIndex(x => x.Item1 == ad);
            if (i < 0) { gruplar.Add((ad, [])); i = gruplar.Count - 1; }
            gruplar[i].Item2.Add(a);
        }
        return gruplar;
    }
    /// <summary>Kalem satırı sütunları: sira, bağlantı alanı, sanal ve formdan gizli alanlar hariç.</summary>
    public List<AlanTanim> KalemSutunlari(VarlikTanim kt, string baglanti) =>
        kt.Alanlar.Values.Where(a => !a.Sanal && !a.FormdanGizle && a.Anahtar != baglanti && a.Anahtar != "sira").ToList();

    public FormVerisi FormHazirla(string v, long? id = null, IEnumerable<KeyValuePair<string, object?>>? onDegerler = null)
    {
        var t = _app.Varlik(v);
        // Writing needs the "yaz" permission and a writable entity, for new and existing records
        // alike.
        if (!_app.Kimlik.Izin(v, "yaz") || t.SaltOkunur) throw new Hata(YetkiYokMesaji);
        if (id is 0) id = null;
        Kayit kayit;
        if (id != null)
        {
            kayit = Bul(v, id.Value) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı.");
            // Scope is checked after existence, so a missing record reports "not found" before "no
            // permission".
            if (!ErisimVar(v, id.Value)) throw new Hata(YetkiYokMesaji);
        }
        else
        {
            kayit = new Kayit();
            // Ön değerler: null ve liste değerler yok sayılır, yerine varsayılan kullanılır.
            var on = onDegerler == null ? new Kayit() : new Kayit(onDegerler);
            // For a new record, preset values win over defaults; null and list presets fall
            // through to the default when there is one.
            foreach (var (alan, a) in t.Alanlar)
                if (!a.Sanal && on.ContainsKey(alan) && on[alan] != null && !Cevir.ListeMi(on[alan])) kayit[alan] = Alan.GirdidenAl(a, on[alan]);
                else if (!a.Sanal && VarsayilanVar(a)) kayit[alan] = VarsayilanCoz(a);
        }
        var onceFn = D.FormOnceFn(v);
        // The form hook gets a copy and may return a replacement record for the form.
        if (onceFn != null) { var d = onceFn(kayit.Kopya(), _app, id); if (d != null) kayit = d; }
        // Formulas are computed so calculated fields show values before the first save.
        FormulHesapla(t, kayit);
        // Item rows are loaded only for existing records of entities with items.
        var kalemler = id is { } kid && t.Kalemler != null ? Kalemler(v, kid) : new List<Kayit>();
        var baslik = id != null ? GorunumAdi(v, Bul(v, id.Value)!) + " — düzenle" : t.YeniMetni;
        return new FormVerisi { Varlik = t, Id = id, Kayit = kayit, Kalemler = kalemler, Baslik = baslik,
            Gruplar = FormGruplari(t), KalemSutunlari = t.Kalemler == null ? null : KalemSutunlari(_app.Varlik(t.Kalemler.Varlik), t.Kalemler.Alan) };
    }

    /// <summary>Form gövdesinden düzenlenebilir alanları alır; gelmeyen onay kutuları işaretsiz, çoklu seçimler boş sayılır.</summary>
    public Kayit FormGirdisi(string v, IEnumerable<KeyValuePair<string, object?>> formDegerleri)
    {
        var t = _app.Varlik(v);
        var ham = new Kayit(formDegerleri);
        var girdi = new Kayit();
        foreach (var (alan, a) in t.Alanlar)
            if (a.FormdaDuzenlenir)
            {
                // Only fields that can be edited on the form are taken, so other posted keys are
                // ignored.
                if (ham.ContainsKey(alan)) girdi[alan] = ham[alan];
                else if (a.Tip == "evethayir") girdi[alan] = 0L;
                else if (a.Tip == "coklusecim") girdi[alan] = new List<string>();
            }
        return girdi;
    }
    /// <summary>
    /// Form kayıt yolu: yetki, kapsam ve rol kısıtlı alan denetimleriyle kaydeder.
    /// </summary>
    public long FormKaydet(string v, long? id, IEnumerable<KeyValuePair<string, object?>> formDegerleri, IEnumerable<IEnumerable<KeyValuePair<string, object?>>>? kalemler = null)
    {
        var t = _app.Varlik(v);
        if (!_app.Kimlik.Izin(v, "yaz") || t.SaltOkunur) throw new Hata(YetkiYokMesaji);
        // Scope is checked only for existing ids; new records have no row yet.
        if (id is > 0 && !ErisimVar(v, id.Value)) throw new Hata(YetkiYokMesaji);
        var girdi = FormGirdisi(v, formDegerleri);
        // Fields this user's role may not edit are removed, and on update `Kaydet` then keeps
        // their stored values.
        RolKisitliAlanlariSuz(t, girdi, id is not (> 0));
        // For an entity with items, a missing item list becomes an empty one, so the item sync
        // runs and deletes stored rows the form did not send.
        return Kaydet(v, girdi, id, t.Kalemler != null ? (kalemler ?? []) : null);
    }

    /// <summary>Rol kısıtlı alan bu kişinin rolüne göre düzenlenebilir değilse, gönderilen değeri süzer.</summary>
    public void RolKisitliAlanlariSuz(VarlikTanim t, Kayit girdi, bool yeniKayit)
    {
        foreach (var (alan, a) in t.Alanlar)
            if (a.RolKisitli && girdi.ContainsKey(alan) && !_app.Kimlik.AlaniDuzenler(a, yeniKayit)) girdi.Remove(alan);
    }

    public KayitDetayi Detay(string v, long id)
    {
        var t = _app.Varlik(v);
        if (!_app.Kimlik.Izin(v, "oku")) throw new Hata(YetkiYokMesaji);
        // Existence is checked before scope, as in the form path.
        var kayit = Bul(v, id) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı (silinmiş olabilir).");
        if (!ErisimVar(v, id)) throw new Hata(YetkiYokMesaji);
        (string Varlik, long Id)? ust = t.KalemUst != null && t.KalemBaglanti != null && !Cevir.Bos(kayit[t.KalemBaglanti])
            ? (t.KalemUst, Cevir.Tam(kayit[t.KalemBaglanti])) : null;
        // Bölümler: gruba göre alan etiket→değer.
        var bolumler = new List<(string Grup, List<AlanSatiri> Alanlar)>();
        foreach (var (alan, a) in t.Alanlar)
        {
            // Form-hidden stored fields are skipped unless marked for the detail page; virtual
            // fields are shown.
            if (a.FormdanGizle && !a.Sanal && !a.DetaydaGoster) continue;
            // Fields hidden by their `GosterEger` rule for this record are left out.
            if (!GorunurMu(a, kayit)) continue;
            var grup = a.Grup ?? "";
            var i = bolumler.FindIndex(x => x.Grup == grup);
            if (i < 0) { bolumler.Add((grup, [])); i = bolumler.Count - 1; }
            var dolu = _app.Kimlik.AlaniGorur(a) ? kayit[alan] : null; // maskeli: detay sayfasında da gizlenir
            bolumler[i].Alanlar.Add(new AlanSatiri(a, a.Etiket, Alan.Goster(a, kayit[alan], _app, kayit), dolu));
        }
        return new KayitDetayi
        {
            Varlik = t, Kayit = kayit, Ad = GorunumAdi(v, kayit), UstKayit = ust, Bolumler = bolumler,
            Kalemler = t.Kalemler == null ? null : KalemTablosuOlustur(t, kayit),
            AltListeler = t.AltListeler ? AltListeleriOlustur(v, t, kayit) : [],
            Islemler = GorunurIslemler(v, kayit), Belgeler = GorunurBelgeler(v, kayit),
            Notlar = _app.Notlar.Listele(v, id), Ekler = _app.Ekler.Listele(v, id),
            Gecmis = Db.Satirlar("SELECT * FROM sistem_kayit WHERE varlik = ? AND kayit_id = ? ORDER BY id DESC LIMIT 10", [v, id]),
            Olusturma = Tr.TarihSaatBicim(kayit["olusturma"]), Olusturan = _app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id")),
            Guncelleme = Tr.TarihSaatBicim(kayit["guncelleme"]),
            Yazabilir = _app.Kimlik.Izin(v, "yaz") && !t.SaltOkunur, Silebilir = _app.Kimlik.Izin(v, "sil") && !t.Silinemez,
            Yazdirilabilir = t.Yazdir,
            DetayEkVar = D.DetayEkFn(v) != null
        };
    }

    public List<IslemTanim> GorunurIslemler(string v, Kayit kayit)
    {
        var t = _app.Varlik(v);
        var sonuc = new List<IslemTanim>();
        foreach (var d in t.Islemler)
        {
            // Each action is shown only when its hook condition, if any, accepts the record and
            // the user's role is allowed.
            var kosul = D.IslemKosuluFn(v, d.Sira);
            if (kosul != null && !kosul(kayit, _app)) continue;
            if (d.Roller != null && !_app.Kimlik.RolIzinli(d.Roller)) continue;
            sonuc.Add(d);
        }
        return sonuc;
    }

    public List<BelgeTanim> GorunurBelgeler(string v, Kayit kayit)
    {
        var sonuc = new List<BelgeTanim>();
        foreach (var b in _app.Tanim.Belgeler.Values)
        {
            // Only documents of this entity that the user's role may use are considered; a
            // document without a condition hook is shown.
            if (b.Varlik != v || !_app.Kimlik.RolIzinli(b.Roller)) continue;
            var kosul = D.BelgeKosuluFn(b.Anahtar);
            if (kosul == null || kosul(kayit, _app)) sonuc.Add(b);
        }
        return sonuc;
    }

    /// <summary>
    /// Kalemli bir kaydın kalem tablosunu (satırlar + toplam satırı) oluşturur.
    /// </summary>
    public KalemTablosu KalemTablosuOlustur(VarlikTanim t, Kayit kayit)
    {
        var kalem = t.Kalemler ?? throw new Hata(t.Anahtar + " kalemli bir varlık değil.");
        var kt = _app.Varlik(kalem.Varlik);
        var sutunlar = KalemSutunlari(kt, kalem.Alan);
        // Rows are loaded in the same order as on the form, with "sira" first when the entity has
        // that column.
        var satirKayitlari = Kalemler(t.Anahtar, kayit.Id);
        var satirlar = satirKayitlari
            .Select(s => sutunlar.Select(a => Alan.Goster(a, s[a.Anahtar], _app, s)).ToList()).ToList();
        List<string?>? toplamlar = null;
        // Toplam satırı yalnız tabloda görünen sütunlar için doldurulur.
        if (kalem.Toplamlar.Count > 0)
        {
            // The map goes from item field to parent total field, so a column can find its total.
            var ters = kalem.Toplamlar.ToDictionary(x => x.Value, x => x.Key, StringComparer.Ordinal);
            // The totals row lines up with the columns, with null where a column has no total;
            // parent totals read 0 when unset.
            toplamlar = sutunlar.Select(a => ters.TryGetValue(a.Anahtar, out var ust)
                ? Alan.Goster(t.Alanlar[ust], kayit[ust] ?? 0L, _app, kayit) : null).ToList();
        }
        return new KalemTablosu { Tanim = kalem, Sutunlar = sutunlar, Kayitlar = satirKayitlari, Satirlar = satirlar, ToplamSatiri = toplamlar };
    }

    private List<AltListe> AltListeleriOlustur(string v, VarlikTanim t, Kayit kayit)
    {
        var liste = new List<AltListe>();
        foreach (var (av, vt) in _app.Tanim.Varliklar)
        {
            // Entities the user may not read produce no child list.
            if (!_app.Kimlik.Izin(av, "oku")) continue;
            foreach (var (alan, a) in vt.Alanlar)
            {
                if (a.Tip != "iliski" || a.Varlik != v || a.Sanal || a.AltListedeGizle) continue;
                if (t.Kalemler != null && t.Kalemler.Varlik == av) continue; // kalemler detayda tablo olarak gösterilir
                // Entities that are themselves items of another entity get no child lists.
                if (vt.KalemUst != null) continue; // alt kaydın altında alt liste göstermek ağacı şişirir
                // Children are those whose relation field points at this record, limited by the
                // child entity's scope; up to 8 are listed.
                Kosul kosul = Kosul.Kesisim(ErisimKosulu(av), new Kosul { [alan] = kayit.Id });
                var toplam = Say(av, kosul);
                var son = Listele(av, kosul, limit: 8);
                // Up to four list columns are shown, excluding the link field, which would repeat
                // this record.
                var sutunlar = vt.ListeAlanlari.Where(la => la != alan).Take(4).Select(la => vt.Alanlar[la]).ToList();
                // Aynı varlığa birden çok ilişki alanı varsa başlığa alan etiketi eklenir.
                var baslik = vt.Baslik + (toplam > 0 ? $" ({toplam})" : "");
                // When one entity has several relation fields to this entity, each list title gets
                // the field label so the lists can be told apart.
                if (vt.Alanlar.Values.Count(x => x.Tip == "iliski" && x.Varlik == v) > 1) baslik += " — " + a.Etiket;
                liste.Add(new AltListe { Varlik = vt, BaglantiAlani = a, Baslik = baslik,
                    Toplam = toplam, Kayitlar = son, Sutunlar = sutunlar, Ekleyebilir = _app.Kimlik.Izin(av, "yaz") && !vt.SaltOkunur });
            }
        }
        return liste;
    }

    public KayitDokumu Dokum(string v, long id)
    {
        var t = _app.Varlik(v);
        if (!_app.Kimlik.Izin(v, "oku")) throw new Hata(YetkiYokMesaji);
        // Existence is checked before scope, like in `Detay`.
        var kayit = Bul(v, id) ?? throw new Hata("Kayıt bulunamadı.");
        if (!ErisimVar(v, id)) throw new Hata(YetkiYokMesaji);
        var ciftler = new List<(string Etiket, string Deger)>();
        var uzun = new List<(string Etiket, string Deger)>();
        foreach (var (alan, a) in t.Alanlar)
        {
            // Fields hidden by their `GosterEger` rule, file fields and form-hidden stored fields
            // are left out of the print view.
            if (!GorunurMu(a, kayit)) continue;
            if (a.Tip is "dosya" or "resim") continue;
            if (a.FormdanGizle && !a.Sanal) continue;
            var deger = Alan.Goster(a, kayit[alan], _app, kayit);
            // Long text goes to its own section and is dropped when empty; every other field is
            // printed as a label/value pair, even when empty.
            if (a.Tip == "uzunmetin")
            { if (deger.Length > 0) uzun.Add((a.Etiket, deger)); }
            else ciftler.Add((a.Etiket, deger));
        }
        KalemTablosu? kalem = null;
        var kalemToplamlari = new List<(string Etiket, string Deger)>();
        if (t.Kalemler != null)
        {
            kalem = KalemTablosuOlustur(t, kayit);
            if (t.Kalemler.Toplamlar.Count > 0)
            {
                // The summary lists item totals first, then money formula fields not already
                // listed among the totals.
                foreach (var anahtar in t.Kalemler.Toplamlar.Keys)
                    kalemToplamlari.Add((t.Alanlar[anahtar].Etiket, Alan.Goster(t.Alanlar[anahtar], kayit[anahtar] ?? 0L, _app, kayit)));
                // Formülü olan diğer para alanları da özete eklenir.
                foreach (var (anahtar, a) in t.Alanlar)
                    if (!string.IsNullOrEmpty(a.Formul) && a.Tip == "para" && !t.Kalemler.Toplamlar.ContainsKey(anahtar))
                        kalemToplamlari.Add((a.Etiket, Alan.Goster(a, kayit[anahtar] ?? 0L, _app, kayit)));
            }
        }
        // The print date is the creation time when stored, otherwise today.
        return new KayitDokumu { Varlik = t, Kayit = kayit, Baslik = t.Tekil, Ad = GorunumAdi(v, kayit), Ciftler = ciftler, UzunMetinler = uzun, Kalemler = kalem, Toplamlar = kalemToplamlari, Tarih = Tr.TarihBicim(kayit.MetinVeyaNull("olusturma") ?? Tr.Bugun()) };
    }
}
