using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Sadakat ödülü: sepetteki adaylardan ödül olarak verilecek kalemin seçimi.</summary>
public sealed partial class OdulViewModel : EkranModeli
{
    private readonly Action _kapat;

    public OdulViewModel(IIslemci islemci, Guid siparisId, MusteriKarti kart, IReadOnlyList<SepetKalemiGorunumu> adaylar,
        Func<SepetGorunumu, Task> sepetDegisti, Action kapat)
        => _kapat = kapat;

    [RelayCommand]
    private void Kapat() => _kapat();
}
