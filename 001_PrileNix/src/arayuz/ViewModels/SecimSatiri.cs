using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Onay kutusuyla açılıp kapatılan bir seçenek (yemek kartı, ekran yetkisi).</summary>
public sealed partial class SecimSatiri<T>(T deger, bool secili) : ObservableObject
{
    public T Deger { get; } = deger;

    [ObservableProperty] private bool _secili = secili;
}
