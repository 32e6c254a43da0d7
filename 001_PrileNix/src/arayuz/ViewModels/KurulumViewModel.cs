/*
 * First-run setup. KurAsync sends the business name, the owner's name and the PIN to
 * KurulumServisi. It stores the returned id as the session's branch and then moves to the login
 * screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>İlk kurulum: işletmenin adı ve ilk kullanıcı (patron); ardından giriş ekranı.</summary>
public sealed partial class KurulumViewModel : EkranModeli
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    [ObservableProperty] private string _isletmeAdi = "";
    [ObservableProperty] private string _ad = "";
    [ObservableProperty] private string _pin = "";

    public KurulumViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    [RelayCommand]
    private Task KurAsync() => GuvenliCalistirAsync(async () =>
    {
        var (isletme, ad, pin) = (IsletmeAdi, Ad, Pin);
        _oturum.SubeId = await _islemci.Calistir((KurulumServisi s) => s.KurAsync(isletme, ad, pin));
        // Navigation happens only after setup succeeds; if it fails, the form stays on screen with
        // its values.
        _ekran.Git<GirisViewModel>();
    });
}
