/*
 * Loads the SatisSecenekleri of the current SubeId and shows one SecimSatiri for every entry of
 * SatisSecenekleri.TumYemekKartlari, checked when the saved options contain it. KaydetAsync builds
 * a new SatisSecenekleri from KartVar and the checked rows and saves it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kart ve yemek kartı ödeme tiplerini açıp kapatma; satış ekranı ödemeleri buna göre gösterir.</summary>
public sealed partial class OdemeTipleriViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;

    public string YonetimAnahtari => "OdemeTipleri";
    public ObservableCollection<SecimSatiri<string>> YemekKartlari { get; } = [];

    [ObservableProperty] private bool _kartVar;
    [ObservableProperty] private string _bilgi = "";

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        var secenekler = await _islemci.Calistir<SatisServisi, SatisSecenekleri>(s => s.SatisSecenekleriAsync(subeId));
        KartVar = secenekler.KartVar;
        YemekKartlari.Clear();
        // Rows come from the full TumYemekKartlari list, not from the saved one. A saved value
        // that is missing from that list gets no row, so it is not included in the next save.
        foreach (var kart in SatisSecenekleri.TumYemekKartlari)
            YemekKartlari.Add(new(kart, secenekler.YemekKartlari.Contains(kart)));
    });

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Bilgi is cleared first, so a failed save does not leave the earlier success message on
        // screen.
        Bilgi = "";
        var subeId = _oturum.SubeId;
        var secenekler = new SatisSecenekleri(KartVar, [.. YemekKartlari.Where(k => k.Secili).Select(k => k.Deger)]);
        await _islemci.Yurut<SatisServisi>(s => s.SatisSecenekleriKaydetAsync(subeId, secenekler));
        Bilgi = "Ödeme tipleri kaydedildi. Satış ekranı yeniden açıldığında geçerli olur.";
    });
}
