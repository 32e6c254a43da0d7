using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Satış ekranında müşteri bulma ve kaydetme paneli; seçilen müşteri geri bildirilir.</summary>
public sealed partial class MusteriBulViewModel : EkranModeli
{
    private readonly Action _kapat;

    public MusteriBulViewModel(IIslemci islemci, Oturum oturum, bool bulutAcik, Func<MusteriKarti, Task> secildi, Action kapat)
        => _kapat = kapat;

    [RelayCommand]
    private void Kapat() => _kapat();
}
