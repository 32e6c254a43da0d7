/*
 * Drives a three-step PIN change keypad: old PIN, then new PIN, then the new PIN again. The digit
 * and delete commands edit a buffer of up to four characters, which Noktalar mirrors as filled
 * dots. DevamAsync stores the buffer in _eski or _yeni depending on Adim. It calls KimlikServisi
 * only once the confirmation matches, then returns to the opening screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class PinDegistirViewModel : EkranModeli
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Baslik), nameof(AdimMetni))]
    private int _adim;

    [ObservableProperty]
    private string _girilen = "";

    partial void OnGirilenChanged(string value) => OnPropertyChanged(nameof(Noktalar));

    /// <summary>
    /// Computed, so OnGirilenChanged raises its notice; for example, Girilen "27" gives [true,
    /// true, false, false].
    /// </summary>
    public bool[] Noktalar => Enumerable.Range(0, 4).Select(i => i < Girilen.Length).ToArray();

    public string Baslik => Adim switch
    {
        0 => "Eski PIN'inizi girin",
        1 => "Yeni PIN'inizi girin",
        _ => "Yeni PIN'i tekrar girin",
    };

    public string AdimMetni => $"Adım {Adim + 1} / 3";

    /// <summary>
    /// Hold the accepted old and new PINs between steps, because Girilen is emptied after each
    /// step.
    /// </summary>
    private string _eski = "";
    private string _yeni = "";

    public PinDegistirViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    [RelayCommand]
    private void RakamEkle(string rakam)
    {
        // Typing again clears the previous error before the digit is taken.
        Hata = null;
        // Digits beyond the fourth are dropped without error.
        if (Girilen.Length < 4)
        {
            Girilen += rakam;
        }
    }

    [RelayCommand]
    private void Sil()
    {
        if (Girilen.Length > 0)
        {
            // The range ^1 removes only the last character.
            Girilen = Girilen[..^1];
        }
    }

    [RelayCommand]
    private Task DevamAsync() => GuvenliCalistirAsync(async () =>
    {
        // Applies at every step, so Adim advances only on a full four-digit entry.
        if (Girilen.Length != 4)
        {
            throw new UygulamaHatasi("PIN 4 haneli olmalı.");
        }

        switch (Adim)
        {
            case 0:
                _eski = Girilen;
                Girilen = "";
                Adim = 1;
                break;

            case 1:
                _yeni = Girilen;
                Girilen = "";
                Adim = 2;
                break;

            default:
                // A mismatch keeps _eski and returns to step 1 only, then throws so the message
                // goes through GuvenliCalistirAsync.
                if (Girilen != _yeni)
                {
                    Girilen = "";
                    _yeni = "";
                    Adim = 1;
                    throw new UygulamaHatasi("PIN'ler uyuşmuyor, yeni PIN'i tekrar girin.");
                }
                try
                {
                    await _islemci.Yurut<KimlikServisi>(s => s.PinDegistirAsync(_oturum.Kullanici.Id, _eski, _yeni));
                }
                catch
                {
                    // Any failure from the service clears all three values and restarts at step 0
                    // before rethrowing.
                    Girilen = "";
                    _eski = _yeni = "";
                    Adim = 0;
                    throw;
                }
                _ekran.AcilisaGit();
                break;
        }
    });

    [RelayCommand]
    private void Geri() => _ekran.AcilisaGit();
}
