/*
 * Pieces for product selection: a size group titled after its option row, size chips that point
 * back to their group, and selectable extras collected under group names.
 */
using System.Collections.ObjectModel;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

public sealed class BoyGrubu : ObservableObject
{
    /// <summary>
    /// When set, it replaces the computed title.
    /// </summary>
    private readonly string? _sabitBaslik;

    public SecenekSatirModeli? Secenek { get; }

    public ObservableCollection<BoyCipi> Cipler { get; } = new();
    public ObservableCollection<BoySatirModeli> Boylar { get; } = new();

    public BoyGrubu(SecenekSatirModeli? secenek, string? sabitBaslik = null)
    {
        Secenek = secenek;
        _sabitBaslik = sabitBaslik;
        // Any change on the option row re-raises Baslik, so the header follows renames.
        if (secenek is not null)
            secenek.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Baslik));
    }

    /// <summary>
    /// Example: option "  Acılı " gives "Acılı boyları", a blank name gives "Adsız seçenek
    /// boyları", and no option gives "Boylar".
    /// </summary>
    public string Baslik => _sabitBaslik
        ?? (Secenek is not null
            ? $"{(string.IsNullOrWhiteSpace(Secenek.Ad) ? "Adsız seçenek" : Secenek.Ad.Trim())} boyları"
            : "Boylar");
}

// Bir boy adı.
public sealed partial class BoyCipi : ObservableObject
{
    [ObservableProperty]
    private bool _secili;

    public string Ad { get; }
    /// <summary>
    /// Back reference that lets a chip reach the group holding it.
    /// </summary>
    public BoyGrubu Grup { get; }

    public BoyCipi(string ad, BoyGrubu grup)
    {
        Ad = ad;
        Grup = grup;
    }
}

public sealed partial class EkstraSecimi : ObservableObject
{
    [ObservableProperty]
    private bool _secili;

    public EkstraOzeti Ekstra { get; }

    public EkstraSecimi(EkstraOzeti ekstra)
    {
        Ekstra = ekstra;
    }

    /// <summary>
    /// A free extra shows its name only; otherwise the text is, for example, "Peynir · +10".
    /// </summary>
    public string Ad => Ekstra.Fiyat.SifirMi
        ? Ekstra.Ad
        : $"{Ekstra.Ad} · +{Ekstra.Fiyat}";
}

public sealed class EkstraGrubuSecimi
{
    public string Ad { get; }
    public IReadOnlyList<EkstraSecimi> Ekstralar { get; }

    public EkstraGrubuSecimi(string ad, IReadOnlyList<EkstraSecimi> ekstralar)
    {
        Ad = ad;
        Ekstralar = ekstralar;
    }
}
