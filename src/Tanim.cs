/*
 * Holds a whole program definition as settable properties with defaults, and gives keyed lookup
 * into Varliklar: Varlik returns the entry or throws Hata naming the missing key, while VarlikVar
 * lets callers test for a key first.
 */
using System.Collections.Generic;

namespace ALMERO.Veri;

public sealed class Tanim : TanimOgesi
{
    /// <summary>
    /// Throws rather than returning null, so code handling keys that may be unknown should call
    /// VarlikVar first.
    /// </summary>
    public VarlikTanim Varlik(string v)
        => Varliklar.TryGetValue(v, out var x) ? x : throw new Hata($"Bilinmeyen kayıt türü: {v}");
    public bool VarlikVar(string v) => Varliklar.ContainsKey(v);
    public FnIsareti? Demo { get; set; }
    public FnIsareti? Baslangic { get; set; }
    public FnIsareti? Gunluk { get; set; }
    public string Ad { get; set; } = "Program";
    public string KisaAd { get; set; } = "Program";
    public string Sektor { get; set; } = "";
    public string Surum { get; set; } = "1.0.0";
    public string Renk { get; set; } = "#2563eb";
    public string Ikon { get; set; } = "kutu";
    public string Aciklama { get; set; } = "";
    public string Slogan { get; set; } = "";
    /// <summary>
    /// Starts with one entry keyed yonetici; assigning a new dictionary through the setter drops
    /// that entry.
    /// </summary>
    public OrderedDictionary<string, string> Roller { get; set; } = new() { ["yonetici"] = "Yönetici" };
    public List<MenuGrup> Menu { get; set; } = new();
    /// <summary>
    /// OrderedDictionary keeps entries in the order they were added while still giving the keyed
    /// lookup that Varlik relies on.
    /// </summary>
    public OrderedDictionary<string, VarlikTanim> Varliklar { get; set; } = new();
    public List<PanoOge> Pano { get; set; } = new();
    public OrderedDictionary<string, RaporTanim> Raporlar { get; set; } = new();
    public OrderedDictionary<string, SayfaTanim> Sayfalar { get; set; } = new();
    public OrderedDictionary<string, BelgeTanim> Belgeler { get; set; } = new();
    public List<string> Hizli { get; set; } = new();
    public OrderedDictionary<string, FnIsareti> Testler { get; set; } = new();
    public string VarsayilanIzin { get; set; } = "yaz";
    public OrderedDictionary<string, AlanTanim> Ayarlar { get; set; } = new();
    public List<string> Hatalar { get; set; } = new();
    public List<string> FonksiyonYollari { get; set; } = new();
    public List<string> DisaAktarimFonksiyonlari { get; set; } = new();
}
