/*
 * Checks how VeriYollari finds the data root, either from command-line arguments in several forms
 * or from a veri-klasoru.txt file in an existing root. Coz then builds the paths under that root,
 * such as veri.db.
 */
namespace ALMERO.Veri.Tests;

public class VeriYollariTestleri
{
    [Fact]
    public void VeriArgumani_Bicimleri()
    {
        var kok = Path.Combine(Path.GetTempPath(), "cy veri");
        Assert.Equal(kok, VeriYollari.VeriArgumani(["--veri=" + kok]));
        // Other arguments before the flag are skipped, the flag matches regardless of case, and
        // quotes around the value in the next argument are removed.
        Assert.Equal(kok, VeriYollari.VeriArgumani(["-x", "--VERI", "\"" + kok + "\""]));
        Assert.Equal(kok, VeriYollari.VeriArgumani(["--veri=\"" + kok + "\""]));
        // An empty "--veri=" does not end the search, so the later "--veri kok" pair supplies the
        // value.
        Assert.Equal(kok, VeriYollari.VeriArgumani(["--veri=", "--veri", kok]));
        // A relative value is made absolute against the current directory.
        Assert.Equal(Path.GetFullPath("veri"), VeriYollari.VeriArgumani(["--veri=veri"]));
        Assert.Null(VeriYollari.VeriArgumani(["--veri"]));
        // "--verix=a" is not taken as the flag, and a bare "veri" without a flag gives null.
        Assert.Null(VeriYollari.VeriArgumani(["--verix=a", "veri"]));

        var y = VeriYollari.Coz("Uygulama", ["--veri", kok]);
        Assert.Equal(kok, y.Kok);
        Assert.Equal(Path.Combine(kok, "veri.db"), y.VeritabaniDosyasi);
    }

    [Fact]
    public void DosyadanKlasor_VeGeciciKok()
    {
        var y = VeriYollari.Gecici().Olustur();
        try
        {
            Assert.True(Directory.Exists(y.YedekKlasoru) && Directory.Exists(y.MedyaKlasoru) && Directory.Exists(y.BelgelerKlasoru));
            Assert.Null(VeriYollari.DosyadanKlasor(y.Kok));
            // A file holding only whitespace counts as unset, while a real value is trimmed and
            // resolved under the root.
            File.WriteAllText(Path.Combine(y.Kok, "veri-klasoru.txt"), "  \n");
            Assert.Null(VeriYollari.DosyadanKlasor(y.Kok));
            File.WriteAllText(Path.Combine(y.Kok, "veri-klasoru.txt"), " Veri/Alt \n");
            Assert.Equal(Path.Combine(y.Kok, "Veri", "Alt"), VeriYollari.DosyadanKlasor(y.Kok));
        }
        finally
        {
            Directory.Delete(y.Kok, true);
        }
    }
}
