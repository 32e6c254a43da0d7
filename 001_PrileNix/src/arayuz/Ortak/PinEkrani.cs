/*
 * Base for PIN-entry screens. Keypad digits are appended to Pin up to four characters, and Sil
 * removes the last one. Noktalar returns four flags that are true for each filled position, for
 * the dot display; it is refreshed whenever Pin changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrileNix.Arayuz.Ortak;

/// <summary>4 haneli PIN'in tuş takımıyla girildiği ekran: girilen PIN ve dolu noktalar.</summary>
public abstract partial class PinEkrani : EkranModeli
{
    protected const int PinUzunlugu = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Noktalar))]
    private string _pin = "";

    public bool[] Noktalar => [.. Enumerable.Range(0, PinUzunlugu).Select(i => i < Pin.Length)];

    [RelayCommand]
    private void RakamEkle(string rakam)
    {
        if (Mesgul || Pin.Length >= PinUzunlugu) return;
        Hata = null;
        Pin += rakam;
    }

    [RelayCommand]
    private void Sil()
    {
        if (Pin.Length > 0) Pin = Pin[..^1];
    }
}
