/*
 * Formats quantities with a unit abbreviation, using Turkish number formatting.
 */
using System.Globalization;
using PrileNix.Domain.Katalog;

namespace PrileNix.Application.Ortak;

/// <summary>Miktarı birimiyle ekranda gösterilecek kısa metne çevirir: "20 ml", "12,5 g", "1 adet".</summary>
public static class BirimMetni
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros, so in tr-TR 12.50 prints as
    /// "12,5" and 3.456 as "3,46".
    /// </summary>
    public static string Yaz(decimal miktar, Birim birim) => miktar.ToString("0.##", Tr) + " " + Kisaltma(birim);

    /// <summary>
    /// Any unit other than Gram or Mililitre falls back to "adet".
    /// </summary>
    public static string Kisaltma(Birim birim) => birim switch
    {
        Birim.Gram => "g",
        Birim.Mililitre => "ml",
        _ => "adet"
    };
}
