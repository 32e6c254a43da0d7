/*
 * Lists the product categories of the session's branch and edits them through one add-or-edit
 * form, including a Sira ordering number. The form state sits in the observable Form properties
 * and _duzenlenenId: YeniAc clears that id and suggests the next Sira, while DuzenleAc loads a
 * row. KaydetAsync first checks the Sira text, then calls the service and reloads the list.
 * Loading and saving both run through GuvenliCalistirAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class UrunKategoriViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;
    private Guid? _duzenlenenId;

    public string YonetimAnahtari => "UrunKategorileri";
    public ObservableCollection<UrunKategoriSatiri> Satirlar { get; } = [];

    [ObservableProperty] private string _kayitMetni = "";
    [ObservableProperty] private bool _formAcik;
    [ObservableProperty] private string _formBasligi = "";
    [ObservableProperty] private string _formAd = "";
    /// <summary>
    /// Held as a string because it is edited as text. KaydetAsync is the only place it is parsed
    /// into a number.
    /// </summary>
    [ObservableProperty] private string _formSira = "1";
    [ObservableProperty] private bool _formAktif = true;

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var satirlar = await _islemci.Calistir<UrunKategoriServisi, IReadOnlyList<UrunKategoriSatiri>>(
            s => s.ListeAsync(subeId));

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
        FormBasligi = "Yeni ürün kategorisi";
        FormAd = "";
        // Önerilen sıra: mevcutların bir sonrası.
        FormSira = (Satirlar.Count == 0 ? 1 : Satirlar.Max(k => k.Sira) + 1).ToString();
        FormAktif = true;
        FormAcik = true;
    }

    [RelayCommand]
    private void DuzenleAc(UrunKategoriSatiri k)
    {
        Hata = null;
        _duzenlenenId = k.Id;
        FormBasligi = "Ürün kategorisini düzenle";
        FormAd = k.Ad;
        FormSira = k.Sira.ToString();
        FormAktif = k.Aktif;
        FormAcik = true;
    }

    [RelayCommand]
    private void Vazgec() { FormAcik = false; Hata = null; }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Rejects non-numeric or negative text before any service call: "abc" and "-1" throw here,
        // while "0" is accepted.
        if (!int.TryParse(FormSira, out var sira) || sira < 0)
            throw new UygulamaHatasi("Sırayı rakamla yazın.");

        // Copied into locals so that the lambda sends the values the form held at this moment.
        var subeId = _oturum.SubeId;
        var id = _duzenlenenId;
        var ad = FormAd;
        var aktif = FormAktif;
        await _islemci.Calistir<UrunKategoriServisi, Guid>(s => s.KaydetAsync(subeId, id, ad, sira, aktif));
        // Skipped when the validation or the save throws, so the form stays open for correction.
        FormAcik = false;
        await YenileAsync();
    });
}
