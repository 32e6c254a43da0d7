/*
 * Return screen. YukleAsync loads the branch's recent sales, and selecting a sale rebuilds
 * Kalemler as editable rows. IadeEtAsync sends the positive per-line quantities, with the reason
 * and the current user, to IadeUygulamaServisi and then reloads. The selection survives a reload
 * by matching SiparisId.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Son satışlar ve seçilen kalemlerin iadesi.</summary>
public sealed partial class IadeViewModel : EkranModeli, IYuklenebilir
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    public ObservableCollection<SonSatis> Satislar { get; } = [];
    public ObservableCollection<IadeKalemSatirModeli> Kalemler { get; } = [];

    [ObservableProperty] private SonSatis? _seciliSatis;
    [ObservableProperty] private string _sebep = "";
    [ObservableProperty] private string _bilgi = "";

    public IadeViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        // The previous id is kept so that after Clear the same sale is reselected; if it is gone,
        // SeciliSatis becomes null and Kalemler empties.
        var secili = SeciliSatis?.SiparisId;
        var liste = await _islemci.Calistir<IadeUygulamaServisi, IReadOnlyList<SonSatis>>(s => s.SonSatislarAsync(_oturum.SubeId));
        Satislar.Clear();
        foreach (var satis in liste) Satislar.Add(satis);
        SeciliSatis = Satislar.FirstOrDefault(s => s.SiparisId == secili);
    }

    partial void OnSeciliSatisChanged(SonSatis? value)
    {
        Kalemler.Clear();
        // A null selection leaves the rows empty.
        foreach (var kalem in value?.Kalemler ?? []) Kalemler.Add(new IadeKalemSatirModeli(kalem));
    }

    [RelayCommand]
    private Task IadeEtAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (SeciliSatis is not { } satis) return;
        var talepler = new List<IadeKalemTalebi>();
        foreach (var satir in Kalemler)
        {
            // The whole request is rejected if any row is non-numeric or negative; rows with 0 are
            // skipped, so entries "2" and "0" send only the first line.
            if (!int.TryParse(satir.IadeAdedi, out var adet) || adet < 0)
                throw new UygulamaHatasi("İade adedini rakamla yazın.");
            if (adet > 0) talepler.Add(new IadeKalemTalebi(satir.Kalem.KalemId, adet));
        }
        // Values are copied before the await so the service gets what was on screen at that
        // moment; Kullanici must be set.
        var (sebep, kullaniciId) = (Sebep, _oturum.Kullanici!.Id);
        var sonuc = await _islemci.Calistir<IadeUygulamaServisi, IadeSonucu>(s => s.IadeEtAsync(satis.SiparisId, talepler, sebep, kullaniciId));
        // The pending card amount is mentioned only when PosBekleyen is not zero.
        Bilgi = sonuc.PosBekleyen.SifirMi
            ? $"İade edildi: {sonuc.Tutar}"
            : $"İade edildi: {sonuc.Tutar}. Kart iadesi ({sonuc.PosBekleyen}) POS cihazından bekleniyor.";
        Sebep = "";
        await YenileAsync();
    });
}
