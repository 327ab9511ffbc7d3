/*
 * Exports entity lists, reports and plain tables to .xlsx workbooks with ClosedXML, writes import
 * templates, and imports records from .xlsx or CSV files. Every export writes a styled header row
 * with BaslikYaz, fills typed cells, then shares Bitir for freezing, filtering and column widths,
 * and Kaydet for saving. Import reads a file into headers, rows and source row numbers, maps
 * columns to field keys with Eslestir, converts each row with SatirCevir and saves it inside its
 * own savepoint through SatirDene. Preview runs the same saves but ends its transaction callback
 * by throwing OnizlemeGeriAl; IceAktarIc runs them all in one transaction.
 */
namespace ALMERO.Veri;

using System.Text;
using ClosedXML.Excel;

/// <summary>Excel / CSV ile toplu kayıt (İçe Aktarma modülü).</summary>
public sealed class ExcelHizmeti
{
	/// <summary>
	/// Supplies entity definitions, permissions, the database, the query engine and the audit log
	/// to the instance methods.
	/// </summary>
	readonly Uygulama _app;

	internal ExcelHizmeti(Uygulama app) { _app = app; }

	// ---- Dışa aktarma -------------------------------------------------

	/// <summary>Listeyi Excel dosyasına aktarır (gerçek .xlsx, özgün). Dönüş: yazılan kayıt sayısı.</summary>
	public int ListeAktar(string v, string dosya, ListeIstegi? istek = null)
	{
		// The definition is resolved first; without the "oku" right the export stops with a Hata
		// before any query runs.
		VarlikTanim t = _app.Varlik(v);
		if (!_app.Kimlik.Izin(v, "oku")) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
		// The query copies the caller's search, sort and extra condition but sets Adet to 0,
		// whatever the caller passed.
		ListeIstegi sorgu = new()
		{
			Arama = istek?.Arama, Siralama = istek?.Siralama, Adet = 0,
			EkKosul = istek?.EkKosul
		};
		// Filters are copied one by one into the new request's own dictionary.
		if (istek != null) foreach (KeyValuePair<string, string> f in istek.Filtreler) sorgu.Filtreler[f.Key] = f.Value;
		ListeSonucu sonuc;
		// The list query runs inside the scope returned by DisaAktarimKapsami, which is disposed
		// as soon as the query returns.
		using (_app.DisaAktarimKapsami()) sonuc = _app.Motor.ListeSorgula(v, sorgu);
		// File and image fields are dropped, and this list fixes column order: field index i
		// always lands in sheet column i + 2, after the No column.
		List<AlanTanim> alanlar = [.. t.Alanlar.Values.Where(a => a.Tip is not "dosya" and not "resim")];
		using XLWorkbook wb = new();
		IXLWorksheet ws = wb.Worksheets.Add(SayfaAdi(t.Baslik));
		int sutun = 1;
		// sutun++ writes and then advances, so with three fields No is column 1, the fields are
		// columns 2–4 and Oluşturma is column 5.
		BaslikYaz(ws, 1, sutun++, "No");
		foreach (AlanTanim a in alanlar) BaslikYaz(ws, 1, sutun++, a.Etiket);
		BaslikYaz(ws, 1, sutun, "Oluşturma");
		int satir = 2;
		foreach (Kayit k in sonuc.Kayitlar)
		{
			sutun = 1;
			ws.Cell(satir, sutun++).Value = k.Id;
			foreach (AlanTanim a in alanlar) HucreYaz(ws.Cell(satir, sutun++), a, k[a.Anahtar], k);
			// The creation cell is filled only when Cevir.Tarih yields a date; otherwise it stays
			// empty.
			if (Cevir.Tarih(k["olusturma"]) is { } olusturma) { ws.Cell(satir, sutun).Value = olusturma; ws.Cell(satir, sutun).Style.DateFormat.Format = "dd.mm.yyyy hh:mm"; }
			satir++;
		}
		// Toplam satırı (listede toplu alan varsa): sayfadaki gözüken kayıtlar üzerinden toplanır.
		List<(AlanTanim Alan, int SutunIndex)> toplamlar = [.. alanlar.Select((a, i) => (a, i)).Where(x => x.a.Toplam && x.a.Sayisal)];
		// The totals row comes after the data rows and only when there are rows; Bitir is given
		// Kayitlar.Count + 1 as the last row, so the auto-filter range stops just above it.
		if (toplamlar.Count > 0 && sonuc.Kayitlar.Count > 0)
		{
			ws.Cell(satir, 1).Value = "Toplam";
			ws.Row(satir).Style.Font.Bold = true;
			foreach ((AlanTanim a, int i) in toplamlar)
			{
				// The sum uses the rows returned by the list query, with each value converted by
				// Cevir.Ondalik.
				decimal toplam = sonuc.Kayitlar.Sum(k => Cevir.Ondalik(k[a.Anahtar]));
				// For fields with a currency field, the distinct currency symbols of all rows are
				// collected; otherwise the list stays null.
				List<string>? dovizler = a.DovizAlani == null ? null : [.. sonuc.Kayitlar.Select(k => Alan.ParaSimgesi(a, k)).Distinct()];
				// A total is written only when there is no currency field or every row shares one
				// symbol; mixed symbols leave the cell blank. With one symbol the first record is
				// passed so the money format shows it.
				if (dovizler == null || dovizler.Count <= 1) HucreYaz(ws.Cell(satir, i + 2), a, toplam, dovizler is { Count: 1 } ? sonuc.Kayitlar[0] : null);
			}
		}
		// Ekran görüntüsü gibi okunsun: No + alanlar + Oluşturma.
		Bitir(ws, alanlar.Count + 2, sonuc.Kayitlar.Count + 1);
		// Saving happens before the audit entry, so a failed save leaves no "disa" log line.
		Kaydet(wb, dosya);
		// The log text carries the number of exported records, which is also the return value.
		_app.KayitEkle("disa", v, null, $"{sonuc.Kayitlar.Count} kayıt Excel'e aktarıldı");
		return sonuc.Kayitlar.Count;
	}

