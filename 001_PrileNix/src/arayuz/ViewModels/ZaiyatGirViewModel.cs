/*
 * Drives a screen for recording waste against stock. The user switches between a product and a
 * raw-material tab, filters and picks an item, sets its size or option, quantity and reason, then
 * saves. YukleAsync loads the product list, raw-material list and reasons for the session's branch
 * into private caches. Filtrele rebuilds the visible Kalemler from the cache for the current tab
 * and search text. Changing the tab clears the selection and refilters; changing the selection
 * resets size, option and quantity. KaydetAsync validates the input, sends the entry to
 * ZaiyatServisi through the processor, then notifies the screen manager.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Zaiyat (fire) girişi — Ürün veya Hammadde seçip stoktan düş.</summary>
public sealed partial class ZaiyatGirViewModel : EkranModeli, IYuklenebilir
{
    /// <summary>
    /// Quantities are formatted with Turkish conventions, so 2.5 is shown as "2,5".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;
    /// <summary>
    /// These caches are filled only by YukleAsync; Filtrele reads from them without calling the
    /// service again.
    /// </summary>
    private IReadOnlyList<ZaiyatKalemi> _urunler = Array.Empty<ZaiyatKalemi>();
    private IReadOnlyList<ZaiyatKalemi> _hammaddeler = Array.Empty<ZaiyatKalemi>();

    public ObservableCollection<ZaiyatKalemi> Kalemler { get; } = new();
    public ObservableCollection<string> Sebepler { get; } = new();

    /// <summary>
    /// Hedef is compared against these literal strings. Any value other than "Ürün" makes Filtrele
    /// use the raw-material list.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(UrunSekmesi), nameof(HammaddeSekmesi), nameof(AramaYonergesi), nameof(BilgiMetni))]
    private string _hedef = "Ürün";
    [ObservableProperty] private string _arama = "";
    [NotifyPropertyChangedFor(nameof(KalemSecili), nameof(SeciliAd), nameof(MiktarBirimi), nameof(BoyGorunur), nameof(SecenekGorunur), nameof(BoyListesi), nameof(SecenekListesi))]
    [ObservableProperty] private ZaiyatKalemi? _seciliKalem;
    [ObservableProperty] private SecimOgesi? _seciliBoy;
    [ObservableProperty] private SecimOgesi? _seciliSecenek;
    [ObservableProperty] private string _miktar = "1";
    [ObservableProperty] private string? _seciliSebep;
    [ObservableProperty] private string _aciklama = "";

    public bool UrunSekmesi => Hedef == "Ürün";
    public bool HammaddeSekmesi => Hedef == "Hammadde";
    public string AramaYonergesi => UrunSekmesi ? "Ara: ürün adı yaz" : "Ara: hammadde adı yaz";
    public bool KalemSecili => SeciliKalem is not null;
    public string SeciliAd => SeciliKalem?.Ad ?? "Henüz seçilmedi";
    public string MiktarBirimi => SeciliKalem?.MiktarBirimi ?? "";
    public bool BoyGorunur => SeciliKalem?.BoyVar == true;
    public bool SecenekGorunur => SeciliKalem?.SecenekVar == true;
    public IReadOnlyList<SecimOgesi> BoyListesi => SeciliKalem?.Boylar ?? Array.Empty<SecimOgesi>();
    public IReadOnlyList<SecimOgesi> SecenekListesi => SeciliKalem?.Secenekler ?? Array.Empty<SecimOgesi>();
    public string BilgiMetni => UrunSekmesi
        ? "Ürün seçilirse reçetesindeki hammaddeler stoktan düşer. Kayıt Zaiyatlar listesine yazılır."
        : "Hammadde doğrudan stoktan düşer. Kayıt Zaiyatlar listesine yazılır.";

    public ZaiyatGirViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        _urunler = await _islemci.Calistir<ZaiyatServisi, IReadOnlyList<ZaiyatKalemi>>(s => s.UrunleriGetirAsync(subeId));
        _hammaddeler = await _islemci.Calistir<ZaiyatServisi, IReadOnlyList<ZaiyatKalemi>>(s => s.HammaddeleriGetirAsync(subeId));
        var sebepler = await _islemci.Calistir<ZaiyatServisi, IReadOnlyList<ZaiyatSebebi>>(s => s.SebepleriGetirAsync(subeId, true));
        Sebepler.Clear();
        foreach (var x in sebepler) Sebepler.Add(x.Ad);
        // The first reason is selected by default. When there are none this is null, and saving
        // sends an empty string.
        SeciliSebep = Sebepler.FirstOrDefault();
        Filtrele();
    });

    private void Filtrele()
    {
        var kaynak = UrunSekmesi ? _urunler : _hammaddeler;
        // A blank search shows every cached item; otherwise matching is case-insensitive on the
        // name.
        var arama = (Arama ?? "").Trim();
        Kalemler.Clear();
        foreach (var k in kaynak.Where(k =>
                     arama.Length == 0 || k.Ad.Contains(arama, StringComparison.CurrentCultureIgnoreCase)))
            Kalemler.Add(k);
    }

    [RelayCommand]
    private void UrunSec() => Hedef = "Ürün";

    [RelayCommand]
    private void HammaddeSec() => Hedef = "Hammadde";

    /// <summary>
    /// The step is 100 for a raw material whose unit is set and is not Adet. Products, piece units
    /// and items with no unit step by 1.
    /// </summary>
    private decimal Adim => SeciliKalem is { Hedef: ZaiyatHedefi.Hammadde, Birim: { } b } && b != Domain.Katalog.Birim.Adet
        ? 100m : 1m;

    [RelayCommand]
    private void Azalt()
    {
        TutarOku(Miktar, out var p);
        // The quantity never drops below one step. With a step of 100 and "150", Max(100, 50)
        // gives "100". The "0.##" format rounds to two decimals and drops trailing zeros.
        Miktar = Math.Max(Adim, p - Adim).ToString("0.##", Tr);
    }

    [RelayCommand]
    private void Artir()
    {
        TutarOku(Miktar, out var p);
        // For example, "2,5" with a step of 1 becomes "3,5".
        Miktar = (p + Adim).ToString("0.##", Tr);
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Checks run in order: item selected, numeric quantity, then size and option only when the
        // item uses them.
        var kalem = SeciliKalem ?? throw new UygulamaHatasi("Önce bir " + (UrunSekmesi ? "ürün" : "hammadde") + " seçin.");
        if (!TutarOku(Miktar, out var miktar))
            throw new UygulamaHatasi("Miktarı sayı olarak yazın.");
        if (kalem.BoyVar && SeciliBoy is null) throw new UygulamaHatasi("Boy seçin.");
        if (kalem.SecenekVar && SeciliSecenek is null) throw new UygulamaHatasi("Seçenek seçin.");

        // Values are copied into locals so the service call uses what was on screen when Save was
        // pressed.
        var subeId = _oturum.SubeId;
        var kullaniciId = _oturum.Kullanici.Id;
        // A size is sent only when the item has sizes, even if SeciliBoy still holds a value.
        Guid? boy = kalem.BoyVar ? SeciliBoy?.Id : null;
        Guid? secenek = kalem.SecenekVar ? SeciliSecenek?.Id : null;
        var sebep = SeciliSebep ?? "";
        var aciklama = Aciklama;

        await _islemci.Yurut<ZaiyatServisi>(s =>
            s.GirAsync(subeId, kullaniciId, kalem.Hedef, kalem.Id, boy, secenek, miktar, sebep, aciklama));
        // This is reached only after Yurut completes without throwing.
        _ekran.ZaiyatKaydedildi();
    });

    [RelayCommand]
    private void Kapat() => _ekran.ZaiyatiKapat();

    #region Partial: onChanged

    partial void OnHedefChanged(string value)
    {
        // Clearing the selection triggers OnSeciliKalemChanged with null, which clears size and
        // option and resets the quantity to "1".
        SeciliKalem = null;
        Filtrele();
    }

    partial void OnAramaChanged(string value) => Filtrele();

    partial void OnSeciliKalemChanged(ZaiyatKalemi? value)
    {
        // Listeler seçimden önce yenilenir; yoksa açılır kutu yeni listede olmayan boyu/seçeneği geri çevirir.
        OnPropertyChanged(nameof(BoyListesi));
        OnPropertyChanged(nameof(SecenekListesi));
        SeciliBoy = value?.Boylar.FirstOrDefault();
        SeciliSecenek = value?.Secenekler.FirstOrDefault();
        // The starting quantity equals one Adim step, so Azalt cannot go below it.
        Miktar = value is { Hedef: ZaiyatHedefi.Hammadde, Birim: { } b } && b != Domain.Katalog.Birim.Adet ? "100" : "1";
    }

    #endregion
}
