/*
 * View model for a screen that configures the connection to a remote Boss panel and manages its
 * phone users, with every backend call going through _islemci to PanelServisi. YukleAsync copies
 * the stored state into the editable fields and reloads the user list; activation and saving both
 * finish by calling it. Sending now and phone pairing first save the on-screen Aktif, Adres and
 * Anahtar values, then act. Add, re-invite and delete all run through KullaniciIsiAsync, which
 * resets the user messages and reloads the list after each attempt.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Boss paneli bağlantısı. Kapalıyken internete hiçbir şey gönderilmez; bağlantı
/// bilgisi ile telefon eşleştirmesi burada ayarlanır.
/// </summary>
public sealed partial class PanelViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    /// <summary>
    /// Runs PanelServisi calls: Calistir is used where a result is needed and Yurut where none is.
    /// </summary>
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    public string YonetimAnahtari => "PanelBulut";

    [ObservableProperty] private bool _aktif;
    [ObservableProperty] private string _adres = "";
    [ObservableProperty] private string _anahtar = "";
    [ObservableProperty] private string _bilgi = "";
    [ObservableProperty] private string _durumMetni = "";
    [ObservableProperty] private string _sonHataMetni = "";
    [ObservableProperty] private string _telefonMetni = "";

    /// <summary>
    /// Setting QrResmi also raises a change for QrVar, so the view's QR visibility follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QrVar))]
    private System.Windows.Media.Imaging.BitmapSource? _qrResmi;

    [ObservableProperty] private string _eslestirmeAdresi = "";
    [ObservableProperty] private string _aktivasyonKodu = "";
    public ObservableCollection<PanelKullanicisi> Kullanicilar { get; } = new();

    [ObservableProperty] private string _yeniEposta = "";
    [ObservableProperty] private string _yeniAd = "";
    [ObservableProperty] private string _kullaniciBilgi = "";
    [ObservableProperty] private string _kullaniciHata = "";

    /// <summary>
    /// Holds the user waiting for delete confirmation; a non-null value makes SilmeOnayiVar true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SilmeOnayiVar))]
    private PanelKullanicisi? _silinecek;

    public bool QrVar => QrResmi is not null;
    public bool SilmeOnayiVar => Silinecek is not null;
    /// <summary>
    /// Computed from the collection, so nothing raises its change automatically;
    /// KullanicilariYenileAsync raises it by hand.
    /// </summary>
    public bool KullaniciYok => Kullanicilar.Count == 0;

    public PanelViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    /// <summary>
    /// Overwrites any unsaved edits with the stored values and drops a shown QR code or pairing
    /// link.
    /// </summary>
    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var durum = await _islemci.Calistir((PanelServisi s) => s.DurumAsync());
        Aktif = durum.Aktif;
        Adres = durum.Adres;
        Anahtar = durum.Anahtar;
        DurumYaz(durum);
        QrResmi = null;
        EslestirmeAdresi = "";
        await KullanicilariYenileAsync();
    });

    /// <summary>Telefon hesapları silindiyse tabloda kalmasın; yenilemede yok olur.</summary>
    private async Task KullanicilariYenileAsync()
    {
        // Clearing first means an inactive panel or a failed fetch leaves an empty table instead
        // of stale rows.
        Kullanicilar.Clear();
        KullaniciHata = "";
        // When the panel is inactive the service is not asked for users at all.
        if (Aktif)
        {
            try
            {
                foreach (var k in await _islemci.Calistir((PanelServisi s) => s.KullanicilarAsync()))
                    Kullanicilar.Add(k);
            }
            catch (UygulamaHatasi ex)
            {
                // Only UygulamaHatasi is caught here; any other exception reaches the caller.
                KullaniciHata = ex.Message;
            }
        }
        // Raised after the list is rebuilt so that the empty-state view updates.
        OnPropertyChanged(nameof(KullaniciYok));
    }

    /// <summary>
    /// The returned string becomes KullaniciBilgi, and a UygulamaHatasi message becomes
    /// KullaniciHata. The list is reloaded whether the action succeeded or failed, and a pending
    /// delete confirmation is dismissed beforehand.
    /// </summary>
    private async Task KullaniciIsiAsync(Func<Task<string>> is_)
    {
        KullaniciBilgi = "";
        KullaniciHata = "";
        Silinecek = null;
        try
        {
            KullaniciBilgi = await is_();
        }
        catch (UygulamaHatasi ex)
        {
            KullaniciHata = ex.Message;
        }
        await KullanicilariYenileAsync();
    }

    /// <summary>
    /// For example, DavetGonderildi false with Uyari null yields "E-posta gönderilemedi.", and with
    /// Uyari set it yields that warning.
    /// </summary>
    private static string SonucMetni(PanelKullaniciSonucu s, string basari) =>
        s.DavetGonderildi ? basari : s.Uyari ?? "E-posta gönderilemedi.";

    [RelayCommand]
    private Task KullaniciEkleAsync()
    {
        // Inputs are captured before the await; the fields are cleared only after the service call
        // returns.
        var eposta = YeniEposta;
        var ad = YeniAd;
        return KullaniciIsiAsync(async () =>
        {
            var sonuc = await _islemci.Calistir((PanelServisi x) => x.KullaniciEkleAsync(eposta, ad));
            // An exception skips these lines, so failed input stays in the form for correction.
            YeniEposta = "";
            YeniAd = "";
            return SonucMetni(sonuc, eposta.Trim() + " adresine şifre belirleme bağlantısı gönderildi.");
        });
    }

    [RelayCommand]
    private Task DavetiYenileAsync(PanelKullanicisi? k)
    {
        // A call without a row item does nothing.
        if (k is null) return Task.CompletedTask;
        return KullaniciIsiAsync(async () =>
            SonucMetni(await _islemci.Calistir((PanelServisi x) => x.DavetiYenileAsync(k.Id)), k.Eposta + " adresine e-posta gönderildi."));
    }

    [RelayCommand]
    private void SilmeIste(PanelKullanicisi? k) => Silinecek = k;

    [RelayCommand]
    private void SilmedenVazgec() => Silinecek = null;

    [RelayCommand]
    private Task SilmeyiOnaylaAsync()
    {
        // The pattern both checks for null and captures the user, so later changes to Silinecek do
        // not affect which Id is deleted.
        if (Silinecek is not { } k) return Task.CompletedTask;
        return KullaniciIsiAsync(async () =>
        {
            await _islemci.Yurut((PanelServisi x) => x.KullaniciSilAsync(k.Id));
            return k.Eposta + " silindi. Açık oturumları kapandı.";
        });
    }

    private void DurumYaz(PanelDurumu d)
    {
        // There are three states: closed, open but never sent, and open with the time of the last
        // successful send.
        DurumMetni = !d.Aktif
            ? "Boss paneli kapalı; internete hiçbir şey gönderilmiyor."
            : d.SonBasari is null
                ? "Henüz özet gönderilmedi."
                : "Son başarılı gönderim: " + d.SonBasari + ". Özet yaklaşık dakikada bir güncellenir.";
        // An empty string when there is no error lets the view show nothing.
        SonHataMetni = d.SonHata is null ? "" : "Son hata: " + d.SonHata;
    }

    /// <summary>
    /// Updates only the status texts and leaves the edited fields untouched, unlike YukleAsync.
    /// </summary>
    private async Task DurumuTazeleAsync()
    {
        var d = await _islemci.Calistir((PanelServisi s) => s.DurumAsync());
        DurumYaz(d);
    }

    [RelayCommand]
    private Task KoduKullanAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var kod = AktivasyonKodu;
        // The code box is cleared only after activation succeeds, so a rejected code stays
        // visible.
        var ad = await _islemci.Calistir((PanelServisi s) => s.AktiveEtAsync(kod));
        AktivasyonKodu = "";
        // Reloading shows the newly activated state and fetches the user list.
        await YukleAsync();
        Bilgi = "Aktivasyon tamamlandı: " + ad + ". Boss paneli açıldı; şimdi aşağıdan telefonu eşleyebilirsiniz.";
    });

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var (adres, anahtar, aktif) = (Adres, Anahtar, Aktif);
        await _islemci.Yurut((PanelServisi s) => s.KaydetAsync(aktif, adres, anahtar));
        await YukleAsync();
        Bilgi = "Kaydedildi.";
    });

    [RelayCommand]
    private Task DeneAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var (adres, anahtar) = (Adres, Anahtar);
        // Tests the current screen values without saving them.
        var k = await _islemci.Calistir((PanelServisi s) => s.BaglantiyiDeneAsync(adres, anahtar));
        TelefonMetni = $"Eşleşmiş telefon: {k.TelefonSayisi}";
        Bilgi = "Bağlantı başarılı. Panel işletmeyi \"" + k.IsletmeAdi + "\" olarak tanıyor.";
    });

    [RelayCommand]
    private Task SimdiGonderAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        // Denemeyi açık girilenle yapıyoruz; önce ayarı da kaydedelim ki çalışan
        // arka plan aynısını kullansın.
        var (aktif, adres, anahtar) = (Aktif, Adres, Anahtar);
        // Saving first makes the send and the background work use the same values.
        await _islemci.Yurut((PanelServisi s) => s.KaydetAsync(aktif, adres, anahtar));

        var subeId = _oturum.SubeId;
        // Sends for the branch of the current session.
        var sonuc = await _islemci.Calistir((PanelServisi s) => s.GonderAsync(subeId, true));
        await DurumuTazeleAsync();
        // A reported error takes precedence, then a successful send; otherwise the panel was
        // closed.
        Bilgi = sonuc.Hata is not null ? "Gönderilemedi: " + sonuc.Hata
            : sonuc.Gonderildi ? "Özet panele gönderildi."
            : "Boss paneli kapalı olduğu için gönderilmedi.";
    });

    [RelayCommand]
    private Task TelefonuEsleAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        QrResmi = null;
        EslestirmeAdresi = "";

        // Ekrandaki adres anahtarla birlikte telefona gider; önce ikisini de
        // kaydedelim ki görünen bağlantı çalışan panele uysun.
        var (aktif, adres, anahtar) = (Aktif, Adres, Anahtar);
        // The pairing link is produced after saving, so it matches the stored address and key.
        await _islemci.Yurut((PanelServisi s) => s.KaydetAsync(aktif, adres, anahtar));

        var (baglanti, sure) = await _islemci.Calistir((PanelServisi s) => s.EslestirmeAdresiAsync());
        EslestirmeAdresi = baglanti;
        QrResmi = Ortak.QrResmi.Olustur(baglanti);
        // sure is divided by 60 and shown as minutes; for example, 300 shows 5, and Math.Max keeps
        // the display at 1 or more for short validities.
        Bilgi = $"QR kodu telefonunuzun kamerasıyla okutun. Kod {Math.Max(1, sure / 60)} dakika geçerli ve yalnızca bir kez kullanılır.";
    });

    [RelayCommand]
    private void BaglantiyiKopyala()
    {
        // Nothing is copied before a pairing link exists.
        if (string.IsNullOrEmpty(EslestirmeAdresi)) return;
        try
        {
            System.Windows.Clipboard.SetText(EslestirmeAdresi);
            Bilgi = "Eşleştirme bağlantısı kopyalandı. Telefona mesajla gönderip açabilirsiniz.";
        }
        catch
        {
            // Clipboard failures are reported through Hata instead of escaping the command.
            Hata = "Panoya kopyalanamadı.";
        }
    }

    [RelayCommand]
    private Task OturumlariKapatAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        await _islemci.Yurut((PanelServisi s) => s.OturumlariKapatAsync());
        // The local pairing display is cleared as well, since the old QR code no longer leads to a
        // usable session.
        QrResmi = null;
        EslestirmeAdresi = "";
        TelefonMetni = "Eşleşmiş telefon: 0";
        Bilgi = "Tüm telefonların bağlantısı kaldırıldı. Yeniden bağlamak için yeni QR üretin.";
    });
}
