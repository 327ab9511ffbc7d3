/*
 * Appends timestamped lines to a text log, serialised by one static lock, creating the folder
 * first and rolling the file over to a ".1" copy once it passes 2 MiB; I/O and access errors are
 * swallowed. Hata prefixes optional context and passes the exception text to Yaz.
 */
using System.Globalization;
using System.Text;

namespace ALMERO.Veri;

/// <summary>
///    Tek satırlık kayıt günlüğü.
/// </summary>
public static class Gunluk
   {
   /// <summary>Bir satırı güvenli biçimde yazar: klasör yoksa oluşturur, çok büyüyünce yedekleyip boşaltır, biçim bozulmaz.</summary>
   public static void Yaz(string dosya, string mesaj)
      {
      try
         {
         lock (Kilit)
            {
            string? klasor = Path.GetDirectoryName(dosya);
            if (!string.IsNullOrEmpty(klasor))
               {
               Directory.CreateDirectory(klasor);
               }

            // Büyürse devirip yeniden başlat
            FileInfo fi = new(dosya);
            // The limit is 2,097,152 bytes; a file of exactly that size is not rolled.
            if (fi.Exists && fi.Length > 2 * 1024 * 1024)
               {
               string yeni = Path.Combine(fi.DirectoryName ?? string.Empty,
                  Path.GetFileNameWithoutExtension(dosya) + ".1" + fi.Extension);
               // For example, gunluk.txt becomes gunluk.1.txt, replacing any earlier copy, so only
               // one old generation is kept.
               File.Copy(dosya, yeni, overwrite: true);
               File.Delete(dosya);
               }

            File.AppendAllText(dosya,
               "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] "
               + mesaj + Environment.NewLine, Encoding.UTF8);
            }
         }
      catch (IOException)
         {
         }
      catch (UnauthorizedAccessException)
         {
         }
      }

   /// <summary>İstisnayı anlaşılır bir satıra çevirip yazar.</summary>
   public static void Hata(string dosya, Exception e, string? baglam = null)
      {
      Yaz(dosya, (baglam is null ? string.Empty : baglam + ": ") + e);
      }

   /// <summary>
   /// One lock serves every file path, so writes to different logs also wait on each other.
   /// </summary>
   private static readonly object Kilit = new();
   }
