/*
 * Unlock screen. AcAsync requires four digits, then asks KimlikServisi to unlock for the user who
 * locked the screen. It stores the returned user in the session and tells the screen manager the
 * lock is released.
 */
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kilit ekranı: kilitleyenin ya da patronun PIN'i ile açılır.</summary>
public sealed partial class KilitViewModel : PinEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    public KilitViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    [RelayCommand]
    private async Task AcAsync()
    {
        if (Pin.Length < PinUzunlugu) { Hata = "4 haneli PIN'i gir."; return; }
        var (subeId, kilitleyen, pin) = (_oturum.SubeId, _ekran.KilitleyenKullaniciId, Pin);
        await GuvenliCalistirAsync(async () =>
        {
            try
            {
                _oturum.Kullanici = await _islemci.Calistir((KimlikServisi s) => s.KilitAcAsync(subeId, kilitleyen, pin));
            }
            finally
            {
                // The PIN is cleared whether or not the check succeeds, so a failed try starts
                // again from empty dots; on failure KilidiAcildiAsync is not reached.
                Pin = "";
            }
            await _ekran.KilidiAcildiAsync();
        });
    }
}
