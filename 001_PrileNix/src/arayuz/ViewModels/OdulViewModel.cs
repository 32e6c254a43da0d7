/*
 * Offers the Adaylar passed in for one order and customer card. UygulaAsync applies the chosen
 * item through SadakatServisi.OdulUygulaAsync, passes the returned SepetGorunumu to sepetDegisti
 * and then closes. AdayYok is true when the candidate list is empty.
 */
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Sadakat ödülü: sepetteki adaylardan ödül olarak bedava verilecek kalemin seçimi.</summary>
public sealed partial class OdulViewModel : EkranModeli
{
    private readonly IIslemci _islemci;
    private readonly Guid _siparisId;
    private readonly Func<SepetGorunumu, Task> _sepetDegisti;
    private readonly Action _kapat;

    public MusteriKarti Kart { get; }
    public IReadOnlyList<SepetKalemiGorunumu> Adaylar { get; }
    public bool AdayYok => Adaylar.Count == 0;

    public OdulViewModel(IIslemci islemci, Guid siparisId, MusteriKarti kart, IReadOnlyList<SepetKalemiGorunumu> adaylar,
        Func<SepetGorunumu, Task> sepetDegisti, Action kapat)
    {
        _islemci = islemci;
        _siparisId = siparisId;
        Kart = kart;
        Adaylar = adaylar;
        _sepetDegisti = sepetDegisti;
        _kapat = kapat;
    }

    [RelayCommand]
    private Task UygulaAsync(SepetKalemiGorunumu kalem) => GuvenliCalistirAsync(async () =>
    {
        var siparisId = _siparisId;
        // Sends the order Id fixed at construction together with the candidate's Id. The panel
        // closes only after sepetDegisti has completed.
        var sepet = await _islemci.Calistir((SadakatServisi s) => s.OdulUygulaAsync(siparisId, kalem.Id));
        await _sepetDegisti(sepet);
        _kapat();
    });

    [RelayCommand]
    private void Kapat() => _kapat();
}
