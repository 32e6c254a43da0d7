using CommunityToolkit.Mvvm.ComponentModel;
using PrileNix.Application.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// İade/düzeltme ekranındaki kalem satırı: kalemin kendisi + iade adedi girişi.
/// </summary>
public sealed partial class IadeKalemSatirModeli(SatisKalemiOzeti kalem) : ObservableObject
{
    /// <summary>Bu satışa ait asıl kalem.</summary>
    public SatisKalemiOzeti Kalem { get; } = kalem;

    /// <summary>Girilen iade adedi metni.</summary>
    [ObservableProperty] private string _iadeAdedi = "0";
}
