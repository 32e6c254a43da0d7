/*
 * A panel that searches for customers or registers a new one and then hands the chosen
 * MusteriKarti to the secildi callback before calling kapat. Each change to Arama queries
 * SadakatServisi.ListeAsync for the SubeId, and whitespace-only text just clears the results.
 * YeniFormu switches between the search view (AramaAcik) and a new-customer form. Saving that form
 * also passes BulutAcik, which is fixed in the constructor.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Satış ekranında müşteri bulma ve kaydetme paneli; seçilen müşteri geri bildirilir. Müşteri sayfası açıksa
/// kasada onay alınmayan müşteri, onayı QR ile kendi sayfasından verecek şekilde kaydedilir.
/// </summary>
public sealed partial class MusteriBulViewModel : EkranModeli
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly Func<MusteriKarti, Task> _secildi;
    private readonly Action _kapat;

    public bool BulutAcik { get; }
    public ObservableCollection<MusteriKarti> Sonuclar { get; } = [];

    [ObservableProperty] private string _arama = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AramaAcik))]
    private bool _yeniFormu;
    [ObservableProperty] private string _yeniAd = "";
    [ObservableProperty] private string _yeniTelefon = "";
    [ObservableProperty] private bool _yeniKvkk;

    public bool AramaAcik => !YeniFormu;

    public MusteriBulViewModel(IIslemci islemci, Oturum oturum, bool bulutAcik, Func<MusteriKarti, Task> secildi, Action kapat)
    {
        _islemci = islemci;
        _oturum = oturum;
        BulutAcik = bulutAcik;
        _secildi = secildi;
        _kapat = kapat;
    }

    /// <summary>
    /// Runs on every change to Arama and its task is discarded, so several queries can be running
    /// at once. Blank or whitespace-only text yields an empty list without calling the service.
    /// </summary>
    partial void OnAramaChanged(string value) => _ = GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        var liste = value.Trim().Length == 0 ? []
            : await _islemci.Calistir<SadakatServisi, IReadOnlyList<MusteriKarti>>(s => s.ListeAsync(subeId, value));
        // Yazmaya devam edildiyse eski aramanın sonucu gösterilmez.
        if (value != Arama) return;
        Sonuclar.Clear();
        foreach (var m in liste) Sonuclar.Add(m);
    });

    [RelayCommand]
    private Task SecAsync(MusteriKarti kart) => GuvenliCalistirAsync(async () =>
    {
        // _kapat runs only after secildi completes. If the callback throws, the panel is not
        // closed.
        await _secildi(kart);
        _kapat();
    });

    [RelayCommand]
    private void YeniMusteriAc()
    {
        // The previous entries, including YeniKvkk, are reset every time the form is opened.
        YeniAd = "";
        YeniTelefon = "";
        YeniKvkk = false;
        YeniFormu = true;
    }

    [RelayCommand]
    private void YeniMusteriVazgec() => YeniFormu = false;

    [RelayCommand]
    private Task YeniMusteriKaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Field values are copied into locals in one step, and the lambda sends those copies to
        // KayitAsync.
        var (subeId, ad, telefon, kvkk, bulut) = (_oturum.SubeId, YeniAd, YeniTelefon, YeniKvkk, BulutAcik);
        var kart = await _islemci.Calistir<SadakatServisi, MusteriKarti>(s => s.KayitAsync(subeId, ad, telefon, kvkk, bulut));
        await _secildi(kart);
        _kapat();
    });

    [RelayCommand]
    private void Kapat() => _kapat();
}
