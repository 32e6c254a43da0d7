/*
 * Runs a raw-material list screen together with its add/edit form. Loading and filtering both call
 * YenileAsync, which rebuilds the two category lists and then fetches the rows for the current
 * search text, category filter and passive flag. YeniAc and DuzenleAc fill the shared Form
 * properties and _duzenlenenId. KaydetAsync checks the number fields, sends one HammaddeGirdisi to
 * the service, closes the form and reloads the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Hammaddeler EKRANI: hammadde ve alış fiyatı listesi; filtre + arama; pasifleri gösterme işareti.
/// Her hammaddenin ALIŞ FİYATI burada elle girilir. Buradaki kategoriler HammaddeKategori listesinden
/// seçilir, boş geçilebilir.
/// </summary>
public sealed partial class HammaddeViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    /// <summary>
    /// This is null for a new record and holds the row's Id while editing. It is passed as the
    /// first value of HammaddeGirdisi on save.
    /// </summary>
    private Guid? _duzenlenenId;

    public HammaddeViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    public string YonetimAnahtari => "Hammaddeler";

    public ObservableCollection<HammaddeSatiri> Satirlar { get; } = new();
    public ObservableCollection<KategoriSecimi> FiltreKategorileri { get; } = new();
    public ObservableCollection<KategoriSecimi> FormKategorileri { get; } = new();
    public Birim[] Birimler { get; } = Enum.GetValues<Birim>();

    [ObservableProperty] private string _arama = "";
    [ObservableProperty] private KategoriSecimi? _filtreKategori;
    [ObservableProperty] private bool _pasifleriGoster;
    [ObservableProperty] private string _kayitMetni = "";

    [ObservableProperty] private bool _formAcik;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(YeniDegil))] private bool _yeniKayit;
    [ObservableProperty] private string _formBasligi = "";
    [ObservableProperty] private string _formAd = "";
    [ObservableProperty] private KategoriSecimi? _formKategori;
    [ObservableProperty] private Birim _formBirim;
    [ObservableProperty] private string _formAlis = "0";
    [ObservableProperty] private string _formKritik = "0";
    [ObservableProperty] private string _formBaslangic = "0";
    [ObservableProperty] private string _formMevcut = "";
    [ObservableProperty] private bool _formAktif = true;

    public bool YeniDegil => !YeniKayit;

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var kategoriler = await _islemci.Calistir<HammaddeKategoriServisi, IReadOnlyList<HammaddeKategoriSatiri>>(
            s => s.ListeAsync(subeId));
        var eskiFiltre = FiltreKategori?.Id;
        FiltreKategorileri.Clear();
        FormKategorileri.Clear();
        // Index 0 of each list carries a null Id. In the filter list it means no category limit,
        // and in the form list it means no category.
        FiltreKategorileri.Add(new KategoriSecimi(null, "Hepsi"));
        FormKategorileri.Add(new KategoriSecimi(null, "Kategorisiz"));
        foreach (var k in kategoriler)
        {
            var etiket = k.Aktif ? k.Ad : $"{k.Ad} (pasif)";
            FiltreKategorileri.Add(new KategoriSecimi(k.Id, etiket));
            FormKategorileri.Add(new KategoriSecimi(k.Id, etiket));
        }

        FiltreKategori = FiltreKategorileri.FirstOrDefault(k => k.Id == eskiFiltre) ?? FiltreKategorileri[0];

        // The values are copied into locals so the service lambda uses the values read at this
        // point.
        var ara = Arama;
        var filtre = FiltreKategori?.Id;
        var pasif = PasifleriGoster;
        var satirlar = await _islemci.Calistir<HammaddeServisi, IReadOnlyList<HammaddeSatiri>>(
            s => s.ListeAsync(subeId, ara, filtre, pasif));
        Satirlar.Clear();
        foreach (var h in satirlar) Satirlar.Add(h);

        KayitMetni = satirlar.Count == 0
            ? "Kayıt yok. \"Yeni hammadde\" ile ekleyin."
            : $"{satirlar.Count} kayıt gösteriliyor";
    }

    [RelayCommand]
    private Task FiltreleAsync() => GuvenliCalistirAsync(YenileAsync);

    [RelayCommand]
    private void YeniAc()
    {
        Hata = null;
        _duzenlenenId = null;
        YeniKayit = true;
        FormBasligi = "Yeni hammadde";
        FormAd = "";
        // This picks "Kategorisiz" once YenileAsync has filled the list. Before that, the list is
        // empty and the result is null.
        FormKategori = FormKategorileri.FirstOrDefault();
        FormBirim = Birim.Adet;
        FormAlis = "0";
        FormKritik = "0";
        FormBaslangic = "0";
        FormMevcut = "";
        FormAktif = true;
        FormAcik = true;
    }

    [RelayCommand]
    private void DuzenleAc(HammaddeSatiri h)
    {
        Hata = null;
        _duzenlenenId = h.Id;
        YeniKayit = false;
        FormBasligi = "Hammadde düzenle";
        FormAd = h.Ad;
        // A row whose category is missing from the list opens with "Kategorisiz".
        FormKategori = FormKategorileri.FirstOrDefault(k => k.Id == h.KategoriId) ?? FormKategorileri.FirstOrDefault();
        FormBirim = h.Birim;
        // The "0.##" format keeps up to two decimals and drops trailing zeros, so 12.50 becomes
        // "12.5" and 3.00 becomes "3".
        FormAlis = h.AlisFiyati.Tutar.ToString("0.##");
        FormKritik = h.KritikSeviye.ToString("0.##");
        // The starting quantity is only read for new records, so editing always shows "0".
        FormBaslangic = "0";
        FormMevcut = h.MiktarMetni;
        FormAktif = h.Aktif;
        FormAcik = true;
    }

    [RelayCommand]
    private void Vazgec()
    {
        FormAcik = false;
        Hata = null;
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // A failed parse or a negative value throws before the service call. The form stays open
        // with its values.
        if (!TutarOku(FormAlis, out var alis) || alis < 0)
            throw new Application.Ortak.UygulamaHatasi("Alış fiyatını sayı olarak yazın.");
        if (!TutarOku(FormKritik, out var kritik) || kritik < 0)
            throw new Application.Ortak.UygulamaHatasi("Kritik stok seviyesini sayı olarak yazın.");

        // For edits the && stops before TutarOku runs, so baslangic stays 0 and FormBaslangic is
        // ignored.
        decimal baslangic = 0;
        if (YeniKayit && (!TutarOku(FormBaslangic, out baslangic) || baslangic < 0))
            throw new Application.Ortak.UygulamaHatasi("Başlangıç miktarını sayı olarak yazın.");

        var subeId = _oturum.SubeId;
        var girdi = new HammaddeGirdisi(_duzenlenenId, FormAd, FormKategori?.Id, FormBirim, Para.TL(alis),
            kritik, baslangic, FormAktif);
        await _islemci.Calistir<HammaddeServisi, Guid>(s => s.KaydetAsync(subeId, girdi));
        // The form closes only after the service call returns without an error. The reload then
        // shows the saved row under the current filter.
        FormAcik = false;
        await YenileAsync();
    });
}
