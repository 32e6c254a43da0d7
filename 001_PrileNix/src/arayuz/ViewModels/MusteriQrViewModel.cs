using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Müşteri sayfasının QR kodu. Onay beklenirken panel açık kaldıkça birkaç saniyede bir onay yoklanır;
/// onay gelince müşterinin kartı tazelenir.
/// </summary>
public sealed partial class MusteriQrViewModel : EkranModeli
{
    private readonly Action _kapat;
    private readonly Func<Task<bool>> _onayliMi;
    private readonly Func<Task> _tazele;
    private readonly DispatcherTimer _yoklama = new() { Interval = TimeSpan.FromSeconds(3) };
    private bool _yokluyor;

    public string Ad { get; }
    public string Adres { get; }
    public BitmapSource Qr { get; }

    [ObservableProperty] private bool _onayBekliyor;

    public MusteriQrViewModel(string ad, string adres, Action kapat, bool onayBekliyor, Func<Task<bool>> onayliMi, Func<Task> tazele)
    {
        Ad = ad;
        Adres = adres;
        Qr = QrResmi.Olustur(adres);
        _kapat = kapat;
        OnayBekliyor = onayBekliyor;
        _onayliMi = onayliMi;
        _tazele = tazele;
        _yoklama.Tick += async (_, _) => await YoklaAsync();
    }

    /// <summary>Panel ekrana gelince onay beklenmeye başlar.</summary>
    public void YoklamayiBaslat()
    {
        if (OnayBekliyor) _yoklama.Start();
    }

    /// <summary>Panel ekrandan kalkınca yoklama durur.</summary>
    public void YoklamayiDurdur() => _yoklama.Stop();

    private async Task YoklaAsync()
    {
        if (_yokluyor) return;
        _yokluyor = true;
        try
        {
            if (!await _onayliMi()) return;
            await _tazele();
            _yoklama.Stop();
            OnayBekliyor = false;
        }
        catch
        {
            // Bağlantı koptuysa bir sonraki turda yine yoklanır.
        }
        finally
        {
            _yokluyor = false;
        }
    }

    [RelayCommand]
    private void Kapat()
    {
        _yoklama.Stop();
        _kapat();
    }
}
