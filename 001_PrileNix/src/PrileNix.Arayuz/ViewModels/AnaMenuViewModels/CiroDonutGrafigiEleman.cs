/*
 * Immutable records holding display values for summary rows and donut chart slices.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PrileNix.Arayuz.ViewModels;

public sealed record OzetSatiri(string Ad, string Deger, double Yuzde);

/// <summary>
/// Each slice carries its own brush and geometry along with its text values.
/// </summary>
public sealed record DonutDilimi(
    string Ad,
    string Deger,
    string Oran,
    Brush Renk,
    Geometry Sekil);
