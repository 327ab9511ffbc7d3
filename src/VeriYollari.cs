namespace ALMERO.Veri;

/// <summary>Bir uygulamanın bütün diskteki yerlerini tek yerde toplar.</summary>
public sealed class VeriYollari
   {
   /// <summary>Verilen kökten bir yol kümesi kurar (kökün mutlak yolu alınır).</summary>
   public VeriYollari(string kok)
      {
      Kok = Path.GetFullPath(kok);
      }

   /// <summary>Varsayılan veri kökü. Aktarım yeri aynı düzende buna dayanır.</summary>
   public string Kok
      {
      get;
      }

   /// <summary>Veri tabanı dosyası.</summary>
   public string VeritabaniDosyasi => Path.Combine(Kok, "veri.db");

   public string MedyaKlasoru => Path.Combine(Kok, "Medya");

   public string BelgelerKlasoru => Path.Combine(Kok, "Belgeler");

   /// <summary>Otomatik yedekler bu klasörde tutulur.</summary>
   public string YedekKlasoru => Path.Combine(Kok, "Yedek");

   /// <summary>İki bilgisayar arasında hareket eden mühürlü paketler.</summary>
   public string AktarimKlasoru => Path.Combine(Kok, "Aktarim");

   public string EkranGoruntuleriKlasoru => Path.Combine(Kok, "EkranGoruntuleri");

   public string GunlukDosyasi => Path.Combine(Kok, "gunluk.txt");

   public string OzTestSonucDosyasi => Path.Combine(Kok, "selftest-sonuc.txt");

   /// <summary>Kök ve medya/belge/yedek klasörlerini varsa oluşturur.</summary>
   public VeriYollari Olustur()
      {
      // Aktarim and EkranGoruntuleri are not created here; callers must create them before
      // writing.
      Directory.CreateDirectory(Kok);
      Directory.CreateDirectory(MedyaKlasoru);
      Directory.CreateDirectory(BelgelerKlasoru);
      Directory.CreateDirectory(YedekKlasoru);
      return this;
      }

   /// <summary>
   /// Çalışma zamanı veri yolunu yerine koyar. Öncelik: komut satırı → kurulum dosyası → varsayılan.
   /// </summary>
   public static VeriYollari Coz(string asciiAd, IEnumerable<string>? args = null)
      {
      // When args is null the command line is not consulted at all, so only the settings file or
      // the default folder can supply the root.
      string? yol = args is null ? null : VeriArgumani(args);
      // An empty or unreadable settings file yields null here, so resolution falls through to
      // LocalApplicationData combined with asciiAd.
      yol ??= DosyadanKlasor() ?? Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), asciiAd);
      return new VeriYollari(yol);
      }

   /// <summary>Komut satırı: <c>--veri=KLASOR</c> veya <c>--veri KLASOR</c>.</summary>
   public static string? VeriArgumani(IEnumerable<string> args)
      {
      List<string> liste = [.. args];
      for (int i = 0; i < liste.Count; i++)
         {
         string a = liste[i];

         if (a.StartsWith("--veri=", StringComparison.OrdinalIgnoreCase))
            {
            // Index 7 skips the seven characters of "--veri="; surrounding quotes are stripped so
            // a quoted path still resolves.
            string v = a[7..].Trim().Trim('"');
            // An empty value such as "--veri=" is ignored and scanning continues, so a later
            // argument can still supply the folder.
            if (v.Length > 0)
               {
               return Path.GetFullPath(v);
               }
            }
         else if (a.Equals("--veri", StringComparison.OrdinalIgnoreCase) && i + 1 < liste.Count)
            {
            // The next argument is taken as the folder even if it is empty or looks like another
            // option; a trailing "--veri" with nothing after it is skipped.
            return Path.GetFullPath(liste[i + 1].Trim('"'));
            }
         }

      return null;
      }

   /// <summary>
   /// <c>veri-klasoru.txt</c> içindeki yol. Yalnız okunur; asla oluşturulmaz.
   /// </summary>
   public static string? DosyadanKlasor(string? uygulamaKlasoru = null)
      {
      try
         {
         string baz = uygulamaKlasoru ?? AppContext.BaseDirectory;
         string dosya = Path.Combine(baz, "veri-klasoru.txt");
         if (!File.Exists(dosya))
            {
            return null;
            }

         string ic = File.ReadAllText(dosya).Trim();
         if (string.IsNullOrWhiteSpace(ic))
            {
            return null;
            }

         if (!Path.IsPathRooted(ic))
            {
            // A relative path in the file is resolved against the program folder, not the current
            // working directory.
            ic = Path.Combine(baz, ic);
            }

         return Path.GetFullPath(ic);
         }
      catch (IOException)
         {
         return null;
         }
      catch (UnauthorizedAccessException)
         {
         return null;
         }
      }

   /// <summary>Self-test ve geliştirme için gerçek veriye dokunmayan geçici kök.</summary>
   public static VeriYollari Gecici(string onek = "cy_test")
      {
      // Twelve hex characters from a new GUID give each call its own folder, for example
      // cy_test_3f9a0c12b7de under the temp path.
      return new VeriYollari(Path.Combine(Path.GetTempPath(),
         onek + "_" + Guid.NewGuid().ToString("N")[..12]));
      }

   public override string ToString()
      {
      return Kok;
      }
   }
