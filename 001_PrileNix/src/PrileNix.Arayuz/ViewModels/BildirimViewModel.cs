/*
 * Fetches the latest notifications for _oturum.SubeId from BildirimServisi and copies them into an
 * observable list for the view. Both commands send one change to the service and then reload the
 * whole list, so the screen is rebuilt from the service after each change. Every path runs through
 * GuvenliCalistirAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Bildirimler ekranı; tek tek ya da tümü okundu işaretlenir.</summary>
public sealed partial class BildirimViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    public string YonetimAnahtari => "Bildirim";
    public ObservableCollection<BildirimSatiri> Bildirimler { get; } = new();
    public bool Bos => Bildirimler.Count == 0;

    public BildirimViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var liste = await _islemci.Calistir<BildirimServisi, IReadOnlyList<BildirimSatiri>>(s => s.SonlarAsync(_oturum.SubeId));
        Bildirimler.Clear();
        foreach (var b in liste) Bildirimler.Add(b);
        // Bos is computed from Bildirimler.Count and has no setter, so its change must be raised
        // by hand after the refill, or the empty-state binding keeps its old value.
        OnPropertyChanged(nameof(Bos));
    }

    [RelayCommand]
    private Task OkunduAsync(BildirimSatiri b)
        => GuvenliCalistirAsync(async () => { await _islemci.Yurut<BildirimServisi>(s => s.OkunduAsync(b.Id)); await YenileAsync(); });

    [RelayCommand]
    private Task TumunuOkunduAsync()
        => GuvenliCalistirAsync(async () => { await _islemci.Yurut<BildirimServisi>(s => s.TumunuOkunduAsync(_oturum.SubeId)); await YenileAsync(); });
}
