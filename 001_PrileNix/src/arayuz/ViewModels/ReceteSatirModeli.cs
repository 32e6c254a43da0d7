/*
 * Models one recipe line for a size or option, holding a main stock, a quantity as text and a list
 * of alternative stocks, which is filled through a one-shot selection property that clears itself
 * after each pick.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using System.Collections.ObjectModel;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Reçete satırı modeli (boy/seçenek ayrı satırlar + alternatif stok).</summary>
public sealed partial class ReceteSatirModeli : ObservableObject
{
    /// <summary>Satırın ait olduğu boy.</summary>
    public BoySatirModeli? Boy { get; init; }

    /// <summary>Satırın ait olduğu seçenek.</summary>
    public SecenekSatirModeli? Secenek { get; init; }

    [ObservableProperty]
    private StokOzeti? _stok;

    [ObservableProperty]
    private string _miktar = "";

    [ObservableProperty]
    private StokOzeti? _alternatifSecimi;

    /// <summary>Ana stok yerine kullanılabilecek alternatif stoklar.</summary>
    public ObservableCollection<StokOzeti> Alternatifler { get; } = new();

    partial void OnAlternatifSecimiChanged(StokOzeti? value)
    {
        if (value is null) return;
        // A pick is added only if no listed alternative and not the main stock share its Id.
        if (!Alternatifler.Any(a => a.Id == value.Id) && value.Id != Stok?.Id)
            Alternatifler.Add(value);
        // Clearing re-enters this handler, which stops at the null check and leaves the selector
        // empty for the next pick.
        AlternatifSecimi = null;
    }

    [RelayCommand]
    private void AlternatifKaldir(StokOzeti stok) => Alternatifler.Remove(stok);
}