	/// <summary>Raporu Excel'e aktarır (gerçek .xlsx).</summary>
	public void RaporAktar(RaporSonucu r, string dosya)
	{
		using XLWorkbook wb = new();
		// Column 1 holds each row's group label and measure i goes to column i + 2.
		IXLWorksheet ws = wb.Worksheets.Add(SayfaAdi(r.Rapor.Baslik));
		List<string> basliklar = [.. r.Basliklar];
		for (int i = 0; i < basliklar.Count; i++) BaslikYaz(ws, 1, i + 1, basliklar[i]);
		int satir = 2;
		foreach (RaporSatiri s in r.Satirlar)
		{
			ws.Cell(satir, 1).Value = s.GrupEtiketi;
			// Degerler is indexed in step with Olcumler, one value per measure.
			for (int i = 0; i < r.Olcumler.Count; i++) OlcumYaz(ws.Cell(satir, i + 2), r, i, s.Degerler[i]);
			satir++;
		}
		if (r.Satirlar.Count > 0)
		{
			ws.Cell(satir, 1).Value = "Toplam";
			ws.Row(satir).Style.Font.Bold = true;
			for (int i = 0; i < r.Olcumler.Count; i++)
				if (r.Toplamlar[i] is { } t) OlcumYaz(ws.Cell(satir, i + 2), r, i, t);
		}
		// The header count sets the column span; the last row is the data count plus the header,
		// leaving the totals row outside the filter.
		Bitir(ws, basliklar.Count, r.Satirlar.Count + 1);
		Kaydet(wb, dosya);
	}

	/// <summary>
	/// Writes a report value as a number and picks its format: a count or a measure on "*" gets
	/// "#,##0"; a para field gets two decimals with "₺"; a sayi field gets "#,##0" unless averaged;
	/// anything else gets "#,##0.00". For example, the average of a sayi field shows 12.50, while
	/// its sum shows 25.
	/// </summary>
	static void OlcumYaz(IXLCell hucre, RaporSonucu r, int i, decimal deger)
	{
		hucre.Value = (double)deger;
		RaporOlcumu o = r.Olcumler[i];
		AlanTanim? a = o.Alan == "*" ? null : r.Varlik.Alan(o.Alan);
		hucre.Style.NumberFormat.Format = o.Islem == "say" || a == null ? "#,##0"
			: a.Tip == "para" ? "#,##0.00 \"₺\""
			: a.Tip == "sayi" && o.Islem != "ortalama" ? "#,##0" : "#,##0.00";
	}

