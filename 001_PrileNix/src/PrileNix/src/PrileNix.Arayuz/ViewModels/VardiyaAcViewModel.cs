/*
 * Prefills the opening cash for the session's branch with the amount carried over from the last
 * shift, and opens a new shift with the amount the cashier confirms. YukleAsync fills AcilisNakdi
 * and DevirMetni only when the service returns a carry-over, and it swallows any failure so the
 * screen still works. The open command validates the typed amount, then calls the shift service to
 * open the shift. After that it refreshes the screen manager's shift state, clears the session's
 * table context and navigates to the sales screen, in that order.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

// Kasiyer tarafı: açılış kasasını sayıp vardiyayı başlatır.
public sealed partial class VardiyaAcViewModel : EkranModeli, IYuklenebilir
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    [ObservableProperty] private string _acilisNakdi = "0";
    [ObservableProperty] private string _devirMetni = "";

    public VardiyaAcViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    public async Task YukleAsync()
    {
        try
        {
            // Dünkü vardiya kapandıysa devreden kasa dolu gelir; kasiyer değiştirebilir.
            Para? devir = await _islemci.Calistir<VardiyaServisi, Para?>(
                s => s.SonDevirAsync(_oturum.SubeId));
            if (devir is not null)
            {
                // The "0.##" format with the tr-TR culture has no thousands grouping and uses a
                // comma decimal separator, dropping trailing zeros: 1250.50 becomes "1250,5".
                AcilisNakdi = devir.Value.Tutar.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
                DevirMetni = $"Dünden devreden nakit: {devir.Value}. Çekmecede farklı bir tutar varsa değiştirin.";
            }
        }
        catch
        {
            // Devir önerisi yardımcı; alınamasa da vardiya açılabilir.
        }
    }

    [RelayCommand]
    private Task VardiyaAcAsync() => GuvenliCalistirAsync(async () =>
    {
        // Negative amounts are rejected the same way as unreadable text; the throw happens before
        // the service call, so no shift is opened.
        if (!TutarOku(AcilisNakdi, out decimal tutar) || tutar < 0)
        {
            throw new UygulamaHatasi("Açılış nakdini sayı olarak yazın.");
        }

        Guid kasiyerId = _oturum.Kullanici.Id;
        await _islemci.Yurut<VardiyaServisi>(s =>
            s.AcAsync(_oturum.SubeId, kasiyerId, Para.TL(tutar)));

        // Yeni vardiya temiz başlar: eski masa seçimi yeni oturuma taşınmaz.
        await _ekran.VardiyaDurumunuTazeleAsync();
        _oturum.MasaBaglaminiTemizle();
        _ekran.Git<SatisViewModel>();
    });
}
