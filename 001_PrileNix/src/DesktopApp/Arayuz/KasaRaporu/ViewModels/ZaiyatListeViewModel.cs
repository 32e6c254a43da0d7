/*
 * Loads zaiyat records for the session's branch, filtered by a period and a reason chosen in the
 * UI. Each load rebuilds the reason list first, then asks ZaiyatServisi through IIslemci for rows
 * in the range from Aralik, and fills the bound rows and summary texts. Changing either selection
 * starts a reload. A change that arrives during a load only sets a flag, and the running load
 * repeats once it finishes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

// Zaiyat listesi + filtre + üst bilgi ve tıklayınca zaiyat ekranı aç.
public sealed partial class ZaiyatListeViewModel
    : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private const string Hepsi = "Hepsi";

    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;
    private bool _yukleniyor;
    private bool _yenidenYukle;

    public string YonetimAnahtari => "ZaiyatListe";

    public string ToplamBasligi => SeciliDonem + " zaiyat";
    public bool Bos => Satirlar.Count == 0;

    public string[] Donemler { get; } =
    [
        "Bugün", "Dün", "Bu hafta", "Bu ay", "Bu yıl",
    ];

    public ObservableCollection<string> Sebepler { get; } = [];
    public ObservableCollection<ZaiyatSatiri> Satirlar { get; } = [];

    [ObservableProperty] private string _seciliDonem = "Bu ay";
    [ObservableProperty] private string _seciliSebep = Hepsi;
    [ObservableProperty] private string _toplamMetni = "0,00 ₺";
    [ObservableProperty] private string _kayitMetni = "";

    public ZaiyatListeViewModel(
        IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    /// <summary>
    /// Maps SeciliDonem to an inclusive range ending today; "Bu ay" and any unrecognised text fall
    /// to the default, the first of the current month.
    /// </summary>
    private (DateOnly Bas, DateOnly Bit) Aralik()
    {
        var bug\u00fcn = DateOnly.FromDateTime(DateTime.Today);
        return SeciliDonem switch
        {
            "Bugün" => (bugün, bugün),
            "Dün" => (bugün.AddDays(-1), bugün.AddDays(-1)),
            "Bu hafta" => (bugün.AddDays(-((int)bugün.DayOfWeek + 6) % 7),
                bugün),
            "Bu yıl" => (new DateOnly(bugün.Year, 1, 1), bugün),
            _ => (new DateOnly(bugün.Year, bugün.Month, 1), bugün),
        };
    }

    private async Task YenileAsync()
    {
        _yukleniyor = true;
        try
        {
            var subeId = _oturum.SubeId;

            // Sebep listesi (filtre). "Hepsi" en üstte.
            var sebepler = await _islemci.Calistir<ZaiyatServisi,
                IReadOnlyList<ZaiyatSebebi>>(s =>
                    s.SebepleriGetirAsync(subeId, sadeceAktif: false));
            var onceki = SeciliSebep;
            Sebepler.Clear();
            Sebepler.Add(Hepsi);
            foreach (var seb in sebepler) Sebepler.Add(seb.Ad);
            // Keeps the earlier reason if it is still listed, otherwise falls back to Hepsi;
            // inactive reasons are listed too, since sadeceAktif is false.
            SeciliSebep = Sebepler.Contains(onceki) ? onceki : Hepsi;

            var (bas, bit) = Aralik();
            string? sebepSuzgeci =
                SeciliSebep == Hepsi ? null : SeciliSebep;
            // Reset only after the reason list is rebuilt, so the SeciliSebep assignment above,
            // which sets this flag during loading, does not trigger a second load.
            _yenidenYukle = false;
            var liste = await _islemci.Calistir<ZaiyatServisi, ZaiyatListesi>(
                s => s.ListeAsync(subeId, bas, bit, sebep: sebepSuzgeci));

            Satirlar.Clear();
            foreach (var satir in liste.Satirlar) Satirlar.Add(satir);

            ToplamMetni = liste.Toplam.ToString();
            KayitMetni = liste.Satirlar.Count + " kayıt gösteriliyor";
            // Bos is computed from Satirlar, which raises no change for it, so the binding is
            // notified here.
            OnPropertyChanged(nameof(Bos));
        }
        finally
        {
            _yukleniyor = false;
        }
        // Sorgu sürerken seçim değiştiyse liste yeni seçimle yeniden alınır.
        if (_yenidenYukle) await YenileAsync();
    }

    [RelayCommand]
    private void YeniZaiyat() => _ekran.ZaiyatAcCommand.Execute(null);

    partial void OnSeciliDonemChanged(string value)
    {
        OnPropertyChanged(nameof(ToplamBasligi));
        // The reload is not awaited, and its errors still land in Hata; ToplamBasligi is raised by
        // hand because it is derived from SeciliDonem.
        if (!_yukleniyor) GuvenliCalistirAsync(YenileAsync); else _yenidenYukle = true;
    }

    partial void OnSeciliSebepChanged(string value)
    {
        if (!_yukleniyor) GuvenliCalistirAsync(YenileAsync); else _yenidenYukle = true;
    }
}
