/*
 * Handles PIN login and one day-end cash count row. GirisViewModel checks the user name and PIN,
 * then runs the login through _islemci. On success it stores the user summary and that branch's
 * modules in the shared Oturum. It then opens either the PIN change screen or the opening screen.
 * GunSonuSatirModeli turns a typed count into a difference against the system amount, plus flags
 * that describe it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>PIN ile giris.</summary>
public sealed partial class GirisViewModel : PinEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    [ObservableProperty] private string _kullaniciAdi = "";

    public GirisViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    /// <summary>
    /// Editing the user name clears any earlier error message.
    /// </summary>
    partial void OnKullaniciAdiChanged(string value) => Hata = null;

    [RelayCommand]
    private async Task GirisYapAsync()
    {
        var ad = (KullaniciAdi ?? "").Trim();
        if (ad.Length == 0) { Hata = "Kullanıcı adını yaz."; return; }
        // A PIN shorter than PinUzunlugu is rejected before any service call.
        if (Pin.Length < PinUzunlugu) { Hata = "4 haneli şifreni gir."; return; }

        // The service call gets this snapshot, not Pin itself, because Pin is reset when the
        // attempt ends.
        var pin = Pin;
        await GuvenliCalistirAsync(async () =>
        {
            KimlikServisi.GirisSonucu sonuc;
            try
            {
                sonuc = await _islemci.Calistir((KimlikServisi s) =>
                    s.GirisYapAsync(_oturum.SubeId, ad, pin));
            }
            finally
            {
                // The PIN is wiped whether login succeeds or throws. On an exception the session
                // and navigation steps below never run.
                Pin = "";
            }

            _oturum.Kullanici = sonuc.Ozet;
            _oturum.Moduller = await _islemci.Calistir((AyarServisi s) => s.ModulleriGetirAsync(_oturum.SubeId));

            // If PinDegismeli is set, the user is sent to the PIN change screen instead of the
            // opening screen.
            if (sonuc.PinDegismeli)
                _ekran.Git<PinDegistirViewModel>();
            else
                _ekran.AcilisaGit();
        });
    }
}

/// <summary>Bir odeme sekmesi icin gun sonu sayim satiri.</summary>
public sealed partial class GunSonuSatirModeli : ObservableObject
{
    public GunSonuSatirModeli(string anahtar, string ad, Para sistem)
    {
        Anahtar = anahtar;
        Ad = ad;
        Sistem = sistem;
    }

    public string Anahtar { get; }
    public string Ad { get; }
    public Para Sistem { get; }

    [ObservableProperty] private string _sayilan = "";
    [ObservableProperty] private string _fark = "";

    partial void OnSayilanChanged(string value)
    {
        // The text is parsed with tr-TR rules after the ₺ sign is dropped. For example, with
        // Sistem at 100, "₺95,50" gives 95.50, a difference of -4.50, and Eksik set to true. The
        // input "120" gives "+" followed by Para.TL(20). Null, empty or unparsable text takes the
        // else branch.
        if (decimal.TryParse(value?.Replace("₺", "").Trim(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
                out var sayilan))
        {
            var fark = sayilan - Sistem.Tutar;
            Fark = fark == 0 ? "Tutuyor" : (fark > 0 ? "+" : "") + Para.TL(fark);
            Tutuyor = fark == 0;
            Eksik = fark < 0;
            // FarkVar is set whenever parsing succeeds, including an exact match.
            FarkVar = true;
        }
        else
        {
            Fark = "";
            Tutuyor = false;
            Eksik = false;
            FarkVar = false;
        }
    }

    [ObservableProperty] private bool _farkVar;
    [ObservableProperty] private bool _tutuyor;
    [ObservableProperty] private bool _eksik;
}
