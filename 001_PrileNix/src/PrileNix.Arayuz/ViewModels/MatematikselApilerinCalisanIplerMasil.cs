/*
 * Three immutable positional records holding display data: labelled text with a brush and a ratio,
 * and coordinate-plus-label pairs.
 */
using System.Windows.Media;

namespace PrileNix.Arayuz.ViewModels;

public sealed record OdemeParcasi(string Ad, string Tutar, string Alt, Brush Renk, double Oran);
public sealed record EksenCizgisi(double Y, double EtiketY, string Etiket);
public sealed record EksenEtiketi(double X, string Metin);
