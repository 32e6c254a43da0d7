/*
 * Manages ekstra records for _oturum.SubeId, each tying a name and group to a stock item, a
 * quantity and a price. YenileAsync loads Stoklar before the ekstra rows, so DuzenleAc can look up
 * a row's HammaddeId there. YeniAc and DuzenleAc fill one shared form and set _duzenlenenId, which
 * KaydetAsync and SilAsync read. After a save or delete the form closes and both lists reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Ekstralar yönetim ekranı: her ekstra stoktan bağlı hammaddeyi düşer.</summary>
public sealed partial class EkstraYonetimViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    /// <summary>
    /// Null while creating and the row's Id while editing; KaydetAsync passes it as is, and
    /// SilAsync needs it set.
    /// </summary>
    private Guid? _duzenlenenId;

    public string YonetimAnahtari => "Ekstralar";

    public ObservableCollection<EkstraKaydi> Satirlar { get; } = new();
    public ObservableCollection<StokOzeti> Stoklar { get; } = new();

    [ObservableProperty] private string _kayitMetni = "";

    [ObservableProperty] private bool _formAcik;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(YeniDegil))]
    private bool _yeniKayit;
    public bool YeniDegil => !YeniKayit;

    [ObservableProperty] private string _formBasligi = "";
    [ObservableProperty] private string _formAd = "";
    [ObservableProperty] private string _formGrup = "";
    [ObservableProperty] private StokOzeti? _formStok;
    [ObservableProperty] private string _formMiktar = "";
    [ObservableProperty] private string _formFiyat = "0";

    public EkstraYonetimViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var stoklar = await _islemci.Calistir<StokYonetimServisi, IReadOnlyList<StokOzeti>>(s => s.ListeAsync(subeId));
        var liste = await _islemci.Calistir<EkstraServisi, IReadOnlyList<EkstraKaydi>>(s => s.ListeAsync(subeId));

        Stoklar.Clear();
        foreach (var s in stoklar) Stoklar.Add(s);

        Satirlar.Clear();
        foreach (var e in liste) Satirlar.Add(e);

        KayitMetni = liste.Count == 0
            ? "Henüz ekstra yok. \"Yeni ekstra\" ile ekleyin."
            : $"{liste.Count} ekstra gösteriliyor";
    }

    [RelayCommand]
    private void YeniAc()
    {
        Hata = null;
        _duzenlenenId = null;
        YeniKayit = true;
        FormBasligi = "Yeni ekstra";
        FormAd = "";
        // A new record starts in the first row's group, or an empty group when there are no rows.
        FormGrup = Satirlar.FirstOrDefault()?.GrupAdi ?? "";
        FormStok = null;
        FormMiktar = "";
        FormFiyat = "0";
        FormAcik = true;
    }

    [RelayCommand]
    private void DuzenleAc(EkstraKaydi e)
    {
        Hata = null;
        _duzenlenenId = e.Id;
        YeniKayit = false;
        FormBasligi = "Ekstrayı düzenle";
        FormAd = e.Ad;
        FormGrup = e.GrupAdi;
        // If the linked item is not in the loaded Stoklar, FormStok stays null and KaydetAsync
        // refuses to save until one is picked.
        FormStok = Stoklar.FirstOrDefault(s => s.Id == e.HammaddeId);
        // The format '0.##' shows at most two decimals and no trailing zeros, so 2.50 shows as 2.5
        // and 2.00 as 2.
        FormMiktar = e.Miktar.ToString("0.##");
        FormFiyat = e.Fiyat.Tutar.ToString("0.##");
        FormAcik = true;
    }

    [RelayCommand]
    private void Vazgec()
    {
        FormAcik = false;
        Hata = null;
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Checks run in order and stop at the first failure: a stock item, then a quantity above
        // zero, then a price of zero or more. A zero price passes, but a zero quantity does not.
        if (FormStok is null)
            throw new UygulamaHatasi("Stoktan düşecek malzemeyi seçin.");
        if (!TutarOku(FormMiktar, out var miktar) || miktar <= 0)
            throw new UygulamaHatasi("Miktarı sayı olarak yazın.");
        if (!TutarOku(FormFiyat, out var fiyat) || fiyat < 0)
            throw new UygulamaHatasi("Fiyatı sayı olarak yazın.");

        // The service lambda captures these locals, so later edits to the bound form properties do
        // not change what is sent.
        var subeId = _oturum.SubeId;
        var id = _duzenlenenId;
        var ad = FormAd;
        var grup = FormGrup;
        var stokId = FormStok.Id;
        await _islemci.Calistir<EkstraServisi, Guid>(s => s.KaydetAsync(subeId, id, ad, grup, stokId, miktar, Para.TL(fiyat)));
        FormAcik = false;
        await YenileAsync();
    });

    [RelayCommand]
    private Task SilAsync() => GuvenliCalistirAsync(async () =>
    {
        // Without an edited record, as after YeniAc, the command does nothing.
        if (_duzenlenenId is not { } id) return;
        await _islemci.Yurut<EkstraServisi>(s => s.SilAsync(id));
        FormAcik = false;
        await YenileAsync();
    });
}
