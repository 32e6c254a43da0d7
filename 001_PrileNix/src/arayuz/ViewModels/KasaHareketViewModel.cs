/*
 * Cash movement entry. The type starts as the session's suggested movement. KaydetAsync parses the
 * amount, rejects zero or less, and records the movement in TL through VardiyaServisi for the
 * branch and the current user. After a successful save it shows a confirmation and clears the
 * inputs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kasa hareketi seçeneği ve ekrandaki adı.</summary>
public sealed record KasaHareketSecenegi(NakitHareketTuru Tur, string Ad);

/// <summary>Nakit giriş, çıkış ve ara kasa kaydı; menüden gelinen hareket seçili açılır.</summary>
public sealed partial class KasaHareketViewModel : EkranModeli
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    /// <summary>
    /// The three choices offered in the type picker, each with its display name.
    /// </summary>
    public IReadOnlyList<KasaHareketSecenegi> Secenekler { get; } =
    [
        new(NakitHareketTuru.Giris, "Nakit girişi"),
        new(NakitHareketTuru.Cikis, "Nakit çıkışı"),
        new(NakitHareketTuru.AraKasa, "Ara kasa"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SebepGorunur))]
    private NakitHareketTuru _tur;

    [ObservableProperty] private string _tutar = "";
    [ObservableProperty] private string _sebep = "";
    [ObservableProperty] private string _bilgi = "";

    // Ara kasanın sebebi sabittir.
    public bool SebepGorunur => Tur != NakitHareketTuru.AraKasa;

    public KasaHareketViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
        // Taken from the session each time this model is constructed, so the screen opens on the
        // movement chosen from the menu.
        Tur = oturum.OnerilenHareket;
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        // A parse failure and a non-positive amount produce the same message.
        if (!TutarOku(Tutar, out var tutar) || tutar <= 0)
            throw new UygulamaHatasi("Tutarı sıfırdan büyük bir sayı olarak yazın.");
        var (subeId, tur, sebep, kullaniciId) = (_oturum.SubeId, Tur, Sebep, _oturum.Kullanici!.Id);
        await _islemci.Yurut<VardiyaServisi>(s => s.NakitHareketiAsync(subeId, tur, Para.TL(tutar), sebep, null, kullaniciId));
        Bilgi = "Hareket kaydedildi.";
        // Inputs are cleared only after a successful save; if the call throws, these lines are not
        // reached and the entries stay.
        Tutar = "";
        Sebep = "";
    });
}