	/// <summary>Sütun başlıkları + satırlar (örn. bağımlılıklar raporu).</summary>
	public void TabloAktar(string dosya, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
	{
		using XLWorkbook wb = new();
		// The sheet name goes through SayfaAdi, so forbidden characters are removed and long names
		// are cut.
		IXLWorksheet ws = wb.Worksheets.Add(SayfaAdi(sayfaAdi));
		for (int i = 0; i < basliklar.Count; i++) BaslikYaz(ws, 1, i + 1, basliklar[i]);
		int satir = 2;
		foreach (IReadOnlyList<object?> s in satirlar)
		{
			// Cells past the header count are dropped, and short rows leave their trailing columns
			// blank.
			for (int i = 0; i < s.Count && i < basliklar.Count; i++)
			{
				IXLCell c = ws.Cell(satir, i + 1);
				// The format follows the runtime type of the value; null leaves the cell
				// untouched.
				switch (s[i])
				{
					case null: break;
					case DateTime dt:
						// A date at exactly midnight is shown without a time part.
						c.Value = dt; c.Style.DateFormat.Format = dt.TimeOfDay == TimeSpan.Zero ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm"; break;
					case decimal or double or float: c.Value = Cevir.Double(s[i]); c.Style.NumberFormat.Format = "#,##0.00"; break;
					case int or long or short: c.Value = Cevir.Tam(s[i]); c.Style.NumberFormat.Format = "#,##0"; break;
					// Booleans are written as the words Evet/Hayır, not as Excel booleans.
					case bool b: c.Value = b ? "Evet" : "Hayır"; break;
					default: c.Value = Cevir.Metin(s[i]); break;
				}
			}
			satir++;
		}
		// satir - 1 is the last row written; with no data rows it is 1, so Bitir sets no
		// auto-filter.
		Bitir(ws, basliklar.Count, satir - 1);
		Kaydet(wb, dosya);
	}

	/// <summary>
	/// Header cells use bold white text on the application's Renk colour, read as an HTML colour
	/// string.
	/// </summary>
	void BaslikYaz(IXLWorksheet ws, int satir, int sutun, string metin)
	{
		IXLCell c = ws.Cell(satir, sutun);
		c.Value = metin;
		c.Style.Font.Bold = true;
		c.Style.Font.FontColor = XLColor.White;
		c.Style.Fill.BackgroundColor = XLColor.FromHtml(_app.Tanim.Renk);
		c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
	}

	/// <summary>
	/// Writes one field value into a cell: empty values leave the cell blank, hidden fields get the
	/// masked text, numeric and date types get real numbers or dates with formats, and other types
	/// get display text from Alan.Goster.
	/// </summary>
	void HucreYaz(IXLCell hucre, AlanTanim a, object? deger, Kayit? kayit = null)
	{
		if (Cevir.NullVeyaBos(deger)) return;
		// If the user may not see the field, only the masked text from Alan.Maskele is written and
		// no formatting is applied.
		if (!_app.Kimlik.AlaniGorur(a)) { hucre.Value = Alan.Maskele(a, deger); return; }
		switch (a.Tip)
		{
			case "para": case "ondalik": case "yuzde": case "sayi":
				// Values that are not numeric are written as text, so they are kept as they are
				// and not turned into 0.
				if (!Cevir.SayisalMi(deger)) { hucre.Value = Cevir.Metin(deger); return; }
				break;
			case "tarih": case "tarihsaat":
				// Values that do not parse as dates are written as text; parsed ones get a
				// date-only or date-time format according to the field type.
				if (Cevir.Tarih(deger) is not { } ts) { hucre.Value = Cevir.Metin(deger); return; }
				hucre.Value = ts; hucre.Style.DateFormat.Format = a.Tip == "tarih" ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm"; return;
			// Any other type is written as the display text from Alan.Goster, which is also given
			// the record.
			default: hucre.Value = Alan.Goster(a, deger, _app, kayit); return;
		}
		// sayısal alanlar için gerçek sayı + düzgün biçim
		hucre.Value = Cevir.Double(deger);
		// Format by type. An ondalik field with EtkinBasamak 4 gets "#,##0.00##" (two fixed and
		// two optional decimals); with 1 it gets "#,##0.0".
		hucre.Style.NumberFormat.Format = a.Tip switch
		{
			"para" => "#,##0.00 \"" + Alan.ParaSimgesi(a, kayit) + "\"",
			"sayi" => "#,##0",
			"yuzde" => "#,##0.00",
			_ => "#,##0." + new string('0', Math.Min(a.EtkinBasamak, 2)) + new string('#', Math.Max(0, a.EtkinBasamak - 2))
		};
		// With EtkinBasamak 0 the default arm would give "#,##0." with a bare point, so an integer
		// format replaces it.
		if (a.Tip == "ondalik" && a.EtkinBasamak == 0) hucre.Style.NumberFormat.Format = "#,##0";
		// Without a thousands separator the grouped part becomes "0", e.g. "#,##0.00" turns into
		// "0.00".
		if (!a.BinlikAyrac) hucre.Style.NumberFormat.Format = hucre.Style.NumberFormat.Format.Replace("#,##0", "0");
	}

	/// <summary>
	/// Shared finishing for every sheet: header height, a frozen first row, an auto-filter over
	/// header plus data when a data row exists, and column widths fitted from row 1 to at most row
	/// 300, kept between 8 and 60.
	/// </summary>
	static void Bitir(IXLWorksheet ws, int sutunSayisi, int sonSatir)
	{
		ws.Row(1).Height = 22;
		ws.SheetView.FreezeRows(1);
		if (sonSatir > 1 && sutunSayisi > 0) ws.Range(1, 1, sonSatir, sutunSayisi).SetAutoFilter();
		if (sutunSayisi > 0) ws.Columns(1, sutunSayisi).AdjustToContents(1, Math.Min(Math.Max(sonSatir, 1), 300), 8, 60);
	}

	static void Kaydet(XLWorkbook wb, string dosya)
	{
		// The full path is resolved first so a bare file name still yields a directory to create.
		string? dizin = Path.GetDirectoryName(Path.GetFullPath(dosya));
		if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
		wb.SaveAs(dosya);
	}

	/// <summary>
	/// Removes the characters Excel forbids in sheet names and cuts the result to Excel's
	/// 31-character limit; "Satış/İade" becomes "Satışİade", and a name left empty becomes "Liste".
	/// </summary>
	static string SayfaAdi(string ad)
	{
		string temiz = new([.. ad.Where(c => c != '*' && c != '/' && c != ':' && c != '?' && c != '[' && c != '\\' && c != ']')]);
		temiz = temiz.Trim();
		if (temiz.Length == 0) temiz = "Liste";
		return temiz.Length <= 31 ? temiz : temiz[..31];
	}

	// ---- İçe aktarma --------------------------------------------------

	/// <summary>İçe aktarılabilecek alanlar (sanal, formüllü, toplam kaynaklı ve dosya/resim alanları hariç).</summary>
	public List<AlanTanim> IceAktarilacakAlanlar(string v) =>
		[.. _app.Varlik(v).Alanlar.Values.Where(a => !a.Sanal && string.IsNullOrEmpty(a.Formul) && string.IsNullOrEmpty(a.ToplamKaynak)
			&& a.Tip is not "dosya" and not "resim")];

	/// <summary>
	/// Writes an import template: row 1 holds headers for the importable fields with " *" on
	/// required ones, row 2 holds sample values, and a second sheet explains how to fill it in and
	/// lists the valid choices.
	/// </summary>
	public void SablonOlustur(string v, string dosya)
	{
		VarlikTanim t = _app.Varlik(v);
		List<AlanTanim> alanlar = IceAktarilacakAlanlar(v);
		using XLWorkbook wb = new();
		IXLWorksheet ws = wb.Worksheets.Add(SayfaAdi(t.Baslik));
		for (int i = 0; i < alanlar.Count; i++)
		{
			// Eslestir trims '*' and spaces from headers, so a filled-in template still matches
			// its fields.
			BaslikYaz(ws, 1, i + 1, alanlar[i].Etiket + (alanlar[i].Zorunlu ? " *" : string.Empty));
			// Samples exist only for choice, date, money/decimal and yes/no fields; a choice field
			// shows its first option's value.
			string ornek = alanlar[i].Tip switch
			{
				"secim" => alanlar[i].Secenekler is { Count: > 0 } s ? s.GetAt(0).Value : string.Empty,
				"tarih" => Saat.Bugun.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
				"para" or "ondalik" => "1250,50",
				"evethayir" => "Evet",
				_ => string.Empty
			};
			// Fields without a sample leave row 2 blank in their column.
			if (ornek.Length > 0) ws.Cell(2, i + 1).Value = ornek;
		}
		// Last row 2 covers the header and the sample row.
		Bitir(ws, alanlar.Count, 2);
		IXLWorksheet aciklama = wb.Worksheets.Add("Açıklamalar");
		List<string> satirlar =
		[
			"NASIL DOLDURULUR?",
			"• İlk satırdaki başlıkları değiştirmeyin; gerekmeyen sütunları boş bırakabilirsiniz (* işaretliler zorunlu).",
			"• Her satır bir kayıttır. Örnek satırı silip kendi kayıtlarınızı yazın.",
			"• Tarihleri gg.aa.yyyy biçiminde yazın (örn. 15.10.2026). Tutarlarda 1.250,50 ya da 1250,50 yazabilirsiniz.",
			"• Evet/Hayır sütunlarına 'Evet', 'Var', 'X' veya '1' yazabilirsiniz.",
			"• İlişkili kayıt sütunlarına kaydın adını (ör. müşteri ünvanı) yazın.",
			string.Empty,
			"GEÇERLİ DEĞERLER",
		];
		// Valid values of choice and multi-choice fields are appended after the fixed help lines.
		foreach (AlanTanim a in alanlar.Where(a => a.Tip is "secim" or "coklusecim" && a.Secenekler != null))
			satirlar.Add(a.Etiket + ": " + string.Join(", ", a.Secenekler!.Values));
		for (int i = 0; i < satirlar.Count; i++) aciklama.Cell(i + 1, 1).Value = satirlar[i];
		aciklama.Cell(1, 1).Style.Font.Bold = true;
		// Row 8 is the "GEÇERLİ DEĞERLER" heading, the eighth entry in the fixed list.
		aciklama.Cell(8, 1).Style.Font.Bold = true;
		aciklama.Column(1).Width = 120;
		Kaydet(wb, dosya);
	}

	/// <summary>Excel/CSV dosyasından başlıkları ve satırları okur (şablonla uyumlu biçimde).</summary>
	public static (List<string> Basliklar, List<string[]> Satirlar) DosyaOku(string dosya)
	{
		// Same reading, with the source row numbers dropped.
		IceAktarmaVerisi v = DosyaOkuAyrintili(dosya);
		return (v.Basliklar, v.Satirlar);
	}

	/// <summary>Aynı okuma, ama satır numaralarıyla birlikte (hata raporu için).</summary>
	public static IceAktarmaVerisi DosyaOkuAyrintili(string dosya)
	{
		// The file type is chosen by extension only, ignoring case: .csv and .txt are read as CSV,
		// .xlsx and .xlsm as workbooks.
		if (!File.Exists(dosya)) throw new Hata("Dosya bulunamadı: " + dosya);
		string ext = Path.GetExtension(dosya).ToLowerInvariant();
		if (ext is ".csv" or ".txt") return CsvOkuAyrintili(File.ReadAllBytes(dosya));
		if (ext is not (".xlsx" or ".xlsm"))
			throw new Hata("Desteklenmeyen dosya türü (" + ext + "). Excel (.xlsx) ya da CSV dosyası seçin.");
		// A Hata from reading passes through unchanged; other failures, except out-of-memory, are
		// wrapped in a Hata whose message names the likely causes.
		try
		{
			return XlsxOku(dosya);
		}
		catch (Hata) { throw; }
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			// Excel'in kilit/bozuk dosya hatalarını çağırana tek satırlık bir mesajla aktarır.
			throw new Hata("Excel dosyası okunamadı (dosya başka bir programda açık ya da bozuk olabilir): " + e.Message, e);
		}
	}

