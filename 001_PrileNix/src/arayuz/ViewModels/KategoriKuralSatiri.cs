using CommunityToolkit.Mvvm.ComponentModel;
using PrileNix.Application.Servisler;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Sadakat kurallarında kategori satırı: kaç damga verdiği ve ödül olarak verilip verilmediği.</summary>
public sealed partial class KategoriKuralSatiri : ObservableObject
{
    public Guid Id { get; }
    public string Ad { get; }

    [ObservableProperty] private string _damga;
    [ObservableProperty] private bool _odulVerilir;

    public KategoriKuralSatiri(SadakatKategoriSatiri k)
    {
        Id = k.Id;
        Ad = k.Ad;
        _damga = k.Damga.ToString();
        _odulVerilir = k.OdulVerilir;
    }
}
