using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Seçilebilir bir boy (ad ve seçili durumu).
/// </summary>
public sealed partial class IsletmeBoyu : ObservableObject
{
    public IsletmeBoyu(string ad) => Ad = ad;

    public string Ad { get; }

    [ObservableProperty]
    private bool _secili;
}