	/// <summary>
	/// Reads only the first worksheet, opened with FileShare.ReadWrite so the file can be read
	/// while another program holds it open for writing. The first row of the used range is the
	/// header, later rows become data, fully blank rows are skipped, and each kept row's sheet row
	/// number is stored for error reports.
	/// </summary>
	static IceAktarmaVerisi XlsxOku(string dosya)
	{
		using FileStream akis = new(dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		using XLWorkbook wb = new(akis);
		// Only the first worksheet is read; any other sheets, such as a template's Açıklamalar
		// sheet, are ignored.
		IXLWorksheet ws = wb.Worksheets.First();
		IXLRange? kullanilan = ws.RangeUsed();
		// A sheet with no used cells yields an empty result.
		if (kullanilan == null) return new IceAktarmaVerisi();
		// Bounds come from the used range, so a header in row 3 starting in column B is still
		// found.
		int ilkSatir = kullanilan.FirstRow().RowNumber(), sonSatir = kullanilan.LastRow().RowNumber();
		int ilkSutun = kullanilan.FirstColumn().ColumnNumber(), sonSutun = kullanilan.LastColumn().ColumnNumber();
		// Turns one cell into the text format the template asks users to type, so imported and
		// typed values parse alike.
		string Hucre(int r, int c)
		{
			IXLCell h = ws.Cell(r, c);
			if (h.IsEmpty()) return string.Empty;
			switch (h.DataType)
			{
				case XLDataType.DateTime:
					DateTime dt = h.GetDateTime();
					// Dates at midnight become "dd.MM.yyyy"; others also get "HH:mm".
					return dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
						: dt.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
				case XLDataType.Number:
					double n = h.GetDouble();
					decimal ndec = Cevir.DoubleOndalik(n);
					// Whole numbers use format "0", so 3.0 becomes "3"; fractions keep up to ten
					// decimals, written with Tr.SayiBicimBilgisi.
					return ndec.ToString(n % 1 == 0 ? "0" : "0.##########", Tr.SayiBicimBilgisi);
				case XLDataType.Boolean:
					return h.GetBoolean() ? "Evet" : "Hayır";
				default:
					// Text and other types use the displayed string, trimmed.
					return h.GetFormattedString(null).Trim();
			}
		}
		IceAktarmaVerisi v = new();
		// The header list spans every used column, blank headers included, so column indexes line
		// up with data cells.
		v.Basliklar.AddRange(Enumerable.Range(ilkSutun, sonSutun - ilkSutun + 1).Select(c => Hucre(ilkSatir, c)));
		for (int r = ilkSatir + 1; r <= sonSatir; r++)
		{
			string[] h = [.. Enumerable.Range(ilkSutun, sonSutun - ilkSutun + 1).Select(c => Hucre(r, c))];
			// Rows whose cells are all blank are skipped and get no row number.
			if (h.All(string.IsNullOrWhiteSpace)) continue;
			v.Satirlar.Add(h);
			v.SatirNolari.Add(r);
		}
		return v;
	}

	/// <summary>CSV’den de okuyabilsin diye (ayırıcı ;, tab veya , olabilir; kodlama UTF-8 ya da ANSI).</summary>
	public static (List<string> Basliklar, List<string[]> Satirlar) CsvOku(byte[] icerik)
	{
		// Same reading, with the row numbers dropped.
		IceAktarmaVerisi v = CsvOkuAyrintili(icerik);
		return (v.Basliklar, v.Satirlar);
	}

	/// <summary>Aynı okuma, satır numaralarıyla birlikte (hata raporu için; boş satırlar atlansa da
	/// numaralar CSV'deki kayıt sırasına göredir).</summary>
	public static IceAktarmaVerisi CsvOkuAyrintili(byte[] icerik)
	{
		string metin;
		// A UTF-8 byte order mark is skipped and the rest decoded as UTF-8.
		if (icerik.Length >= 3 && icerik[0] == 0xEF && icerik[1] == 0xBB && icerik[2] == 0xBF)
			metin = Encoding.UTF8.GetString(icerik, 3, icerik.Length - 3);
		else
		{
			// The strict decoder throws on invalid bytes, which sends non-UTF-8 files to the code
			// page fallback.
			try { metin = new UTF8Encoding(false, true).GetString(icerik); }
			catch (DecoderFallbackException)
			{
				// UTF-8 değilse ANSI (Windows-1254 Türkçe).
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				// The code page provider is registered before code page 1254 is requested.
				metin = Encoding.GetEncoding(1254).GetString(icerik);
			}
		}
		// BOM zaten çıktıysa, ilk alan adı BOM olmadan okunsun.
		metin = metin.Trim('\uFEFF');
		// Only the first line decides the separator.
		string ilkSatir = metin.Split('\n', 2)[0];
		// Semicolon wins ties: "Ad;Tutar,Adet" has one of each and gives ';'; "Ad,Tutar" gives
		// ','.
		char ayrac = ilkSatir.Count(c => c == ';') >= ilkSatir.Count(c => c == ',') ? ';' : ',';
		// Tab replaces the choice only if it appears strictly more often than the chosen
		// separator.
		if (ilkSatir.Count(c => c == '\t') > ilkSatir.Count(c => c == ayrac)) ayrac = '\t';
		// Numbers are assigned before blank records are filtered out, so they count every record
		// with the header as 1; a blank record in between still uses up a number.
		List<(string[] Hucreler, int SatirNo)> hamSatirlar = [.. CsvAyristir(metin, ayrac)
			.Select((s, i) => (Hucreler: s, SatirNo: i + 1))
			.Where(x => x.Hucreler.Any(h => h.Trim().Length > 0))];
		IceAktarmaVerisi v = new();
		// With no non-blank record the result has no headers and no rows.
		if (hamSatirlar.Count == 0) return v;
		// Only header cells are trimmed here; data cells are trimmed later by SatirCevir.
		v.Basliklar.AddRange(hamSatirlar[0].Hucreler.Select(h => h.Trim()));
		foreach ((string[] s, int satirNo) in hamSatirlar.Skip(1))
		{
			v.Satirlar.Add(s);
			v.SatirNolari.Add(satirNo);
		}
		return v;
	}

	/// <summary>
	/// Splits CSV text into records cell by cell: a quote opens a quoted run in which separators
	/// and line breaks are kept as data, a doubled quote inside it adds one quote, and outside it
	/// the separator ends a cell while CR, LF or CRLF ends a record.
	/// </summary>
	static IEnumerable<string[]> CsvAyristir(string metin, char ayrac)
	{
		List<string> satir = [];
		StringBuilder hucre = new();
		bool tirnak = false;
		for (int i = 0; i < metin.Length; i++)
		{
			char c = metin[i];
			if (tirnak)
			{
				// "" inside quotes appends a single quote and skips the second; a lone quote ends
				// the quoted run.
				if (c == '"') { if (i + 1 < metin.Length && metin[i + 1] == '"') { hucre.Append('"'); i++; } else tirnak = false; }
				else hucre.Append(c);
				continue;
			}
			// A quote starts a quoted run at any position, so text before it in the same cell is
			// kept.
			if (c == '"') { tirnak = true; continue; }
			if (c == ayrac) { satir.Add(hucre.ToString()); hucre.Clear(); continue; }
			if (c is '\n' or '\r')
			{
				// CRLF is consumed as one break, so Windows files do not produce empty records.
				if (c == '\r' && i + 1 < metin.Length && metin[i + 1] == '\n') i++;
				satir.Add(hucre.ToString()); hucre.Clear();
				// The record is copied to an array before the shared list is cleared.
				yield return [.. satir];
				satir.Clear();
				continue;
			}
			hucre.Append(c);
		}
		// A last line with no final newline is still returned; a trailing newline adds no extra
		// record.
		if (hucre.Length > 0 || satir.Count > 0) { satir.Add(hucre.ToString()); yield return [.. satir]; }
	}

	/// <summary>Başlıkları alanlara eşler: önce etiketten, sonra anahtardan, en son küçük harfe/aksanlara
	/// bakılmadan kısa ad üzerinden — bir alan en çok bir kez eşleşir.</summary>
	public Dictionary<int, string> Eslestir(string v, IReadOnlyList<string> basliklar)
	{
		List<AlanTanim> alanlar = IceAktarilacakAlanlar(v);
		Dictionary<int, string> eslesme = [];
		// kullanilan keeps any field from being matched to two columns. A header starting with
		// "No" and ending with "Oluşturma" is treated as this class's own export, and those two
		// columns are never matched.
		HashSet<string> kullanilan = new(StringComparer.Ordinal);
		// Kendi dışarı aktardığımız dosya gibi: başa "No", sona "Oluşturma" eklenmiş gelir.
		bool disaAktarim = basliklar.Count >= 2 && Tr.TrKucuk(basliklar[0].Trim()) == "no"
			&& Tr.TrKucuk(basliklar[^1].Trim()) == "oluşturma";
		// Cleans a header by trimming spaces, tabs, quotes, apostrophes and '*', then lower-casing
		// it with Turkish rules.
		string Temiz(int i) => Tr.TrKucuk(basliklar[i].Trim(' ', '\t', '"', '\'', '*'));
		// Her geçişte henüz eşleşmemiş sütunlar, henüz kullanılmamış alanlarla eşleştirilir.
		void Gecis(Func<int, AlanTanim, bool> eslesir)
		{
			for (int i = 0; i < basliklar.Count; i++)
			{
				// Columns matched in an earlier pass are skipped, as are the No/Oluşturma columns
				// of an export.
				if (eslesme.ContainsKey(i) || (disaAktarim && (i == 0 || i == basliklar.Count - 1))) continue;
				foreach (AlanTanim a in alanlar)
					if (!kullanilan.Contains(a.Anahtar) && eslesir(i, a)) { eslesme[i] = a.Anahtar; kullanilan.Add(a.Anahtar); break; }
			}
		}
		// Passes run in order of strictness: label, then key, then short form. A header "Müşteri
		// *" matches label "Müşteri" in the first pass.
		Gecis((i, a) => Temiz(i) == Tr.TrKucuk(a.Etiket));
		Gecis((i, a) => Temiz(i) == a.Anahtar);
		// The last pass compares the short forms from Normallestir; an empty short form never
		// matches.
		Gecis((i, a) => { string n = Normallestir(basliklar[i]); return n.Length > 0 && (n == Normallestir(a.Etiket) || n == Normallestir(a.Anahtar)); });
		return eslesme;
	}

	/// <summary>Metni kısa ada çevirerek karşılaştırılabilir hale getirir.</summary>
	public static string Normallestir(string? metin) => Tr.KisaAdYap(metin ?? string.Empty, string.Empty);

	/// <summary>Bir satırı alan anahtarlarına göre değerlendirilmiş sözlüğe çevirir (tip doğrulamasıyla birlikte).</summary>
	public Kayit SatirCevir(string v, string[] hucreler, IReadOnlyDictionary<int, string> eslesme)
	{
		// Only mapped columns are read; unmapped columns are ignored.
		VarlikTanim t = _app.Varlik(v);
		Kayit veri = [];
		foreach ((int sutun, string anahtar) in eslesme)
		{
			// A column past the end of a short row counts as empty, and a leading apostrophe is
			// removed after trimming.
			string deger = (sutun < hucreler.Length ? hucreler[sutun] : string.Empty).Trim().TrimStart('\'');
			AlanTanim? a = t.Alan(anahtar);
			// Unknown keys and empty cells add nothing to the record, so the field is simply
			// absent.
			if (a == null || deger.Length == 0) continue;
			object? d = deger;
			switch (a.Tip)
			{
				case "secim":
					// A choice not found among the options is kept as the raw text.
					d = SecenekAnahtari(a, deger) ?? deger; break;
				case "coklusecim":
					// Both ',' and ';' split multi-choice text; "Kırmızı; Mavi" becomes the two
					// option keys joined by ','.
					d = string.Join(",", deger.Split([',', ';']).Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => SecenekAnahtari(a, p) ?? p)); break;
				// Accepted true words are compared after Turkish lower-casing; anything else,
				// including "Hayır", gives 0.
				case "evethayir":
					// Evet/Var/X/1 gibi değerler 1, diğerleri 0 sayılır.
					d = Tr.TrKucuk(deger) is "evet" or "1" or "e" or "var" or "x" or "true" ? 1L : 0; break;
				// Text made only of ASCII digits is kept as an id string; other text is looked up
				// by name, and the raw text is kept if no record is found.
				case "iliski":
					// Sayısal değer doğrudan kayıt numarası sayılır; değilse ada göre aranır.
					if (!deger.All(char.IsAsciiDigit) && a.Varlik != null) d = IliskiBul(a.Varlik, deger) ?? (object)deger;
					break;
				case "kullanici":
					// A user name is matched case-insensitively against the active users; no
					// match, or an id of 0, keeps the raw text.
					if (!deger.All(char.IsAsciiDigit))
						d = _app.Kullanicilar(true).FirstOrDefault(kv => Tr.TrKucuk(kv.Value) == Tr.TrKucuk(deger)).Key is { } kid and not 0 ? (object)kid : deger;
					break;
			}
			veri[anahtar] = d;
		}
		return veri;
	}

