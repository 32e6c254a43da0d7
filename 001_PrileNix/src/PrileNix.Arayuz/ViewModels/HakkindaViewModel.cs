/*
 * Shows the app version, an activation message derived from the panel settings, update commands,
 * and a button that opens the local data folder. The update commands work directly on the shared
 * GuncellemeDurumu.Ornek, the same object the GuncellemeDurumu property exposes for binding.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Arayuz.Ortak;
using PrileNix.Application.Servisler;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Sürüm, lisans/aktivasyon durumu, güncelleme ve veri klasörü.
/// </summary>
public sealed partial class HakkindaViewModel : EkranModeli, IYuklenebilir
{
    private readonly IIslemci _islemci;

    public string Surum { get; } = Guncelleme.MevcutMetin;

    [ObservableProperty] private string _lisansMetni = "";

    /// <summary>Uygulamanın yerel veri klasörü.</summary>
    public string VeriKlasoru { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileNix");

    /// <summary>Ortak <see cref="GuncellemeDurumu"/> nesnesi.</summary>
    public GuncellemeDurumu GuncellemeDurumu { get; } = GuncellemeDurumu.Ornek;

    public HakkindaViewModel(IIslemci islemci) => _islemci = islemci;

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var panel = await _islemci.Calistir((PanelServisi s) => s.AyarlariOkuAsync());
        // Activation is reported only when the panel is active and its key is non-empty. Otherwise
        // the text points the user to the Boss panel tab.
        LisansMetni = panel.Aktif && panel.Anahtar.Length > 0
            ? "Etkin (aktivasyon koduyla bağlandı)"
            : "Aktivasyon yapılmadı. Satıcınızdan aldığınız kodu Boss paneli sekmesine girin.";
    });

    [RelayCommand]
    private Task GuncellemeyiDenetle() => GuncellemeDurumu.Ornek.DenetleAsync(acikca: false);

    [RelayCommand]
    private void SimdiGuncelle() => GuncellemeDurumu.Ornek.SimdiKur();

    [RelayCommand]
    private void KlasoruAc()
    {
        try
        {
            // A failure to start the process is caught and shown in Hata rather than escaping the
            // command.
            Process.Start(new ProcessStartInfo("explorer.exe", VeriKlasoru) { UseShellExecute = true });
        }
        catch (Exception ex) { Hata = "Klasör açılamadı: " + ex.Message; }
    }
}
