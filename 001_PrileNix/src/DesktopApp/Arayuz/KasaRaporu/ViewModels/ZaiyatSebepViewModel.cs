/*
 * Lists every zaiyat reason of the session's branch, active or not, and lets the user add a reason
 * or flip its active state through ZaiyatServisi. Each change runs inside GuvenliCalistirAsync and
 * then reloads the whole list from the service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

// Zaiyat sebepleri — ekle + aktif/pasif.
public sealed partial class ZaiyatSebepViewModel
    : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    public string YonetimAnahtari => "ZaiyatSebep";
    public ObservableCollection<ZaiyatSebebi> Sebepler { get; } = [];

    [ObservableProperty] private string _yeniSebep = "";
    [ObservableProperty] private string _kayitMetni = "";

    public ZaiyatSebepViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var sebepler = await _islemci.Calistir<ZaiyatServisi,
            IReadOnlyList<ZaiyatSebebi>>(s =>
                s.SebepleriGetirAsync(subeId, sadeceAktif: false));
        Sebepler.Clear();
        foreach (var seb in sebepler) Sebepler.Add(seb);
        KayitMetni = sebepler.Count + " sebep";
    }

    [RelayCommand]
    private Task EkleAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        // The name is captured before the call. If SebepEkleAsync throws, the input keeps its text
        // and the list is not reloaded.
        var ad = YeniSebep;
        await _islemci.Yurut<ZaiyatServisi>(s =>
            s.SebepEkleAsync(subeId, ad));
        YeniSebep = "";
        await YenileAsync();
    });

    [RelayCommand]
    private Task DurumDegistirAsync(ZaiyatSebebi sebep) =>
        GuvenliCalistirAsync(async () =>
        {
            var subeId = _oturum.SubeId;
            await _islemci.Yurut<ZaiyatServisi>(s =>
                s.SebepDurumuAsync(subeId, sebep.Ad, !sebep.Aktif));
            await YenileAsync();
        });
}