	/// <summary>
	/// Returns the option key for a cell value, checking labels before keys, both after Turkish
	/// lower-casing; null when nothing matches or the field has no options.
	/// </summary>
	static string? SecenekAnahtari(AlanTanim a, string deger)
	{
		if (a.Secenekler == null) return null;
		// Önce seçenek etiketine, sonra anahtarına bakılır (Türkçe küçük harfle).
		foreach ((string anahtar, string etiket) in a.Secenekler)
			if (Tr.TrKucuk(etiket) == Tr.TrKucuk(deger)) return anahtar;
		foreach (string anahtar in a.Secenekler.Keys)
			if (Tr.TrKucuk(anahtar) == Tr.TrKucuk(deger)) return anahtar;
		return null;
	}

	/// <summary>Bir ilişki kaydını adından bulur (erişim koşulu uygulanarak): görünüm alanı doğrudan bir
	/// sütunsa veritabanında, bulunamazsa kayıtların gösterim adları üzerinden arar.</summary>
	public long? IliskiBul(string v, string ad)
	{
		// Finds a related record's id by name: the exact lower-cased display column, then a
		// contains search, then each listed record's display name. All three apply the entity's
		// access condition.
		VarlikTanim t = _app.Varlik(v);
		Db db = _app.Db;
		Kosul kosul = _app.Motor.ErisimKosulu(v);
		string gs = t.Gorunum;
		// The SQL search is used only when the display setting names a real column, with no '{'
		// and not "id".
		if (!gs.Contains('{') && gs != "id" && _app.Motor.KolonVar(t, gs))
		{
			// Önce tam eşleşme, bulunamazsa içeren arama.
			List<object?> tamParametreleri = [Tr.TrKucuk(ad.Trim())];
			// KosulSql appends its parameters to the same list, after the name, matching the order
			// of the placeholders.
			string tamKosulSql = kosul.Bos ? string.Empty : " AND " + _app.Motor.KosulSql(t, kosul, tamParametreleri);
			// The exact match uses the database tr_kucuk function, so "ACME" matches "acme".
			if (db.Deger("SELECT id FROM " + db.Q(v) + " WHERE tr_kucuk(" + db.Q(gs) + ") = ?" + tamKosulSql + " LIMIT 1", tamParametreleri) is { } tamId) return Cevir.Tam(tamId);
			List<object?> araParametreleri = [db.AraDegeri(ad)];
			string araKosulSql = kosul.Bos ? string.Empty : " AND " + _app.Motor.KosulSql(t, kosul, araParametreleri);
			// The contains search uses the database's own search expression and parameter form
			// from AraIfadesi and AraDegeri.
			if (db.Deger("SELECT id FROM " + db.Q(v) + " WHERE " + db.AraIfadesi(db.Q(gs)) + araKosulSql + " LIMIT 1", araParametreleri) is { } icerenId) return Cevir.Tam(icerenId);
		}
		// Kayıtların gösterim adları üzerinden aranır.
		string hedef = Tr.TrKucuk(ad.Trim());
		// The fallback compares the full display names of the records Listele returns; the first
		// equal one wins.
		foreach (Kayit k in _app.Listele(v, kosul, null, 2000, 0))
			if (Tr.TrKucuk(_app.GorunumAdi(v, k)) == hedef) return k.Id;
		return null;
	}

