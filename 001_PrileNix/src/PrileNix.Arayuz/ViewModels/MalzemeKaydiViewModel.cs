/*
 * Observable row for one size, holding its editable name and price text and optionally linked to
 * its option row.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class BoySatirModeli : ObservableObject
{
    [ObservableProperty]
    private string _ad = "";

    [ObservableProperty]
    private string _fiyat = "";

    public SecenekSatirModeli? Secenek { get; init; }
}
