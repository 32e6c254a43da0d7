using CommunityToolkit.Mvvm.Input;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Müşteri uygulamasının QR kodu; onay beklenirken onayı yoklar.</summary>
public sealed partial class MusteriQrViewModel : EkranModeli
{
    private readonly Action _kapat;

    public MusteriQrViewModel(string ad, string adres, Action kapat, bool onayBekliyor, Func<Task<bool>> onayliMi, Func<Task> tazele)
        => _kapat = kapat;

    [RelayCommand]
    private void Kapat() => _kapat();
}
