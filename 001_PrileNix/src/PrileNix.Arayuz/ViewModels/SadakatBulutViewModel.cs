/*
 * Loads, edits and saves the cloud settings of SadakatBulutServisi through IIslemci, and sends
 * waiting customers on command. Every command runs inside GuvenliCalistirAsync, and each one
 * clears Bilgi before its service calls. Status text is always rebuilt by DurumYaz from a
 * BulutDurumu result. YukleAsync fills the editable fields, and KaydetAsync calls it again after
 * saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class SadakatBulutViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    public string YonetimAnahtari => "SadakatBulut";
    /// <summary>
    /// True only when active and both the address and the key are non-empty. For example, with
    /// Aktif true and ApiAnahtari "", this is false and BaglantiMetni shows "Kurulum gerekiyor".
    /// </summary>
    public bool BagliMi => Aktif && Adres.Length > 0 && ApiAnahtari.Length > 0;

    /// <summary>
    /// Without these notifications, the derived BagliMi and BaglantiMetni would not refresh when
    /// this field changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BagliMi))]
    [NotifyPropertyChangedFor(nameof(BaglantiMetni))]
    private bool _aktif;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BagliMi))]
    [NotifyPropertyChangedFor(nameof(BaglantiMetni))]
    private string _adres = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BagliMi))]
    [NotifyPropertyChangedFor(nameof(BaglantiMetni))]
    private string _apiAnahtari = "";
    [ObservableProperty] private string _bilgi = "";
    [ObservableProperty] private string _durumMetni = "";
    [ObservableProperty] private string _sonHataMetni = "";
    [ObservableProperty] private bool _gelismisAcik;

    public SadakatBulutViewModel(IIslemci islemci, Oturum oturum) { _islemci = islemci; _oturum = oturum; }

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var d = await _islemci.Calistir<SadakatBulutServisi, Application.Servisler.BulutDurumu>(s => s.DurumAsync(CancellationToken.None));
        // Overwrites any unsaved edits with the stored service values.
        Aktif = d.Aktif; Adres = d.Adres; ApiAnahtari = d.ApiAnahtari; DurumYaz(d);
    });
    public string BaglantiMetni => !Aktif ? "Kapalı" : !BagliMi ? "Kurulum gerekiyor" : "Bağlı";
    private void DurumYaz(Application.Servisler.BulutDurumu d)
    {
        // With Bekleyen 3 and a null SonBasari, this gives "3 müşteri gönderilmeyi bekliyor. Henüz
        // gönderim yapılmadı."
        DurumMetni = (d.Bekleyen > 0 ? $"{d.Bekleyen} müşteri gönderilmeyi bekliyor. " : "Bekleyen yok. ") + (d.SonBasari == null ? "Henüz gönderim yapılmadı." : "Son başarılı gönderim: " + d.SonBasari + ".");
        SonHataMetni = d.SonHata == null ? "" : "Son hata: " + d.SonHata;
    }
    /// <summary>
    /// Refreshes only the status texts, so the fields being edited keep their values.
    /// </summary>
    private async Task DurumuTazeleAsync() { var d = await _islemci.Calistir<SadakatBulutServisi, Application.Servisler.BulutDurumu>(s => s.DurumAsync(CancellationToken.None)); DurumYaz(d); }

    /// <summary>
    /// The field values are copied into locals before the call, so the lambda captures them as they
    /// are when the command runs.
    /// </summary>
    [RelayCommand] private Task KaydetAsync() => GuvenliCalistirAsync(async () => { Bilgi = ""; var ak = Aktif; var adr = Adres; var key = ApiAnahtari; await _islemci.Yurut<SadakatBulutServisi>(s => s.KaydetAsync(ak, adr, key, CancellationToken.None)); await YukleAsync(); Bilgi = "Kaydedildi."; });
    [RelayCommand] private Task DeneAsync() => GuvenliCalistirAsync(async () => { Bilgi = ""; var adr = Adres; var key = ApiAnahtari; await _islemci.Yurut<SadakatBulutServisi>(s => s.BaglantiyiDeneAsync(adr, key, CancellationToken.None)); Bilgi = "Bağlantı başarılı. Adres ve API anahtarı doğru."; });
    /// <summary>
    /// Saves first, then calls TumunuIsaretleAsync before sending for the session's SubeId. On an
    /// error, the message adds the Kalan count.
    /// </summary>
    [RelayCommand] private Task TumunuGonderAsync() => GuvenliCalistirAsync(async () => { Bilgi = ""; var ak = Aktif; var adr = Adres; var key = ApiAnahtari; await _islemci.Yurut<SadakatBulutServisi>(s => s.KaydetAsync(ak, adr, key, CancellationToken.None)); await _islemci.Calistir<SadakatBulutServisi, int>(s => s.TumunuIsaretleAsync(CancellationToken.None)); var subeId = _oturum.SubeId; var sonuc = await _islemci.Calistir<SadakatBulutServisi, BulutGonderimSonucu>(s => s.BekleyenleriGonderAsync(subeId, CancellationToken.None)); await DurumuTazeleAsync(); Bilgi = sonuc.Hata == null ? $"{sonuc.Gonderilen} müşteri gönderildi." : $"{sonuc.Gonderilen} müşteri gönderildi, {sonuc.Kalan} müşteri bekliyor. Hata: {sonuc.Hata}"; });
    /// <summary>
    /// Sends only what is already pending, without saving or marking.
    /// </summary>
    [RelayCommand] private Task SimdiGonderAsync() => GuvenliCalistirAsync(async () => { Bilgi = ""; var subeId = _oturum.SubeId; var sonuc = await _islemci.Calistir<SadakatBulutServisi, BulutGonderimSonucu>(s => s.BekleyenleriGonderAsync(subeId, CancellationToken.None)); await DurumuTazeleAsync(); Bilgi = sonuc.Hata != null ? "Gönderilemedi: " + sonuc.Hata : sonuc.Gonderilen == 0 ? "Gönderilecek bekleyen müşteri yok." : $"{sonuc.Gonderilen} müşteri gönderildi."; });
}
