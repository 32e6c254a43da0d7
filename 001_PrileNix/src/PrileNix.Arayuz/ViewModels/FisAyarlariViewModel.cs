/*
 * Backs the receipt printer settings screen. YukleAsync reads the stored settings and business
 * name for the session's branch through _islemci, loads the installed printer names, copies the
 * settings into the observable fields and builds a preview. Edits to paper width, header or footer
 * text and the note flag rebuild the preview from the current fields via Ayar(). The save and
 * test-print commands each send an Ayar() snapshot. Loading and the commands are wrapped in
 * GuvenliCalistirAsync.
 */
using System.Collections.ObjectModel;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Fiş yazıcısı ayarları. Yazıcı bulunamazsa "Yazıcı listesini yenile" ile liste
/// yeniden okunur. Ayarlar şube için kaydedilir; önizleme ve deneme fişi ekrandaki ayarlarla
/// oluşturulur.</summary>
public sealed partial class FisAyarlariViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    public string YonetimAnahtari => "FisAyarlari";

    public FisAyarlariViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    /// <summary>Kurulu yazıcılar.</summary>
    public ObservableCollection<string> Yazicilar { get; } = new();

    /// <summary>
    /// The paper widths offered for selection come from FisAyarlari.KagitGenislikleri.
    /// </summary>
    public IReadOnlyList<int> Kagitlar { get; } = FisAyarlari.KagitGenislikleri;

    /// <summary>Yazıcı bulunamadı uyarısı.</summary>
    public bool YaziciBulunamadi => Yazicilar.Count == 0;

    /// <summary>Önizleme penceresinin genişliği — kağıt genişliğinden (96 dpi) hesaplanır,
    /// kenar payı eklenir.</summary>
    public double KagitGenisligi => KagitMm * 96.0 / 25.4 + 24;

    [ObservableProperty] private bool _aktif;
    [ObservableProperty] private string? _yaziciAdi;
    /// <summary>
    /// KagitGenisligi is derived from this value; for example, 80 mm gives 80 × 96 / 25.4 ≈ 302.4
    /// px, plus the 24 px margin, which is about 326.4 px.
    /// </summary>
    [ObservableProperty] private int _kagitMm = 80;
    [ObservableProperty] private bool _otomatikYazdir = true;
    [ObservableProperty] private string _ustMetin = "";
    [ObservableProperty] private string _altMetin = "";
    [ObservableProperty] private bool _maliDegeriYokNotu = true;
    [ObservableProperty] private string _bilgi = "";
    /// <summary>Canlı önizleme — ekrandaki ayarlarla ve örnek değerlerle oluşturulan deneme fişi.</summary>
    [ObservableProperty] private FlowDocument? _onizleme;

    /// <summary>Yüklemede okunan işletme adı; önizlemede kullanılır.</summary>
    private string _isletmeAdi = "İşletme";

    /// <summary>
    /// The preview is built from the unsaved on-screen settings with a sample receipt. Any
    /// exception leaves the preview empty instead of reaching the user.
    /// </summary>
    private void OnizlemeyiYenile()
    {
        try
        {
            Onizleme = WpfFisYazicisi.AkisBelgesi(FisOlusturucu.Deneme(_isletmeAdi, Ayar(), DateTimeOffset.Now));
        }
        catch
        {
            Onizleme = null; // önizleme boş kalır
        }
    }

    /// <summary>
    /// Aktif, YaziciAdi and OtomatikYazdir have no change handler here, so changing them does not
    /// rebuild the preview.
    /// </summary>
    partial void OnKagitMmChanged(int value)
    {
        OnPropertyChanged(nameof(KagitGenisligi)); // önizleme yeni genişlikle gösterilir
        OnizlemeyiYenile();
    }
    partial void OnUstMetinChanged(string value) => OnizlemeyiYenile();
    partial void OnAltMetinChanged(string value) => OnizlemeyiYenile();
    partial void OnMaliDegeriYokNotuChanged(bool value) => OnizlemeyiYenile();

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        FisAyarlari ayar = await _islemci.Calistir<FisServisi, FisAyarlari>(s => s.AyarlariOkuAsync(subeId));
        string isletme = await _islemci.Calistir<FisServisi, string>(s => s.IsletmeAdiOkuAsync());
        _isletmeAdi = isletme;

        // Printers are loaded before the stored name is assigned, so the saved printer can match
        // an entry in the list.
        await YazicilariYukleAsync();
        Aktif = ayar.Aktif;
        // A blank stored name becomes null, which leaves no printer selected.
        YaziciAdi = string.IsNullOrWhiteSpace(ayar.YaziciAdi) ? null : ayar.YaziciAdi;
        KagitMm = ayar.KagitMm;
        OtomatikYazdir = ayar.OtomatikYazdir;
        UstMetin = ayar.UstMetin;
        AltMetin = ayar.AltMetin;
        MaliDegeriYokNotu = ayar.MaliDegeriYokNotu;
        // Each assignment above may already have refreshed the preview. This final call makes sure
        // the preview matches the complete loaded state.
        OnizlemeyiYenile(); // yüklenen ayarla + örnek değerlerle
    });

    private async Task YazicilariYukleAsync()
    {
        IReadOnlyList<string> liste = await _islemci.Calistir<FisServisi, IReadOnlyList<string>>(
            s => Task.FromResult(s.YaziciAdlari()));
        // The current selection is kept before the list is cleared and put back after it is
        // refilled, so refreshing the list does not drop the chosen name.
        string? secili = YaziciAdi;
        Yazicilar.Clear();
        foreach (string ad in liste) Yazicilar.Add(ad);
        YaziciAdi = secili;
        // YaziciBulunamadi is computed from the collection, so it must be announced by hand after
        // the refill.
        OnPropertyChanged(nameof(YaziciBulunamadi));
    }

    /// <summary>
    /// Null printer names or texts are stored as empty strings.
    /// </summary>
    private FisAyarlari Ayar() => new(
        Aktif, YaziciAdi ?? "", KagitMm, OtomatikYazdir, UstMetin ?? "", AltMetin ?? "", MaliDegeriYokNotu);

    [RelayCommand]
    private Task YaziciListesiniYenileAsync() => GuvenliCalistirAsync(async () =>
    {
        await YazicilariYukleAsync();
        Bilgi = Yazicilar.Count == 0
            ? "Windows'a kurulu yazıcı bulunamadı. Yazıcıyı USB'ye takıp Windows'ta kurun."
            : $"{Yazicilar.Count} yazıcı bulundu.";
    });

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        // The snapshot is taken before the await, so later edits do not affect what is saved.
        FisAyarlari ayar = Ayar();
        await _islemci.Yurut<FisServisi>(s => s.KaydetAsync(subeId, ayar));
        Bilgi = "Kaydedildi.";
    });

    /// <summary>Deneme fişi — ekrandaki ayarlarla yazıcıya örnek bir fiş gönderir.</summary>
    [RelayCommand]
    private Task DenemeYazdirAsync() => GuvenliCalistirAsync(async () =>
    {
        FisAyarlari ayar = Ayar();
        // The status message is shown before the send starts, so the user sees progress while the
        // await runs.
        Bilgi = "Deneme fişi gönderiliyor…";
        await _islemci.Yurut<FisServisi>(s => s.DenemeYazdirAsync(ayar));
        Bilgi = "Deneme fişi yazıcıya gönderildi. Çıkmadıysa yazıcı seçimini ve kağıt genişliğini kontrol edin.";
    });
}
