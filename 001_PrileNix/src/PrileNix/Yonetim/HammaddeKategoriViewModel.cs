/*
 * Lists the raw material categories of the session's branch and drives one add-or-edit form for
 * them. Loading and saving both run through GuvenliCalistirAsync. The form's state is held in the
 * observable Form properties plus _duzenlenenId, which YeniAc clears and DuzenleAc sets. After a
 * save returns, the form closes and the list is fetched again, so the rows come from the service
 * instead of being patched locally.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class HammaddeKategoriViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;
    /// <summary>
    /// Id of the row being edited. It is null when the form was opened by YeniAc, and it is passed
    /// unchanged to the service as the id argument.
    /// </summary>
    private Guid? _duzenlenenId;

    public string YonetimAnahtari => "HammaddeKategorileri";
    public ObservableCollection<HammaddeKategoriSatiri> Satirlar { get; } = [];

    [ObservableProperty] private string _kayitMetni = "";
    [ObservableProperty] private bool _formAcik;
    [ObservableProperty] private string _formBasligi = "";
    [ObservableProperty] private string _formAd = "";
    [ObservableProperty] private bool _formAktif = true;

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var satirlar = await _islemci.Calistir<HammaddeKategoriServisi, IReadOnlyList<HammaddeKategoriSatiri>>(
            s => s.ListeAsync(subeId));

        // Satirlar is get-only, so it is refilled in place rather than replaced; the bound view
        // follows the collection's change notifications.
        Satirlar.Clear();
        foreach (var k in satirlar) Satirlar.Add(k);
        KayitMetni = satirlar.Count == 0 ? "Henüz kategori yok. \"Yeni kategori\" ile ekleyin."
            : $"{satirlar.Count} kayıt gösteriliyor";
    }

    [RelayCommand]
    private void YeniAc()
    {
        Hata = null;
        _duzenlenenId = null;
        FormBasligi = "Yeni hammadde kategorisi";
        FormAd = "";
        FormAktif = true;
        FormAcik = true;
    }

    [RelayCommand]
    private void DuzenleAc(HammaddeKategoriSatiri k)
    {
        Hata = null;
        _duzenlenenId = k.Id;
        FormBasligi = "Hammadde kategorisini düzenle";
        FormAd = k.Ad;
        FormAktif = k.Aktif;
        FormAcik = true;
    }

    [RelayCommand]
    private void Vazgec() { FormAcik = false; Hata = null; }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        // Copying into locals fixes the values sent to the service at this point, so a change to
        // the bound properties while the call is awaited does not alter what is saved.
        var id = _duzenlenenId;
        var ad = FormAd;
        var aktif = FormAktif;
        await _islemci.Calistir<HammaddeKategoriServisi, Guid>(s => s.KaydetAsync(subeId, id, ad, aktif));
        // Reached only if the save call did not throw; on a failure the form stays open with the
        // entered values.
        FormAcik = false;
        await YenileAsync();
    });
}
