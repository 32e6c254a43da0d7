/*
 * Keeps the salon and table plan for the Oturum's SubeId. YenileAsync reloads the whole plan from
 * SalonServisi and rebuilds Salonlar. Picking a table normally writes its Id, Ad and SiparisId
 * into the shared Oturum and then navigates to SatisViewModel. Tasi switches the view into a move
 * mode, in which the next picked table becomes the target of TasiAsync for the source table's
 * SiparisId. Every change (move, HesapIste, new salon, new table) first calls the service and then
 * reloads the plan.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Salon ve masa planı; masa seçilince satış ekranı masa bağlamıyla açılır.</summary>
public sealed partial class MasalarViewModel : EkranModeli, IYuklenebilir
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    public ObservableCollection<SalonSatiri> Salonlar { get; } = [];

    // Masanın ekleneceği salon.
    [ObservableProperty] private SalonSatiri? _seciliSalon;
    [ObservableProperty] private string _yeniSalonAdi = "";
    [ObservableProperty] private string _yeniMasaAdi = "";

    // Adisyonu taşınacak masa; seçiliyken dokunulan masa hedef olur.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tasiniyor))]
    private MasaSatiri? _tasinacak;

    public bool Tasiniyor => Tasinacak is not null;

    public MasalarViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        // The selected salon's Id is remembered before the list is rebuilt, so the same salon
        // stays selected after a reload. If it no longer exists, selection falls back to the first
        // salon, and an empty plan leaves SeciliSalon null.
        var secili = SeciliSalon?.Id;
        var plan = await _islemci.Calistir<SalonServisi, IReadOnlyList<SalonSatiri>>(s => s.MasaPlaniAsync(_oturum.SubeId));
        Salonlar.Clear();
        foreach (var salon in plan) Salonlar.Add(salon);
        SeciliSalon = Salonlar.FirstOrDefault(s => s.Id == secili) ?? Salonlar.FirstOrDefault();
    }

    /// <summary>Dolu masada açık adisyonu sürdürür; boş masada ilk üründe yeni adisyon açılır. Taşınırken masa hedeftir.</summary>
    [RelayCommand]
    private Task MasaSecAsync(MasaSatiri masa)
    {
        // In move mode the picked table is the destination. Tasinacak is cleared before the
        // service call, so the view leaves move mode even when TasiAsync throws. The plan is
        // reloaded afterwards to show the result.
        if (Tasinacak is { } kaynak)
            return GuvenliCalistirAsync(async () =>
            {
                Tasinacak = null;
                await _islemci.Yurut<SalonServisi>(s => s.TasiAsync(kaynak.Id, masa.Id, kaynak.SiparisId!.Value));
                await YenileAsync();
            });
        // The table's SiparisId may be null and is copied as is. These values go into the shared
        // Oturum before navigating, so the next screen can find the table through Oturum.
        _oturum.AktifMasaId = masa.Id;
        _oturum.AktifMasaAdi = masa.Ad;
        _oturum.AktifSiparisId = masa.SiparisId;
        _ekran.Git<SatisViewModel>();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Tasi(MasaSatiri masa) => Tasinacak = masa;

    [RelayCommand]
    private void TasimadanVazgec() => Tasinacak = null;

    [RelayCommand]
    private Task HesapIsteAsync(MasaSatiri masa) => GuvenliCalistirAsync(async () =>
    {
        await _islemci.Yurut<SalonServisi>(s => s.HesapIsteAsync(masa.Id));
        await YenileAsync();
    });

    [RelayCommand]
    private Task SalonEkleAsync() => GuvenliCalistirAsync(async () =>
    {
        // The name is copied before the await. After the reload, the last salon in the reloaded
        // list becomes selected.
        var ad = YeniSalonAdi;
        await _islemci.Yurut<SalonServisi>(s => s.SalonEkleAsync(_oturum.SubeId, ad));
        YeniSalonAdi = "";
        await YenileAsync();
        SeciliSalon = Salonlar.LastOrDefault();
    });

    [RelayCommand]
    private Task MasaEkleAsync() => GuvenliCalistirAsync(async () =>
    {
        // With no salon selected, UygulamaHatasi is thrown before any service call is made.
        var salon = SeciliSalon ?? throw new UygulamaHatasi("Önce bir salon ekleyin.");
        var ad = YeniMasaAdi;
        await _islemci.Yurut<SalonServisi>(s => s.MasaEkleAsync(salon.Id, ad));
        YeniMasaAdi = "";
        await YenileAsync();
    });
}