	/// <summary>İlk <paramref name="adet"/> satırı denemeden geçirir (kayıt yapılmaz), hatalı olanları raporlar.
	/// <paramref name="eslesme"/> verilmezse dosyayı yeniden sezer; verilirse (ayarlanmış eşlemeyle) o kullanılır.</summary>
	public IceAktarmaOnizlemesi Onizle(string v, string dosya, int adet = 20, IReadOnlyDictionary<int, string>? eslesme = null)
	{
		// The file is read again on every call, which gives real source row numbers.
		IceAktarmaVerisi okunan = DosyaOkuAyrintili(dosya);
		return OnizleIc(v, okunan.Basliklar, okunan.Satirlar, okunan.SatirNolari, adet, eslesme);
	}

	/// <summary>Belleğe okunmuş dosyayla ön izleme (formda dosya bir kez okunup yeniden okunmaz).</summary>
	public IceAktarmaOnizlemesi Onizle(string v, List<string> basliklar, List<string[]> satirlar, int adet = 20, IReadOnlyDictionary<int, string>? eslesme = null) =>
		OnizleIc(v, basliklar, satirlar, null, adet, eslesme);

	/// <summary>
	/// Test-saves every row, not just the first adet, to count valid and failing ones, keeping up
	/// to adet rows for display. All writes are undone by throwing OnizlemeGeriAl at the end of the
	/// transaction callback and catching it here.
	/// </summary>
	IceAktarmaOnizlemesi OnizleIc(string v, List<string> basliklar, List<string[]> satirlar, List<int>? satirNolari, int adet, IReadOnlyDictionary<int, string>? eslesme)
	{
		VarlikTanim t = _app.Varlik(v);
		// Preview needs write rights and a writable entity, just like the real import.
		if (!_app.Kimlik.Izin(v, "yaz") || t.SaltOkunur) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
		// A given mapping is copied so the result owns its dictionary.
		Dictionary<int, string> es = eslesme == null ? Eslestir(v, basliklar) : new(eslesme);
		List<IceAktarmaSatiri> onizleme = [];
		List<IceAktarmaHatasi> hatalilar = [];
		int gecerli = 0;
		try
		{
			_app.Db.Islem(() =>
			{
				for (int i = 0; i < satirlar.Count; i++)
				{
					// Without source numbers the row is assumed to follow a header in row 1, so
					// index 0 is row 2.
					int satirNo = satirNolari != null && i < satirNolari.Count ? satirNolari[i] : i + 2;
					Kayit veri = SatirCevir(v, satirlar[i], es);
					// Sessiz is on and Denetim off for these trial saves.
					string? hata = SatirDene(t, veri, new KaydetSecenek { Sessiz = true, Denetim = false }, out _);
					if (hata == null) gecerli++; else hatalilar.Add(new IceAktarmaHatasi(satirNo, satirlar[i], hata));
					if (onizleme.Count < adet) onizleme.Add(new IceAktarmaSatiri(satirNo, veri, hata));
				}
				// The throw is reached only after all rows ran; SatirDene lets this exception
				// through, so it ends the transaction callback.
				throw new OnizlemeGeriAl();
			});
		}
		catch (OnizlemeGeriAl) { /* önizleme her durumda geri alınır */ }
		// After the rollback the engine cache is cleared and BildirimleriAl is called.
		_app.Motor.OnbellekTemizle();
		_app.BildirimleriAl();
		// Set of mapped field keys, used to find required fields that no column feeds.
		HashSet<string> eslesen = new(es.Values, StringComparer.Ordinal);
		return new IceAktarmaOnizlemesi
		{
			Basliklar = basliklar,
			Eslesme = es,
			EslesmeyenSutunlar = basliklar.Where((b, i) => !es.ContainsKey(i) && b.Trim().Length > 0).ToList(),
			EksikZorunluAlanlar = IceAktarilacakAlanlar(v)
				.Where(a => a.Zorunlu && a.Tip != "otomatik_no" && a.Varsayilan == null
					&& _app.Davranis.VarsayilanFn(v, a.Anahtar) == null && !eslesen.Contains(a.Anahtar)).ToList(),
			Satirlar = onizleme,
			ToplamSatir = satirlar.Count,
			GecerliSatir = gecerli,
			HataliSatir = hatalilar.Count,
			HataliSatirlar = hatalilar
		};
	}

