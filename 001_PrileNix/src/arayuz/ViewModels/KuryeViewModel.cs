/*
 * Courier list with one form for both adding and editing. _duzenlenenId is null for a new courier
 * and holds the row's Id when editing, and KaydetAsync passes it to KuryeServisi. A save closes
 * the form and reloads. Toggling sends the opposite of the row's Aktif flag and reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kurye listesi: ekleme, düzenleme, etkinleştirme.</summary>
public sealed partial class KuryeViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;
    /// <summary>
    /// Null means the open form creates a new courier; otherwise it is the Id of the courier being
    /// edited.
    /// </summary>
    private Guid? _duzenlenenId;

    public string YonetimAnahtari => "Kurye";
    public ObservableCollection<KuryeSatiri> Kuryeler { get; } = [];

    [ObservableProperty] private bool _formAcik;
    [ObservableProperty] private string _formBasligi = "";
    [ObservableProperty] private string _formAd = "";
    [ObservableProperty] private string _formTelefon = "";

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var kuryeler = await _islemci.Calistir<KuryeServisi, IReadOnlyList<KuryeSatiri>>(s => s.ListeAsync(subeId));
        Kuryeler.Clear();
        foreach (var k in kuryeler) Kuryeler.Add(k);
    }

    [RelayCommand]
    private void YeniAc() => FormuAc(null, "Yeni kurye", "", "");

    /// <summary>
    /// A missing phone number is shown as an empty field.
    /// </summary>
    [RelayCommand]
    private void DuzenleAc(KuryeSatiri k) => FormuAc(k.Id, "Kuryeyi düzenle", k.Ad, k.Telefon ?? "");

    private void FormuAc(Guid? id, string baslik, string ad, string telefon)
    {
        // Clears an error left by a previous attempt before the form opens.
        Hata = null;
        _duzenlenenId = id;
        FormBasligi = baslik;
        FormAd = ad;
        FormTelefon = telefon;
        FormAcik = true;
    }

    [RelayCommand]
    private void Vazgec() { FormAcik = false; Hata = null; }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        var (subeId, id, ad, telefon) = (_oturum.SubeId, _duzenlenenId, FormAd, FormTelefon);
        await _islemci.Calistir<KuryeServisi, Guid>(s => s.KaydetAsync(subeId, id, ad, telefon));
        // If the save throws, this line is not reached and the form stays open with its values.
        FormAcik = false;
        await YenileAsync();
    });

    [RelayCommand]
    private Task AktiflikDegistirAsync(KuryeSatiri k) => GuvenliCalistirAsync(async () =>
    {
        // k is the row as last loaded, so the new state is the opposite of that loaded value.
        await _islemci.Yurut<KuryeServisi>(s => s.AktifYapAsync(k.Id, !k.Aktif));
        await YenileAsync();
    });
}
