/*
 * Turns a definition JSON text into a Tanim model, collecting structural problems as text in its
 * Hatalar list instead of throwing, except when the JSON cannot be parsed or is not an object.
 * Yukle unwraps the older packed form and passes the object to Normallestir. Normallestir works in
 * a fixed order: entities first, then the cross-checks that need every entity (relation targets,
 * line items, formulas), then pages, reports, documents, dashboard and menu. Every ".fn" location
 * it accepts is added as a dotted path to FonksiyonYollari. Keys it does not know are kept
 * untouched in each item's Ek dictionary through EkleriAl.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ALMERO.Veri;

/// <summary>
/// Tanım JSON'unu okuyup normalleştirir. Yükleyici tanımadığı anahtarı Ek sözlüğüne koyar ve dokunmaz;
/// .fn taşıyan yolları dışa aktarım listesine ekler. Eski paketli yapı da okunur.
/// </summary>
public static partial class TanimYukleyici
{
    /// <summary>
    /// Allowed values used as reference lists; the checks below match against them with exact,
    /// case-sensitive Contains.
    /// </summary>
    public static readonly string[] Genislikler = { "tam", "yarim", "ucte", "ceyrek", "ikiucte" };
    /// <summary>
    /// Column names the storage layer reserves; a field may not use them, but 'sirala' may sort by
    /// them.
    /// </summary>
    public static readonly string[] SistemKolonlari = { "id", "olusturma", "guncelleme", "olusturan_id" };
    public static readonly string[] KancaAdlari = { "kaydet_once", "kaydet_sonra", "sil_once", "sil_sonra", "form_once", "detay_ek", "liste_kosul" };
    public static readonly string[] IzinSeviyeleri = { "yok", "oku", "yaz", "tam" };
    public static readonly string[] PanoTipleri = { "sayi", "toplam", "grafik", "liste", "ozel" };
    public static readonly string[] OlcumIslemleri = { "topla", "say", "ortalama", "en_cok", "en_az" };

    /// <summary>
    /// Trailing commas and comments in the definition text are tolerated, so hand-edited files with
    /// notes still parse.
    /// </summary>
    private static readonly JsonDocumentOptions JsonSecenek = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>
    /// Parses a definition from text; only a parse failure or a non-object root throws TanimHatasi,
    /// and every other problem ends up in Hatalar.
    /// </summary>
    public static Tanim Yukle(string json)
    {
        JsonNode? kok;
        // The original JsonException is kept as the inner exception so its position details are
        // not lost.
        try { kok = JsonNode.Parse(json, null, JsonSecenek); }
        catch (JsonException e) { throw new TanimHatasi("Tanım JSON okunamadı: " + e.Message, e); }
        if (kok is not JsonObject ham) throw new TanimHatasi("Tanım JSON bir nesne olmalı.");

        // v2 paketli formu: { "tanim": {...}, "fonksiyonlar": [...] }
        List<string>? eskiYollar = null;
        // In the packed form the inner 'tanim' object is normalized, and its 'fonksiyonlar' list
        // replaces the export list, while the outer object's other keys are ignored.
        if (ham["tanim"] is JsonObject icTanim)
        {
            eskiYollar = JsonYardimci.MetinListesi(ham["fonksiyonlar"]);
            ham = icTanim;
        }
        var t = Normallestir(ham);
        // Set after Normallestir so the packed list is not overwritten; in the plain form
        // DisaAktarimFonksiyonlari is left as Normallestir produced it.
        if (eskiYollar != null) t.DisaAktarimFonksiyonlari = eskiYollar;
        return t;
    }

    public static Tanim DosyadanYukle(string yol)
    {
        // Checked up front so a missing file gives a TanimHatasi naming the path instead of a
        // file-system exception.
        if (!File.Exists(yol)) throw new TanimHatasi("Sektör tanım dosyası bulunamadı: " + yol);
        return Yukle(File.ReadAllText(yol));
    }

    /// <summary>Ham JSON nesnesini çağrılabilir modele çevirir; yapısal hataları Hatalar'a ekler.</summary>
    public static Tanim Normallestir(JsonObject t)
    {
        var tanim = new Tanim();
        // Both lists belong to the returned Tanim, so every Add below lands directly in the
        // result.
        var hatalar = tanim.Hatalar;
        var fonkYollari = tanim.FonksiyonYollari;
        // Tanımadığı anahtarlar Ek sözlüğüne gider: motor dokunmaz.
        var bilinen = new HashSet<string>(StringComparer.Ordinal)
        {
            "ad", "kisa_ad", "sektor", "surum", "renk", "ikon", "aciklama", "slogan",
            "roller", "menu", "varliklar", "pano", "raporlar", "sayfalar", "belgeler", "hizli",
            "testler", "demo", "baslangic", "varsayilan_izin", "ayarlar", "gunluk", "_hatalar"
        };
        // '_hatalar' is in the known set, so a stored error list in the input is neither copied
        // into Ek nor read.
        EkleriAl(tanim, t, bilinen);
        tanim.Ad = Metin(t, "ad") ?? "Program";
        // A usable 'kisa_ad' value wins; otherwise the short name falls back to the already
        // resolved Ad, so Ad must be set first.
        tanim.KisaAd = JsonYardimci.Bool(t["kisa_ad"]) ? JsonYardimci.Metin(t["kisa_ad"])! : tanim.Ad;
        tanim.Sektor = Metin(t, "sektor") ?? "";
        tanim.Surum = Metin(t, "surum") ?? "1.0.0";
        tanim.Renk = Metin(t, "renk") ?? "#2563eb";
        tanim.Ikon = Metin(t, "ikon") ?? "kutu";
        tanim.Aciklama = Metin(t, "aciklama") ?? "";
        tanim.Slogan = Metin(t, "slogan") ?? "";
        // Only six-digit hex is accepted: "#2563eb" passes, "#fff" fails, is reported and is reset
        // to the default colour.
        if (!Regex.IsMatch(tanim.Renk, "^#[0-9a-fA-F]{6}$")) { hatalar.Add("renk '#rrggbb' biçiminde olmalı."); tanim.Renk = "#2563eb"; }

        // 'yonetici' is inserted first, so a JSON entry with the same key is skipped by the
        // ContainsKey test and cannot rename it.
        tanim.Roller = new(StringComparer.Ordinal) { ["yonetici"] = "Yönetici" };
        foreach (var (a, v) in JsonYardimci.Ogeler(t["roller"]))
            if (!tanim.Roller.ContainsKey(a)) tanim.Roller[a] = JsonYardimci.Metin(v) ?? a;
        foreach (var a in tanim.Roller.Keys)
            if (!Regex.IsMatch(a, "^[a-z][a-z0-9_]{1,30}$")) hatalar.Add($"Rol anahtarı geçersiz: '{a}' (küçük harf, rakam, alt çizgi).");
        tanim.VarsayilanIzin = Metin(t, "varsayilan_izin") ?? "yaz";
        // An unknown level is reported and replaced by "yaz", so later code always sees one of
        // IzinSeviyeleri.
        if (!IzinSeviyeleri.Contains(tanim.VarsayilanIzin)) { hatalar.Add("varsayilan_izin: yok | oku | yaz | tam olmalı."); tanim.VarsayilanIzin = "yaz"; }

        // ---- Varlıklar
        var varliklar = new OrderedDictionary<string, VarlikTanim>(StringComparer.Ordinal);
        // An ordered dictionary keeps the JSON order of entities, which the default menu and the
        // 'hizli' checks rely on.
        foreach (var (anahtar, vNode) in JsonYardimci.Ogeler(t["varliklar"]))
        {
            // Keys are two to forty-one lowercase ASCII characters; the "sistem_" prefix is
            // refused, and rejected entities are left out entirely.
            if (!Regex.IsMatch(anahtar, "^[a-z][a-z0-9_]{1,40}$") || anahtar.StartsWith("sistem_", StringComparison.Ordinal))
            {
                hatalar.Add($"Varlık anahtarı geçersiz: '{anahtar}' (ASCII küçük harf, rakam, alt çizgi; 'sistem_' ile başlayamaz).");
                continue;
            }
            if (vNode is not JsonObject v && vNode is not JsonArray)
            {
                hatalar.Add($"Varlık '{anahtar}' bir dizi olmalı.");
                continue;
            }
            // An array-shaped entity is converted into an object first, so VarlikNormallestir
            // always receives a JsonObject.
            varliklar[anahtar] = VarlikNormallestir(anahtar, NesneyeCevir(vNode), hatalar);
        }
        // Relation targets are checked only after every entity is loaded, because a target may be
        // declared later in the file.
        foreach (var (varAnahtar, v) in varliklar)
            foreach (var (alanAnahtar, alan) in v.Alanlar)
                if (alan.Tip == "iliski" && (string.IsNullOrEmpty(alan.Varlik) || !varliklar.ContainsKey(alan.Varlik!)))
                {
                    hatalar.Add($"{varAnahtar}.{alanAnahtar}: ilişki hedefi bulunamadı ('{alan.Varlik}').");
                    // A relation with a missing target is kept but downgraded to "sayi", so later
                    // code never follows a dangling reference.
                    alan.Tip = "sayi";
                }

        // ---- kalemler — üst kaydın altına bağlı alt varlık tablosu
        foreach (var (anahtar, v) in varliklar)
            if (v.Ek.TryGetValue("__kalemler", out var k))
            {
                // The temporary key is removed first, so it never remains in Ek, even when the
                // block is rejected below.
                v.Ek.Remove("__kalemler");
                if (!JsonYardimci.Bool(k)) continue;
                var ko = NesneyeCevir(k);
                // Missing 'baslik' falls back to "Kalemler", and a missing or non-integer 'en_az'
                // gives 0.
                var kalem = new KalemTanim { Varlik = JsonYardimci.Metin(ko["varlik"]) ?? "", Alan = JsonYardimci.Metin(ko["alan"]) ?? "", Baslik = ko.ContainsKey("baslik") ? JsonYardimci.Metin(ko["baslik"]) ?? "Kalemler" : "Kalemler", EnAz = ko.ContainsKey("en_az") ? (JsonYardimci.Tam(ko["en_az"]) ?? 0) : 0 };
                EkleriAl(kalem, ko, new HashSet<string> { "varlik", "alan", "baslik", "en_az", "toplamlar" });
                var altAdi = kalem.Varlik;
                // On any failure Kalemler is set to null and the child entity is left unchanged,
                // so a half-configured block is never kept.
                if (altAdi.Length == 0 || !varliklar.TryGetValue(altAdi, out var alt)) { hatalar.Add($"{anahtar}.kalemler: alt varlık bulunamadı ('{altAdi}')."); v.Kalemler = null; continue; }
                var baglanti = kalem.Alan;
                var ba = alt.Alan(baglanti);
                // The link field on the child must be a relation pointing back to this parent; for
                // a parent "fatura" and a child "fatura_kalem" with field "fatura", that field
                // needs Tip "iliski" and Varlik "fatura".
                if (ba == null || ba.Tip != "iliski" || ba.Varlik != anahtar) { hatalar.Add($"{anahtar}.kalemler: '{altAdi}.{baglanti}' alanı '{anahtar}' varlığına iliski tipinde olmalı."); v.Kalemler = null; continue; }
                // Each 'toplamlar' entry maps a numeric parent field to a child field whose values
                // are totalled into it; a bad pair is reported and skipped without rejecting the
                // whole block.
                foreach (var (ustAlan, altAlanNode) in JsonYardimci.Ogeler(ko["toplamlar"]))
                {
                    var altAlan = JsonYardimci.Metin(altAlanNode) ?? "";
                    var ust = v.Alan(ustAlan);
                    if (ust == null || !Alan.SAYISAL.Contains(ust.Tip)) { hatalar.Add($"{anahtar}.kalemler.toplamlar: üst alan '{ustAlan}' sayısal bir alan olmalı."); continue; }
                    if (alt.Alan(altAlan) == null) { hatalar.Add($"{anahtar}.kalemler.toplamlar: alt alan '{altAdi}.{altAlan}' yok."); continue; }
                    kalem.Toplamlar[ustAlan] = altAlan;
                    // The parent field records its source field, so the sum link can be read from
                    // the field itself as well as from kalem.Toplamlar.
                    ust.ToplamKaynak = altAlan;
                }
                v.Kalemler = kalem;
                // The child is hidden and linked to its parent only after every check passes;
                // hidden entities are left out of the default menu below.
                alt.Gizli = true; alt.KalemUst = anahtar; alt.KalemBaglanti = baglanti;
            }

        // ---- Formüller (tanım yanlışı açılış anında yakalanır)
        foreach (var (ad, v) in varliklar)
            foreach (var (aa, alan) in v.Alanlar)
            {
                if (string.IsNullOrEmpty(alan.Formul)) continue;
                // Denetle returns an error text or null; a formula that fails to parse skips the
                // variable check, which would add nothing useful.
                var fhata = Ifade.Denetle(alan.Formul);
                if (fhata != null) { hatalar.Add($"{ad}.{aa}: formül hatalı — {fhata}"); continue; }
                foreach (var d in Ifade.Degiskenler(alan.Formul))
                    if (!v.Alanlar.ContainsKey(d) && d != "id") hatalar.Add($"{ad}.{aa}: formülde bilinmeyen alan '{d}'.");
            }

        // Entities are published on the result before the export-path scan and the later sections
        // read them through the local dictionary.
        tanim.Varliklar = varliklar;

        // ---- Dışa aktarım fonksiyon yolları
        foreach (var (ad, v) in varliklar)
        {
            foreach (var (aa, alan) in v.Alanlar)
            {
                if (alan.Hesapla != null) fonkYollari.Add(alan.Hesapla.Yol);
                if (alan.Varsayilan is FnIsareti fv) fonkYollari.Add(fv.Yol);
            }
            // Hooks with a non-function value are stored as null and skipped here, so only real
            // functions are exported.
            foreach (var k in v.Kancalar.Values) if (k != null) fonkYollari.Add(k.Yol);
            foreach (var op in v.Islemler) if (op.Kosul != null) fonkYollari.Add(op.Kosul.Yol);
            if (v.SatirRengi != null) fonkYollari.Add(v.SatirRengi.Yol);
        }

        // ---- Sayfalar
        foreach (var (anahtar, sNode) in JsonYardimci.Ogeler(t["sayfalar"]))
        {
            // Page keys allow digits first and hyphens, two to fifty-one characters; a rejected
            // page is not stored.
            if (!Regex.IsMatch(anahtar, "^[a-z0-9][a-z0-9_-]{1,50}$")) { hatalar.Add($"Sayfa anahtarı geçersiz: '{anahtar}'."); continue; }
            var s = NesneyeCevir(sNode);
            // Without 'baslik' the title comes from the key with hyphens and underscores turned
            // into spaces; 'fn' becomes the path "sayfalar.<key>.fn".
            var st = new SayfaTanim { Anahtar = anahtar, Baslik = s.ContainsKey("baslik") ? JsonYardimci.Metin(s["baslik"]) ?? "" : VarsayilanBaslik(anahtar), Ikon = s.ContainsKey("ikon") ? JsonYardimci.Metin(s["ikon"]) ?? "belge" : "belge", Roller = JsonYardimci.MetinListesiVeyaNull(s["roller"]), Aciklama = JsonYardimci.Metin(s["aciklama"]) ?? "", Dosya = JsonYardimci.Bool(s["dosya"]) ? JsonYardimci.Metin(s["dosya"]) : null, Fn = JsonYardimci.FnMi(s["fn"]) ? new FnIsareti($"sayfalar.{anahtar}.fn") : null };
            EkleriAl(st, s, new HashSet<string> { "baslik", "ikon", "roller", "aciklama", "dosya", "fn" });
            // A page with neither 'dosya' nor 'fn' is reported but still stored below.
            if (st.Dosya == null && st.Fn == null) hatalar.Add($"Sayfa '{anahtar}': 'dosya' ya da 'fn' gerekli.");
            // A function page exports its fn path; a file page exports the page path itself,
            // "sayfalar.<key>".
            if (st.Fn != null) fonkYollari.Add(st.Fn.Yol); else if (st.Dosya != null) fonkYollari.Add($"sayfalar.{anahtar}");
            tanim.Sayfalar[anahtar] = st;
        }

        // ---- Raporlar (raporlar.fn > anlam şeması)
        foreach (var (anahtar, rNode) in JsonYardimci.Ogeler(t["raporlar"]))
        {
            // Same key rule as pages; a rejected report is not stored.
            if (!Regex.IsMatch(anahtar, "^[a-z0-9][a-z0-9_-]{1,50}$")) { hatalar.Add($"Rapor anahtarı geçersiz: '{anahtar}'."); continue; }
            var r = NesneyeCevir(rNode);
            var rt = new RaporTanim
            {
                Anahtar = anahtar,
                Baslik = r.ContainsKey("baslik") ? JsonYardimci.Metin(r["baslik"]) ?? "" : VarsayilanBaslik(anahtar),
                Ikon = r.ContainsKey("ikon") ? JsonYardimci.Metin(r["ikon"]) ?? "grafik" : "grafik",
                Roller = JsonYardimci.MetinListesiVeyaNull(r["roller"]),
                Aciklama = JsonYardimci.Metin(r["aciklama"]) ?? "",
                Fn = JsonYardimci.FnMi(r["fn"]) ? new FnIsareti($"raporlar.{anahtar}.fn") : null,
                Varlik = JsonYardimci.Metin(r["varlik"]),
                Grupla = JsonYardimci.Metin(r["grupla"]),
                TarihAlani = JsonYardimci.Bool(r["tarih_alani"]) ? JsonYardimci.Metin(r["tarih_alani"]) : null,
                Kosul = JsonYardimci.Kosul(r["kosul"]),
                Grafik = !r.ContainsKey("grafik") || JsonYardimci.Bool(r["grafik"]),
                Sirala = JsonYardimci.Metin(r["sirala"]),
            };
            // Read only when present, so a report without 'olcumler' keeps whatever RaporTanim
            // sets by default.
            if (r.ContainsKey("olcumler")) rt.Olcumler = JsonYardimci.MetinSozlugu(r["olcumler"]);
            EkleriAl(rt, r, new HashSet<string> { "baslik", "ikon", "roller", "aciklama", "fn", "varlik", "grupla", "olcumler", "tarih_alani", "kosul", "grafik", "sirala" });
            // Only declarative reports are checked against entity fields; a function report just
            // exports its path.
            if (rt.Fn == null)
            {
                if (string.IsNullOrEmpty(rt.Varlik) || !varliklar.TryGetValue(rt.Varlik!, out var rv)) { hatalar.Add($"Rapor '{anahtar}': varlık bulunamadı."); }
                else
                {
                    var grup = rt.Grupla ?? "";
                    // A prefixed grouping keeps only the text after the first colon: "ay:tarih"
                    // checks the field "tarih", and "a:b:c" checks "b:c".
                    var grupAd = grup.Contains(':') ? grup.Split(':', 2)[1] : grup; // "ay:tarih" → alan
                    // "olusturma" is accepted without being a declared field, since it is a system
                    // column.
                    if (grupAd.Length == 0 || (!rv.Alanlar.ContainsKey(grupAd) && grupAd != "olusturma")) hatalar.Add($"Rapor '{anahtar}': grupla alanı bulunamadı ('{grup}').");
                    foreach (var (alan, islem) in rt.Olcumler)
                    {
                        // "*" stands for all records, which suits counting, so it needs no field.
                        if (alan != "*" && !rv.Alanlar.ContainsKey(alan)) hatalar.Add($"Rapor '{anahtar}': ölçüm alanı bulunamadı ('{alan}').");
                        if (!OlcumIslemleri.Contains(islem)) hatalar.Add($"Rapor '{anahtar}': ölçüm işlemi topla | say | ortalama | en_cok | en_az olmalı.");
                    }
                    if (rt.TarihAlani != null && !rv.Alanlar.ContainsKey(rt.TarihAlani)) hatalar.Add($"Rapor '{anahtar}': tarih_alani bulunamadı.");
                }
            }
            else fonkYollari.Add(rt.Fn.Yol);
            // Reports are stored even when the checks above reported problems.
            tanim.Raporlar[anahtar] = rt;
        }

        // ---- Belgeler
        foreach (var (anahtar, bNode) in JsonYardimci.Ogeler(t["belgeler"]))
        {
            var b = NesneyeCevir(bNode);
            var bt = new BelgeTanim { Anahtar = anahtar, Baslik = b.ContainsKey("baslik") ? JsonYardimci.Metin(b["baslik"]) ?? "" : VarsayilanBaslik(anahtar), Varlik = JsonYardimci.Metin(b["varlik"]), Sablon = JsonYardimci.FnMi(b["sablon"]) ? new FnIsareti($"belgeler.{anahtar}.sablon") : null, Dosya = JsonYardimci.Bool(b["dosya"]) ? JsonYardimci.Metin(b["dosya"]) : null, Kosul = JsonYardimci.FnMi(b["kosul"]) ? new FnIsareti($"belgeler.{anahtar}.kosul") : null, Roller = JsonYardimci.MetinListesiVeyaNull(b["roller"]) };
            EkleriAl(bt, b, new HashSet<string> { "baslik", "varlik", "sablon", "dosya", "kosul", "roller" });
            // Unlike pages and reports, a document that fails either check is reported and not
            // stored.
            if (string.IsNullOrEmpty(bt.Varlik) || !varliklar.ContainsKey(bt.Varlik!)) { hatalar.Add($"Belge '{anahtar}': varlık bulunamadı."); continue; }
            if (bt.Sablon == null && bt.Dosya == null) { hatalar.Add($"Belge '{anahtar}': 'sablon' (fonksiyon) ya da 'dosya' gerekli."); continue; }
            // A template function exports its own path; a file document exports "belgeler.<key>".
            if (bt.Sablon != null) fonkYollari.Add(bt.Sablon.Yol); else fonkYollari.Add($"belgeler.{anahtar}");
            if (bt.Kosul != null) fonkYollari.Add(bt.Kosul.Yol);
            tanim.Belgeler[anahtar] = bt;
        }

        // ---- Pano (tip: sayi | toplam | grafik | liste | ozel; ozel > anlam şeması)
        foreach (var (anahtarStr, kNode) in JsonYardimci.Ogeler(t["pano"]))
        {
            var k = NesneyeCevir(kNode);
            var d = new PanoOge
            {
                Tip = k.ContainsKey("tip") ? JsonYardimci.Metin(k["tip"]) ?? "" : "sayi",
                Baslik = JsonYardimci.Metin(k["baslik"]) ?? "",
                Varlik = JsonYardimci.Metin(k["varlik"]),
                Alan = JsonYardimci.Bool(k["alan"]) ? JsonYardimci.Metin(k["alan"]) : null,
                Kosul = JsonYardimci.Kosul(k["kosul"]),
                Ikon = JsonYardimci.Metin(k["ikon"]),
                Renk = k.ContainsKey("renk") ? JsonYardimci.Metin(k["renk"]) ?? "mavi" : "mavi",
                Genislik = JsonYardimci.Metin(k["genislik"]),
                Roller = JsonYardimci.MetinListesiVeyaNull(k["roller"]),
                Tarih = JsonYardimci.Metin(k["tarih"]),
                Ay = JsonYardimci.Tam(k["ay"]),
                Adet = JsonYardimci.Tam(k["adet"]),
                Alanlar = JsonYardimci.MetinListesiVeyaNull(k["alanlar"]),
                Sirala = JsonYardimci.Metin(k["sirala"]),
                Alt = JsonYardimci.Metin(k["alt"])
            };
            var fnliMi = JsonYardimci.FnMi(k["fn"]);
            EkleriAl(d, k, new HashSet<string> { "tip", "baslik", "varlik", "alan", "kosul", "ikon", "renk", "genislik", "roller", "fn", "tarih", "ay", "adet", "alanlar", "sirala", "alt" });
            // Every failed check skips the item, so only valid items reach tanim.Pano.
            if (!PanoTipleri.Contains(d.Tip)) { hatalar.Add($"Pano #{anahtarStr}: tip sayi | toplam | grafik | liste | ozel olmalı."); continue; }
            // "ozel" items need a function and no entity; every other type needs an existing
            // entity.
            if (d.Tip == "ozel") { if (!fnliMi) { hatalar.Add($"Pano #{anahtarStr}: ozel tip için 'fn' gerekli."); continue; } }
            else
            {
                if (string.IsNullOrEmpty(d.Varlik) || !varliklar.TryGetValue(d.Varlik!, out var pv)) { hatalar.Add($"Pano #{anahtarStr} ('{d.Baslik}'): varlık bulunamadı."); continue; }
                if (d.Tip == "toplam" && (d.Alan == null || !pv.Alanlar.ContainsKey(d.Alan))) { hatalar.Add($"Pano #{anahtarStr} ('{d.Baslik}'): alan bulunamadı."); continue; }
                if (d.Tip == "grafik")
                {
                    // Chart items need a date field; "olusturma" is accepted as the system
                    // creation column.
                    if (string.IsNullOrEmpty(d.Tarih) || (!pv.Alanlar.ContainsKey(d.Tarih!) && d.Tarih != "olusturma")) { hatalar.Add($"Pano #{anahtarStr} ('{d.Baslik}'): grafik için 'tarih' alanı gerekli."); continue; }
                    if (d.Alan != null && !pv.Alanlar.ContainsKey(d.Alan)) { hatalar.Add($"Pano #{anahtarStr} ('{d.Baslik}'): alan bulunamadı."); continue; }
                }
            }
            // Sira is the position among accepted items, not the input index: when item #0 is
            // rejected, item #1 gets Sira 0 and the path "pano.0.fn".
            d.Sira = tanim.Pano.Count;
            if (fnliMi)
            {
                // The invariant culture keeps the number free of culture-specific digits in the
                // path.
                d.Fn = new FnIsareti("pano." + d.Sira.ToString(CultureInfo.InvariantCulture) + ".fn");
                fonkYollari.Add(d.Fn.Yol);
            }
            tanim.Pano.Add(d);
        }

        // ---- Menü
        if (JsonYardimci.NullMi(t["menu"]))
        {
            tanim.Menu.Add(new MenuGrup { Grup = "Kayıtlar", Ogeler = varliklar.Where(x => !x.Value.Gizli).Select(x => new MenuOgeTanim { Anahtar = x.Key }).ToList() });
            // The page and report groups are added only when there is something to list, with keys
            // prefixed "sayfa:" and "rapor:".
            if (tanim.Sayfalar.Count > 0) tanim.Menu.Add(new MenuGrup { Grup = "İşlemler", Ogeler = tanim.Sayfalar.Keys.Select(k => new MenuOgeTanim { Anahtar = "sayfa:" + k }).ToList() });
            if (tanim.Raporlar.Count > 0) tanim.Menu.Add(new MenuGrup { Grup = "Raporlar", Ogeler = tanim.Raporlar.Keys.Select(k => new MenuOgeTanim { Anahtar = "rapor:" + k }).ToList() });
        }
        else
        {
            foreach (var gNode in JsonYardimci.Liste(t["menu"]))
            {
                var g = NesneyeCevir(gNode);
                var grup = new MenuGrup { Grup = JsonYardimci.Metin(g["grup"]) ?? "" };
                EkleriAl(grup, g, new HashSet<string> { "grup", "ogeler" });
                foreach (var oNode in JsonYardimci.Liste(g["ogeler"]))
                {
                    // An object item is a custom link with label and URL; it is not checked
                    // against entities, pages or reports.
                    if (oNode is JsonObject o)
                    {
                        var og = new MenuOgeTanim { Etiket = JsonYardimci.Metin(o["etiket"]), Url = JsonYardimci.Metin(o["url"]), Ikon = JsonYardimci.Metin(o["ikon"]), Roller = JsonYardimci.MetinListesiVeyaNull(o["roller"]), YeniSekme = JsonYardimci.Bool(o["yeni_sekme"]) };
                        EkleriAl(og, o, new HashSet<string> { "etiket", "url", "ikon", "roller", "yeni_sekme" });
                        grup.Ogeler.Add(og);
                        continue;
                    }
                    var an = JsonYardimci.Metin(oNode) ?? "";
                    // "sayfa:" and "rapor:" are both six characters long, so an[6..] is the bare
                    // key: "sayfa:kasa" looks up "kasa". Missing targets are reported but still
                    // added.
                    if (an.StartsWith("sayfa:", StringComparison.Ordinal) && !tanim.Sayfalar.ContainsKey(an[6..])) { hatalar.Add($"Menü: sayfa bulunamadı ('{an}')."); grup.Ogeler.Add(new MenuOgeTanim { Anahtar = an }); continue; }
                    if (an.StartsWith("rapor:", StringComparison.Ordinal) && !tanim.Raporlar.ContainsKey(an[6..])) { hatalar.Add($"Menü: rapor bulunamadı ('{an}')."); grup.Ogeler.Add(new MenuOgeTanim { Anahtar = an }); continue; }
                    // A plain key must be an entity or one of "takvim", "pano", "raporlar"; keys
                    // with another prefix pass unchecked. The item is added even after an error.
                    if (!an.Contains(':') && an != "takvim" && an != "pano" && an != "raporlar" && !varliklar.ContainsKey(an)) hatalar.Add($"Menü: varlık bulunamadı ('{an}').");
                    grup.Ogeler.Add(new MenuOgeTanim { Anahtar = an });
                }
                tanim.Menu.Add(grup);
            }
        }
        tanim.Hizli = JsonYardimci.MetinListesi(t["hizli"]);
        // Quick-create entries must name entities; unknown names are reported but kept in Hizli.
        foreach (var h in tanim.Hizli) if (!varliklar.ContainsKey(h)) hatalar.Add($"hizli: varlık bulunamadı ('{h}').");

        // ---- Testler / demo / başlangıç / gunluk
        foreach (var (anahtar, deger) in JsonYardimci.Ogeler(t["testler"]))
        {
            var yol = "testler." + anahtar;
            // A test whose value is not a function is stored under its key with a null marker and
            // is not exported.
            var fn = JsonYardimci.FnMi(deger) ? new FnIsareti(yol) : null;
            tanim.Testler[anahtar] = fn;
            if (fn != null) fonkYollari.Add(yol);
        }
        // The single-function top-level hooks use fixed paths equal to their key names.
        if (JsonYardimci.FnMi(t["demo"])) { tanim.Demo = new FnIsareti("demo"); fonkYollari.Add("demo"); }
        if (JsonYardimci.FnMi(t["baslangic"])) { tanim.Baslangic = new FnIsareti("baslangic"); fonkYollari.Add("baslangic"); }
        if (JsonYardimci.FnMi(t["gunluk"])) { tanim.Gunluk = new FnIsareti("gunluk"); fonkYollari.Add("gunluk"); }
        // Settings use the same field rules as entity fields, through AyarNormallestir.
        foreach (var (anahtar, aNode) in JsonYardimci.Ogeler(t["ayarlar"])) tanim.Ayarlar[anahtar] = AyarNormallestir(anahtar, aNode);
        return tanim;
    }

    // ------------------------------------------------------------------ yardımcılar

    internal static string VarsayilanBaslik(string anahtar) => Tr.TrBasBuyuk(anahtar.Replace('-', ' ').Replace('_', ' '));

    /// <summary>
    /// Returns null when the key is absent, so the caller's default applies; a present key is
    /// handed to JsonYardimci.Metin.
    /// </summary>
    private static string? Metin(JsonObject o, string anahtar) => o.ContainsKey(anahtar) ? JsonYardimci.Metin(o[anahtar]) : null;

    /// <summary>Nesne değilse öğelerinden düz nesne kurar.</summary>
    private static JsonObject NesneyeCevir(JsonNode? n)
    {
        // Objects are returned as they are; anything else is rebuilt key by key from the pairs
        // that JsonYardimci.Ogeler yields.
        if (n is JsonObject o) return o;
        var r = new JsonObject();
        // Values are copied because a System.Text.Json node can belong to only one parent, and
        // attaching the original would fail while it still sits in its source.
        foreach (var (a, v) in JsonYardimci.Ogeler(n)) r[a] = JsonYardimci.Kopya(v);
        return r;
    }

    /// <summary>Bilinmeyen anahtarları Ek sözlüğüne koyar.</summary>
    private static void EkleriAl(TanimOgesi oge, JsonObject o, HashSet<string> bilinen)
    {
        // Matching is against the caller's set; the Ek value is the node as read, with no
        // conversion.
        foreach (var (a, v) in o)
            if (!bilinen.Contains(a)) oge.Ek[a] = v;
    }

    /// <summary>
    /// Builds one entity: general options, actions and fields first, then display, list, search,
    /// filter and sort settings derived from the finished fields. Problems are added to h.
    /// </summary>
    private static VarlikTanim VarlikNormallestir(string anahtar, JsonObject v, List<string> h)
    {
        var varlik = new VarlikTanim { Anahtar = anahtar };
        EkleriAl(varlik, v, VarlikAnahtarlari);
        // Without 'baslik' the title is built from the key with underscores as spaces; the
        // singular name falls back to that title.
        varlik.Baslik = v.ContainsKey("baslik") ? JsonYardimci.Metin(v["baslik"]) ?? "" : Tr.TrBasBuyuk(anahtar.Replace('_', ' '));
        varlik.Tekil = JsonYardimci.Bool(v["tekil"]) ? JsonYardimci.Metin(v["tekil"])! : varlik.Baslik;
        varlik.Ikon = v.ContainsKey("ikon") ? (JsonYardimci.Metin(v["ikon"]) ?? "kutu") : "kutu";
        var gorunum = JsonYardimci.Metin(v["gorunum"]);
        // A missing 'sirala' means "id DESC"; a present value that gives no text becomes "", which
        // fails the check at the end and is reset to "id DESC".
        varlik.Sirala = v.ContainsKey("sirala") ? JsonYardimci.Metin(v["sirala"]) ?? "" : "id DESC";
        varlik.SayfaBasina = v.ContainsKey("sayfa_basina") ? (JsonYardimci.Tam(v["sayfa_basina"]) ?? 25) : 25;
        varlik.Gizli = JsonYardimci.Bool(v["gizli"]);
        // Parked under a reserved Ek key because the child entity may not exist yet; Normallestir
        // resolves and removes it.
        if (v.ContainsKey("kalemler") && JsonYardimci.Bool(v["kalemler"])) varlik.Ek["__kalemler"] = v["kalemler"];
        foreach (var (i, g) in JsonYardimci.Ogeler(v["izinler"])) varlik.Izinler[i] = JsonYardimci.Metin(g) ?? "";
        foreach (var (a, g) in JsonYardimci.Ogeler(v["kancalar"]))
            varlik.Kancalar[a] = JsonYardimci.FnMi(g) ? new FnIsareti("varliklar." + anahtar + ".kancalar." + a) : null;

        // The counter numbers actions by list position, giving condition paths such as
        // "varliklar.<entity>.islemler.0.kosul".
        var sira = 0;
        foreach (var opNode in JsonYardimci.Liste(v["islemler"]))
        {
            var op = NesneyeCevir(opNode);
            var islem = new IslemTanim
            {
                Sira = sira,
                Etiket = JsonYardimci.Metin(op["etiket"]) ?? "İşlem",
                Sayfa = JsonYardimci.Metin(op["sayfa"]),
                Url = JsonYardimci.Metin(op["url"]),
                Ikon = JsonYardimci.Metin(op["ikon"]) ?? "simsek",
                Tur = JsonYardimci.Metin(op["tur"]) ?? "ikincil",
                Roller = op.ContainsKey("roller") ? JsonYardimci.MetinListesiVeyaNull(op["roller"]) : null,
                Kosul = JsonYardimci.FnMi(op["kosul"]) ? new FnIsareti($"varliklar.{anahtar}.islemler.{sira.ToString(CultureInfo.InvariantCulture)}.kosul") : null
            };
            if (op["parametre"] is JsonObject po)
            {
                // Parametre stays null unless 'parametre' is an object; values are converted
                // through JsonYardimci.Deger.
                islem.Parametre = new(StringComparer.Ordinal);
                foreach (var (pa, pv) in po) islem.Parametre[pa] = JsonYardimci.Deger(pv);
            }
            EkleriAl(islem, op, new HashSet<string> { "etiket", "sayfa", "url", "ikon", "tur", "roller", "kosul", "parametre" });
            varlik.Islemler.Add(islem);
            sira++;
        }

        varlik.Bildir = JsonYardimci.Bool(v["bildir"]);
        varlik.Silinemez = JsonYardimci.Bool(v["silinemez"]);
        varlik.SaltOkunur = JsonYardimci.Bool(v["salt_okunur"]);
        varlik.Aciklama = JsonYardimci.Metin(v["aciklama"]) ?? "";
        // Sub-lists stay on unless the value is strictly false according to KesinFalse.
        varlik.AltListeler = !v.ContainsKey("alt_listeler") || !JsonYardimci.KesinFalse(v["alt_listeler"]);
        // Printing is on by default; a present value that JsonYardimci.Bool rejects turns it off.
        varlik.Yazdir = !v.ContainsKey("yazdir") || JsonYardimci.Bool(v["yazdir"]);
        varlik.YeniEtiketi = JsonYardimci.Metin(v["yeni_etiketi"]);
        varlik.KalemUst = JsonYardimci.Bool(v["kalem_ust"]) ? JsonYardimci.Metin(v["kalem_ust"]) : null;
        varlik.KalemBaglanti = JsonYardimci.Bool(v["kalem_baglanti"]) ? JsonYardimci.Metin(v["kalem_baglanti"]) : null;
        varlik.SatirRengi = JsonYardimci.FnMi(v["satir_rengi"]) ? new FnIsareti("varliklar." + anahtar + ".satir_rengi") : null;

        foreach (var (alanAnahtar, node) in JsonYardimci.Ogeler(v["alanlar"]))
        {
            JsonObject ao;
            // The string shorthand "fiyat": "para" is expanded to { "tip": "para" } before
            // normalizing.
            if (node is JsonValue jv && jv.GetValueKind() == JsonValueKind.String) ao = new JsonObject { ["tip"] = jv.GetValue<string>() };
            else ao = NesneyeCevir(node);
            // Field keys are one to fifty-one lowercase characters and may not reuse a system
            // column name such as "id".
            if (!Regex.IsMatch(alanAnahtar, "^[a-z][a-z0-9_]{0,50}$") || SistemKolonlari.Contains(alanAnahtar))
            { h.Add($"{anahtar}: alan anahtarı geçersiz ya da ayrılmış: '{alanAnahtar}'."); continue; }
            var alan = AlanNormallestir(anahtar, alanAnahtar, ao, h);
            // Each field records its owning entity key, so it can be placed without a
            // back-reference to the entity.
            alan.SahipVarlik = anahtar;
            varlik.Alanlar[alanAnahtar] = alan;
        }
        if (varlik.Alanlar.Count == 0) h.Add($"{anahtar}: en az bir alan tanımlanmalı.");
        // The display value is kept if it is a template containing '{', "id" or a field key;
        // otherwise it falls back.
        if (string.IsNullOrEmpty(gorunum) || (!gorunum!.Contains('{') && gorunum != "id" && !varlik.Alanlar.ContainsKey(gorunum)))
        {
            if (!string.IsNullOrEmpty(gorunum)) h.Add($"{anahtar}: gorunum alanı bulunamadı ('{gorunum}').");
            gorunum = "id";
            foreach (var (aa, af) in varlik.Alanlar)
                if (af.Tip is "metin" or "otomatik_no" or "plaka" && !af.Sanal) { gorunum = aa; break; } // ilk metin alanı, yoksa id
        }
        varlik.Gorunum = gorunum!;

        // Virtual fields are excluded from this copy, so search, filters and sorting never use
        // them, while list columns may.
        var alanlar = varlik.Alanlar.Where(x => !x.Value.Sanal).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);

        // liste_alanlari: belirtilmemişse işaretli alanlar, yoksa uygun ilk 6 alan
        var jListe = v["liste_alanlari"];
        // A null or missing 'liste_alanlari' means fields marked Liste true are used; an explicit
        // list is taken as written.
        var listeAdaylari = JsonYardimci.NullMi(jListe)
            ? varlik.Alanlar.Where(x => x.Value.Liste == true).Select(x => x.Key).ToList() // işaretli alanlar
            : JsonYardimci.MetinListesi(jListe);
        // With nothing marked, the first six fields that are not long text, file or multi-select,
        // and not marked Liste false, are used.
        if (JsonYardimci.NullMi(jListe) && listeAdaylari.Count == 0) listeAdaylari = varlik.Alanlar.Where(x => x.Value.Tip is not ("uzunmetin" or "dosya" or "coklusecim") && x.Value.Liste != false).Select(x => x.Key).Take(6).ToList();
        foreach (var aa in listeAdaylari) if (!varlik.Alanlar.ContainsKey(aa)) h.Add($"{anahtar}.liste_alanlari: alan bulunamadı ('{aa}').");
        // Unknown names were reported above and are dropped here, so ListeAlanlari holds only
        // existing fields.
        varlik.ListeAlanlari = listeAdaylari.Where(varlik.Alanlar.ContainsKey).ToList();

        // ara_alanlari: belirtilmemişse işaretli alanlar, yoksa metinsel tipler
        var jAra = v["ara_alanlari"];
        var araAdaylari = JsonYardimci.NullMi(jAra)
            ? alanlar.Where(x => x.Value.Ara == true).Select(x => x.Key).ToList() // işaretli alanlar
            : JsonYardimci.MetinListesi(jAra);
        // The search default is up to six non-virtual text-like fields such as phone, e-mail,
        // plate or tax number.
        if (JsonYardimci.NullMi(jAra) && araAdaylari.Count == 0) araAdaylari = alanlar.Where(x => x.Value.Tip is "metin" or "plaka" or "telefon" or "eposta" or "otomatik_no" or "tckn" or "vkn" or "vkn_tckn").Select(x => x.Key).Take(6).ToList();
        varlik.AraAlanlari = araAdaylari.Where(alanlar.ContainsKey).ToList();

        // filtreler: belirtilmemişse liste alanlarından seçenekli/tarihli olanlar
        var jFiltre = v["filtreler"];
        var filtreAdaylari = JsonYardimci.NullMi(jFiltre)
            ? alanlar.Where(x => x.Value.Filtre == true).Select(x => x.Key).ToList() // işaretli alanlar
            : JsonYardimci.MetinListesi(jFiltre);
        // Filters default to up to three choice, relation, yes/no or user list columns, plus the
        // first date list column, so at most four.
        if (JsonYardimci.NullMi(jFiltre) && filtreAdaylari.Count == 0)
        {
            foreach (var aa in varlik.ListeAlanlari)
                if (alanlar.TryGetValue(aa, out var af) && af.Tip is "secim" or "iliski" or "evethayir" or "kullanici") filtreAdaylari.Add(aa);
            filtreAdaylari = filtreAdaylari.Take(3).ToList();
            foreach (var aa in varlik.ListeAlanlari) if (alanlar.TryGetValue(aa, out var af) && af.Tip == "tarih") { filtreAdaylari.Add(aa); break; }
        }
        // Names not among the non-virtual fields are dropped without a message, unlike unknown
        // list columns.
        varlik.Filtreler = filtreAdaylari.Where(alanlar.ContainsKey).ToList();

        // Unknown permission levels and hook names are reported but kept as stored.
        foreach (var (i, g) in varlik.Izinler) if (!IzinSeviyeleri.Contains(g)) h.Add($"{anahtar}.izinler.{i}: yok | oku | yaz | tam olmalı.");
        foreach (var k in varlik.Kancalar.Keys) if (!KancaAdlari.Contains(k)) h.Add($"{anahtar}.kancalar: bilinmeyen kanca '{k}' (kaydet_once, kaydet_sonra, sil_once, sil_sonra, form_once, detay_ek, liste_kosul).");
        // Accepts comma lists like "tarih DESC, ad" with optional ASC/DESC; case is ignored, so
        // "Ad desc" also matches.
        if (!Regex.IsMatch(varlik.Sirala, @"^[a-z0-9_]+( (ASC|DESC))?(, ?[a-z0-9_]+( (ASC|DESC))?)*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        { h.Add($"{anahtar}.sirala: 'alan ASC' ya da 'alan DESC' biçiminde olmalı."); varlik.Sirala = "id DESC"; }
        else foreach (var p in varlik.Sirala.Split(','))
            {
                // Takes the name before the first space and lowercases it: " tarih DESC" becomes
                // "tarih".
                var pa = p.Trim().Split(' ')[0].Trim().ToLowerInvariant();
                // Any unknown sort column resets the whole order to "id DESC" and stops the loop.
                if (!alanlar.ContainsKey(pa) && !SistemKolonlari.Contains(pa)) { h.Add($"{anahtar}.sirala: alan bulunamadı ('{pa}')."); varlik.Sirala = "id DESC"; break; }
            }
        return varlik;
    }

    /// <summary>Bir rol listesi: JSON dizi ya da "a, b, c".</summary>
    private static List<string>? RolListesi(JsonNode? n)
    {
        if (n == null) return null;
        var l = n is JsonValue jv && jv.TryGetValue<string>(out var m)
            ? m.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : JsonYardimci.MetinListesi(n).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        return l.Count == 0 ? null : l;
    }

    // ---- Ayarlar: aynı alan sözleşmesi

    private static AlanTanim AyarNormallestir(string anahtar, JsonNode node)
    {
        // Accepts the same string shorthand as entity fields, expanding a type name to { "tip":
        // ... }.
        JsonObject a = node is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? new JsonObject { ["tip"] = jv.GetValue<string>() } : NesneyeCevir(node);
        // An object node passed in is changed in place, so the default width also appears in the
        // caller's JSON.
        if (!a.ContainsKey("genislik")) a["genislik"] = "yarim"; // varsayılan: iki sütun
        // Settings are normalized under the owner name "ayarlar", with null in place of the error
        // list.
        var alan = AlanNormallestir("ayarlar", anahtar, a, null);
        // Settings are always shown on the form and stored, whatever 'sanal' or 'formdan_gizle'
        // said.
        alan.Sanal = false; alan.FormdanGizle = false;
        // A function default is dropped, and this path is never added to FonksiyonYollari.
        if (alan.Varsayilan is FnIsareti) alan.Varsayilan = null;
        return alan;
    }

    /// <summary>
    /// Entity keys that VarlikNormallestir reads itself; anything else goes to Ek. "kalemler" is
    /// listed, so it reaches Ek only through the reserved key.
    /// </summary>
    private static readonly HashSet<string> VarlikAnahtarlari = new(StringComparer.Ordinal)
    {
        "baslik", "tekil", "ikon", "alanlar", "gorunum", "sirala", "sayfa_basina", "gizli", "kalemler",
        "izinler", "kancalar", "islemler", "bildir", "silinemez", "salt_okunur", "aciklama",
        "alt_listeler", "yazdir", "liste_alanlari", "ara_alanlari", "filtreler", "kalem_ust", "kalem_baglanti",
        "yeni_etiketi", "satir_rengi", "anahtar"
    };

    /// <summary>
    /// Known field option keys, kept next to the entity set; no member shown here reads this set.
    /// </summary>
    private static readonly HashSet<string> AlanAnahtarlari = new(StringComparer.Ordinal)
    {
        "tip", "etiket", "zorunlu", "liste", "ara", "filtre", "genislik", "grup", "yardim", "benzersiz",
        "varsayilan", "sanal", "hesapla", "formdan_gizle", "secenekler", "renkler", "varlik", "iliski_kosul",
        "doldur", "formul", "toplam_kaynak", "birim", "basamak", "min", "max", "uzunluk", "en_az", "hatirlat", "hatirlat_kosul",
        "geciken_gun", "hatirlat_etiketi", "takvim", "goster_eger",
        "onek", "bicim", "hane", "oneriler",
        "salt_okunur", "detayda_goster", "alt_listede_gizle", "yer_tutucu", "onay_metni",
        "simge", "toplam", "satir", "desen", "desen_mesaji", "etiket_goster", "bos_secenek", "indeks", "anahtar", "binlik", "doviz_alani",
        "gorur_roller", "duzenler_roller", "uzantilar", "azami_mb", "yol_olarak"
    };
}