	/// <summary>Önizleme işlemini geri almak için atılan özel istisna.</summary>
	private sealed class OnizlemeGeriAl : Exception { }

	/// <summary>Bir satırı kayıt noktası içinde kaydetmeyi dener; başarılıysa null, değilse hata metnini döndürür.
	/// Beklenmeyen hatalar günlüğe yazılır ve tek satırlık bir özetle raporlanır.</summary>
	private string? SatirDene(VarlikTanim t, Kayit veri, KaydetSecenek secenek, out long id)
	{
		// Saves one row inside a savepoint so a failing row does not abort the surrounding
		// transaction; returns null with the new id, or an error text with id 0.
		long yeni = 0;
		try { _app.Db.KayitNoktasi(() => yeni = _app.Kaydet(t.Anahtar, veri, null, null, secenek)); id = yeni; return null; }
		catch (Hata e) { id = 0; return HataMetni(t, e); }
		catch (Exception e) when (e is not OnizlemeGeriAl and not OutOfMemoryException and not StackOverflowException)
		{
			// Unexpected errors are written to the log with the entity key and reported as one
			// line; OnizlemeGeriAl is let through.
			id = 0;
			_app.GunlukYaz("İçe aktarma satırında beklenmeyen hata (" + t.Anahtar + "): " + e);
			return "Beklenmeyen hata: " + e.Message;
		}
	}

