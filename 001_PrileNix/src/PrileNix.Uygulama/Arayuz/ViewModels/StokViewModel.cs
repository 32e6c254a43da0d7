/*
 * Drives the stock screen: it loads the branch's stock summaries, shows them as rows filtered by a
 * search text, collects counted quantities typed into the rows, and adds new items. YenileAsync
 * fetches the list into _tumu and calls Filtrele, which rebuilds Satirlar and carries typed counts
 * across rebuilds through _sayilanlar. Saving a count sends the non-empty row values to the
 * service, fills Sonuclar, clears the typed values and reloads. Permission flags read from the
 * session user decide which columns take width and whether counting or adding is allowed. Commands
 * run inside GuvenliCalistirAsync and report bad input by throwing UygulamaHatasi.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Tablodaki bir satır. Sayılan miktarı yazı olarak tutar, boşsa değişmez.</summary>
public sealed partial class StokSatiri(StokOzeti stok) : ObservableObject
{
    /// <summary>Tabloda görüntülenen malzeme özeti.</summary>
    public StokOzeti Stok { get; } = stok;

    /// <summary>
    /// Bound as free text, so invalid input is only rejected when the count is saved.
    /// </summary>
    [ObservableProperty]
    private string _sayilan = "";
}

/// <summary>Stok ekranında satırlar, sayım listesi, sonuç ve yeni malzeme eklemesi.</summary>
public sealed partial class StokViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;
    private readonly EkranYoneticisi _ekran = ekran;

    /// <summary>
    /// Full unfiltered list from the last load; Filtrele always builds rows from this, not from
    /// Satirlar.
    /// </summary>
    private List<StokOzeti> _tumu = [];

    /// <summary>Yazılmış sayımlar; aramada gizlenen satırlarınki de korunur.</summary>
    private readonly Dictionary<Guid, string> _sayilanlar = [];

    public string YonetimAnahtari => "Stok";
    /// <summary>
    /// With no signed-in user each flag is false, so the column collapses and the commands refuse.
    /// </summary>
    public bool MevcutGorunur => _oturum.Kullanici?.YetkiliMi(EkranYetkisi.AnlikStokGor) ?? false;
    public bool AlisGorunur => _oturum.Kullanici?.YetkiliMi(EkranYetkisi.KarMaliyetGor) ?? false;
    public bool SayimYetkisi => _oturum.Kullanici?.YetkiliMi(EkranYetkisi.StokSayim) ?? false;
    public bool YonetYetkisi => _oturum.Kullanici?.YetkiliMi(EkranYetkisi.StokYonet) ?? false;

    // Yetki yoksa sütun hiç yer kaplamaz; aksi halde sabit genişlikte kalır.
    public System.Windows.GridLength MevcutGenislik => MevcutGorunur ? new(130) : new(0);
    public System.Windows.GridLength AlisGenislik => AlisGorunur ? new(110) : new(0);
    public System.Windows.GridLength SayimGenislik => SayimYetkisi ? new(170) : new(0);

    public string Aciklama => SayimYetkisi
          ? "Rafta saydığınız miktarı her malzemenin kutusuna yazın, sonra Sayımı kaydet'e basın. Boş bıraktığınız malzeme değişmez."
          : "Malzeme listesi.";

    /// <summary>Tablo satırları — stok özetlerini sayım için zenginleştirilmiş halde tutar.</summary>
    public ObservableCollection<StokSatiri> Satirlar { get; } = [];

    /// <summary>Sayımın sonuç özeti: kaç malzeme tuttu, eksik var mı, fazla var mı.</summary>
    public ObservableCollection<SayimSonucu> Sonuclar { get; } = [];

    /// <summary>Sonuç şeridinin üst yazısı.</summary>
    public string SonucOzeti => $"{Sonuclar.Count} malzeme sayıldı · {Sonuclar.Count(s => s.Tutuyor)} tuttu · {Sonuclar.Count(s => s.Eksik)} eksik · {Sonuclar.Count(s => s.Fark > 0)} fazla";

    /// <summary>
    /// Toggling the strip also re-announces the summary text so it is current when shown.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SonucOzeti))]
    private bool _sonucAcik;

    /// <summary>Yeni malzeme için birim seçimi.</summary>
    public Birim[] Birimler { get; } = Enum.GetValues<Birim>();

    [ObservableProperty]
    private string _bilgi = "";

    [ObservableProperty]
    private string _ara = "";

    [ObservableProperty]
    private string _yeniAd = "";

    [ObservableProperty]
    private Birim _yeniBirim;

    [ObservableProperty]
    private string _yeniMiktar = "0";

    [ObservableProperty]
    private string _yeniKritik = "0";

    [ObservableProperty]
    private string _yeniAlisFiyati = "0";

    /// <summary>Stok listesini veritabanından çekip tabloyu yeniler.</summary>
    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    /// <summary>Veritabanından stoklar çekilip tablo yeniden doldurulur.</summary>
    private async Task YenileAsync()
    {
        // Loads only the stock of the session's branch.
        var stoklar = await _islemci.Calistir<StokYonetimServisi, IReadOnlyList<StokOzeti>>(s => s.ListeAsync(_oturum.SubeId));
        _tumu = [.. stoklar];
        Filtrele();
    }

    /// <summary>Arama kutusundaki ada göre filtreler; elde zaten yazılmış sayımları korur.</summary>
    private void Filtrele()
    {
        // Typed values are copied out before clearing, so a search that hides a row and later
        // shows it again keeps its count.
        foreach (var s in Satirlar)
            _sayilanlar[s.Stok.Id] = s.Sayilan;
        Satirlar.Clear();

        // Null-safe and trimmed; for example "  un " becomes "un", which matches "Un" because the
        // comparison ignores case under the current culture, and an empty query keeps every row.
        var q = (Ara ?? "").Trim();
        foreach (var s in _tumu.Where(s => q.Length == 0 || s.Ad.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
        {
            // A row with no saved count starts empty.
            Satirlar.Add(new StokSatiri(s) { Sayilan = _sayilanlar.GetValueOrDefault(s.Id, "") });
        }
    }

    /// <summary>Yazılmış sayımları işler ve sonuç özetini gösterir.</summary>
    [RelayCommand]
    private Task SayimiKaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (!SayimYetkisi)
        {
            throw new UygulamaHatasi("Stok sayımı için yetkiniz yok.");
        }

        var girdiler = new List<SayimGirdisi>();
        // Only rows currently in Satirlar are read, so counts kept for rows hidden by the search
        // are not sent; blank rows are skipped and so leave that item unchanged.
        foreach (var satir in Satirlar.Where(s => !string.IsNullOrWhiteSpace(s.Sayilan)))
        {
            // Any unparsable or negative entry, such as "-3", aborts the whole save before the
            // service is called, so nothing is partly recorded.
            if (!TutarOku(satir.Sayilan, out var miktar) || miktar < 0)
            {
                throw new UygulamaHatasi(satir.Stok.Ad + " için sayılan miktarı sayı olarak yazın.");
            }
            girdiler.Add(new SayimGirdisi(satir.Stok.Id, miktar));
        }

        // May be null when no user is signed in; it is passed on as it is.
        var kisi = _oturum.Kullanici?.Ad;
        var sonuclar = await _islemci.Calistir<StokServisi, IReadOnlyList<SayimSonucu>>(
            s => s.TopluSayimAsync(girdiler, kisi));

        Sonuclar.Clear();
        foreach (var sonuc in sonuclar)
        {
            Sonuclar.Add(sonuc);
        }
        // Emptied after a successful save; the following Filtrele copies these empty values into
        // _sayilanlar as well.
        foreach (var satir in Satirlar)
        {
            satir.Sayilan = "";
        }
        SonucAcik = true;
        // Needed because SonucAcik may already be true, in which case its setter raises no change
        // and the summary would stay stale.
        OnPropertyChanged(nameof(SonucOzeti));
        // Reloads so the rows show the quantities after the count.
        await YenileAsync();
    });

    /// <summary>Sonuç şeridini kapatır.</summary>
    [RelayCommand]
    private void SonucuKapat() => SonucAcik = false;

    [RelayCommand]
    private Task EkleAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (!YonetYetkisi)
        {
            throw new UygulamaHatasi("Stok kalemi eklemek için yetkiniz yok.");
        }
        // All three numbers must parse before anything is sent; the name itself is not checked
        // here.
        if (!TutarOku(YeniMiktar, out var miktar))
        {
            throw new UygulamaHatasi("Başlangıç miktarını sayı olarak yazın.");
        }
        if (!TutarOku(YeniKritik, out var kritik))
        {
            throw new UygulamaHatasi("Kritik seviyeyi sayı olarak yazın.");
        }
        if (!TutarOku(YeniAlisFiyati, out var alis))
        {
            throw new UygulamaHatasi("Alış fiyatını sayı olarak yazın.");
        }

        // Read into locals so the lambda uses the values as they were when the command started.
        var ad = YeniAd;
        var birim = YeniBirim;
        await _islemci.Calistir<StokYonetimServisi, Guid>(
            s => s.EkleAsync(_oturum.SubeId, ad, birim, miktar, kritik, Para.TL(alis)));

        Bilgi = ad.Trim() + " eklendi.";
        YeniAd = "";
        YeniMiktar = "0";
        YeniKritik = "0";
        YeniAlisFiyati = "0";
        // Reloads so the new item appears, subject to the current search text.
        await YenileAsync();
    });

    [RelayCommand]
    private void FaturaGir() => _ekran.Git<FaturaViewModel>();

    [RelayCommand]
    private void Geri() => _ekran.AcilisaGit();

    /// <summary>
    /// Every edit of the search text rebuilds the rows at once.
    /// </summary>
    partial void OnAraChanged(string value) => Filtrele();
}
