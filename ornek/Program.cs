/*
 * Runs the self-test for OrnekSektor, prints its text and exits with its code.
 */
using ALMERO.Veri;
using ALMERO.Veri.Ornek;

var sonuc = new OzTest(new OrnekSektor()).Calistir();
Console.WriteLine(sonuc.Metin(true));
return sonuc.CikisKodu;