	/// <summary>Dosyayı okuyup içe aktarır (her satır ayrı kayıt; hatalı satırlar raporlanır).
	/// <paramref name="eslesme"/> verilmezse dosyayı yeniden sezer; verilirse (ayarlanmış eşlemeyle) o kullanılır.</summary>
	public IceAktarmaSonucu IceAktar(string v, string dosya, IReadOnlyDictionary<int, string>? eslesme = null)
	{
		// Reading the file here gives real sheet or CSV row numbers in the error report.
		IceAktarmaVerisi okunan = DosyaOkuAyrintili(dosya);
		return IceAktarIc(v, okunan.Basliklar, okunan.Satirlar, okunan.SatirNolari, eslesme);
	}

	/// <summary>Belleğe okunmuş dosyayı (ör. <c>DosyaOku</c> sonucu) içe aktarır; formda dosya bir kez okunur.</summary>
	public IceAktarmaSonucu IceAktar(string v, List<string> basliklar, List<string[]> satirlar, IReadOnlyDictionary<int, string>? eslesme = null) =>
		IceAktarIc(v, basliklar, satirlar, null, eslesme);

	/// <summary>
	/// Imports every row in one transaction, each row in its own savepoint, collecting new ids,
	/// success and failure counts, and per-row errors.
	/// </summary>
	IceAktarmaSonucu IceAktarIc(string v, List<string> basliklar, List<string[]> satirlar, List<int>? satirNolari, IReadOnlyDictionary<int, string>? eslesme)
	{
		VarlikTanim t = _app.Varlik(v);
		// Write rights and a writable entity are checked before anything is read or saved.
		if (!_app.Kimlik.Izin(v, "yaz") || t.SaltOkunur) throw new Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
		Dictionary<int, string> es = eslesme == null ? Eslestir(v, basliklar) : new(eslesme);
		IceAktarmaSonucu sonuc = new() { Toplam = satirlar.Count, Basliklar = basliklar };
		// An empty file or a mapping with no columns returns early with a message and saves
		// nothing.
		if (satirlar.Count == 0) { sonuc.Hatalar.Add("Dosyada başlık satırından sonra veri bulunamadı."); return sonuc; }
		if (es.Count == 0) { sonuc.Hatalar.Add("Başlık satırı hiçbir alanla eşleşmedi. Şablonu indirip başlıkları kontrol edin."); return sonuc; }
		_app.Db.Islem(() =>
		{
			for (int i = 0; i < satirlar.Count; i++)
			{
				// Boş satırlar atlanmıştır; hata raporunda elimizdeki satır numarasıyla (yoksa sıra no + 2) gösterilir.
				int satirNo = satirNolari != null && i < satirNolari.Count ? satirNolari[i] : i + 2;
				Kayit veri = SatirCevir(v, satirlar[i], es);
				// SessizSecenek is used for every row.
				string? hata = SatirDene(t, veri, KaydetSecenek.SessizSecenek, out long id);
				if (hata == null) { sonuc.EklenenIdler.Add(id); sonuc.Basarili++; }
				else
				{
					sonuc.HataliSatir++;
					sonuc.HataliSatirlar.Add(new IceAktarmaHatasi(satirNo, satirlar[i], hata));
					// Message lines stop at 200, but HataliSatirlar keeps every failing row for
					// the error report.
					if (sonuc.Hatalar.Count < 200) sonuc.Hatalar.Add(satirNo + ". satır: " + hata);
				}
			}
			// The log entry is written inside the same transaction, after all rows.
			_app.KayitEkle("ice", v, null, $"{sonuc.Basarili} kayıt içe aktarıldı, {sonuc.HataliSatir} hata");
		});
		// The engine cache is cleared after the transaction.
		_app.Motor.OnbellekTemizle();
		return sonuc;
	}

	/// <summary>
	/// Validation errors become "Label — message" pairs joined by spaces, with the key shown when
	/// the field is unknown; other errors give their message.
	/// </summary>
	static string HataMetni(VarlikTanim t, Hata e) =>
		e is DogrulamaHatasi d
			? string.Join(" ", d.Hatalar.Select(h => (t.Alan(h.Key)?.Etiket ?? h.Key) + " — " + h.Value))
			: e.Message;

	/// <summary>İçe aktarmadan gelen (ya da ön izlemede görünen) aktarılamayan satırları ve hatalarını,
	/// başlıklarıyla birlikte bir Excel dosyasına yazar.</summary>
	public void HataRaporuYaz(IceAktarmaSonucu sonuc, string dosya) =>
		HataRaporuYaz(sonuc.Basliklar, sonuc.HataliSatirlar, sonuc.Hatalar, dosya);

	/// <inheritdoc cref="HataRaporuYaz(IceAktarmaSonucu, string)"/>
	public void HataRaporuYaz(IceAktarmaOnizlemesi onizleme, string dosya) =>
		HataRaporuYaz(onizleme.Basliklar, onizleme.HataliSatirlar, [], dosya);

	/// <summary>
	/// Writes an error workbook: with no failing rows, only the messages in a single Hata column;
	/// otherwise each failing row with its number, original cells and error.
	/// </summary>
	void HataRaporuYaz(IReadOnlyList<string> basliklar, IReadOnlyList<IceAktarmaHatasi> hatalilar, IReadOnlyList<string> iletiler, string dosya)
	{
		// With no failing rows and no messages, the sheet has only the header.
		if (hatalilar.Count == 0) { TabloAktar(dosya, "Hatalar", ["Hata"], iletiler.Select(h => new object[] { h })); return; }
		List<string> basliklarSatiri = ["Satır", .. basliklar, "Hata"];
		IEnumerable<IReadOnlyList<object?>> satirlar = hatalilar.Select(h =>
		{
			// The row number is stored as long so TabloAktar writes it as an integer.
			List<object?> yazilan = [(long)h.SatirNo];
			// Missing cells are padded with empty strings so every row fills each header column.
			for (int i = 0; i < basliklar.Count; i++) yazilan.Add(i < h.Hucreler.Count ? h.Hucreler[i] : string.Empty);
			yazilan.Add(h.Hata);
			return yazilan;
		});
		TabloAktar(dosya, "Aktarılamayan satırlar", basliklarSatiri, satirlar);
	}
}
