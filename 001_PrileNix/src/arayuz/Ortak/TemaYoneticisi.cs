/*
 * Switches between the light and dark theme dictionaries at runtime and saves the choice in a text
 * file under local application data. Uygula replaces the current theme dictionary in place, or
 * adds one if none is found. SonSecimKoyuMu reads the file back and treats a missing or unreadable
 * file as light.
 */
using System.IO;
using System.Windows;

namespace PrileNix.Arayuz.Ortak;

/// <summary>
/// Açık / koyu tema: App.xaml'daki tema sözlüğünü çalışırken değiştirir; son seçim bu bilgisayarda saklanır.
/// </summary>
public static class TemaYoneticisi
{
    private const string AcikTema = "/PrileNix;component/src/arayuz/Ortak/Temalar/AcikTema.xaml";
    private const string KoyuTema = "/PrileNix;component/src/arayuz/Ortak/Temalar/KoyuTema.xaml";

    private static readonly string SecimDosyasi = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileNix", "tema.txt");

    public static bool KoyuMu { get; private set; }

    public static void Uygula(bool koyu)
    {
        var kaynaklar = System.Windows.Application.Current?.Resources;
        if (kaynaklar is not null)
        {
            var sozlukler = kaynaklar.MergedDictionaries;
            // TemaMi matches any merged dictionary whose Source contains "/Temalar/", so only the
            // first such dictionary is replaced.
            var eski = sozlukler.FirstOrDefault(TemaMi);
            var yeni = new ResourceDictionary { Source = new Uri(koyu ? KoyuTema : AcikTema, UriKind.Relative) };
            if (eski is null) sozlukler.Add(yeni);
            else sozlukler[sozlukler.IndexOf(eski)] = yeni;
        }
        // KoyuMu and the saved file are updated even when there is no running Application whose
        // resources could change.
        KoyuMu = koyu;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SecimDosyasi)!);
            File.WriteAllText(SecimDosyasi, koyu ? "koyu" : "acik");
        }
        catch (IOException) { /* seçim saklanamazsa yalnız bu açılışta geçerli */ }
        catch (UnauthorizedAccessException) { }
    }

    public static bool SonSecimKoyuMu()
    {
        // Only the exact trimmed text "koyu" means dark; any other content means light.
        try { return File.Exists(SecimDosyasi) && File.ReadAllText(SecimDosyasi).Trim() == "koyu"; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static bool TemaMi(ResourceDictionary d) =>
        d.Source?.OriginalString.Contains("/Temalar/", StringComparison.OrdinalIgnoreCase) == true;
}
