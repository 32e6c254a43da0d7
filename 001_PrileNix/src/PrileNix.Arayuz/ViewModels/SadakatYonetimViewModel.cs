using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Sadakat modülü yönetimi — dört sekme: müşteriler, kurallar, rapor, personel.
/// Raporda ölçüler birbirinden ayrı: aktif müşteri, ciro payı, ödül maliyeti.
/// </summary>
public sealed partial class SadakatYonetimViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    /// <summary>
    /// All service work goes through this object: Calistir is used where a result comes back and
    /// Yurut where none does, with the service type given as the generic argument.
    /// </summary>
    private readonly IIslemci _islemci;
    /// <summary>
    /// SubeId is read from the session at the start of every load and save, so each call uses the
    /// branch current at that moment; KurallariKaydetAsync also writes Moduller back into it.
    /// </summary>
    private readonly Oturum _oturum;

    public string YonetimAnahtari => "Sadakat";
    public bool MusteriSekmesi => Sekme == "Musteri";
    public bool KuralSekmesi => Sekme == "Kural";
    public bool RaporSekmesi => Sekme == "Rapor";
    public bool PersonelSekmesi => Sekme == "Personel";

    /// <summary>
    /// The lists are cleared and refilled in place rather than replaced, so the view keeps binding
    /// to the same collection instances.
    /// </summary>
    public ObservableCollection<MusteriKarti> Musteriler { get; } = new();
    public ObservableCollection<KategoriKuralSatiri> Kategoriler { get; } = new();
    public ObservableCollection<EnCokHarcayan> EnCokHarcayanlar { get; } = new();

    /// <summary>
    /// Changing Sekme raises change notices for all four tab flags, and at most one of them is
    /// true; any other string leaves every tab hidden.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MusteriSekmesi),
        nameof(KuralSekmesi), nameof(RaporSekmesi), nameof(PersonelSekmesi))]
    private string _sekme = "Musteri";

    public ObservableCollection<PersonelNumarasi> PersonelNumaralari { get; } = new();
    [ObservableProperty] private string _personelAd = "";
    [ObservableProperty] private string _personelTelefon = "";
    [ObservableProperty] private string _personelMetni = "";

    [ObservableProperty] private string _arama = "";
    [ObservableProperty] private string _kayitMetni = "";

    // Yeni müşteri formu
    [ObservableProperty, NotifyPropertyChangedFor(nameof(YeniFormuKapali))] private bool _yeniFormu;
    [ObservableProperty] private string _yeniAd = "";
    [ObservableProperty] private string _yeniTelefon = "";
    [ObservableProperty] private bool _yeniKvkk;

    // Kurallar
    [ObservableProperty] private bool _aktif;
    /// <summary>
    /// Rule numbers are kept as text so the boxes accept any input; they are turned into numbers
    /// only when KurallariKaydetAsync runs.
    /// </summary>
    [ObservableProperty] private string _odulIcinDamga = "10";
    [ObservableProperty] private string _gecerlilikAy = "12";
    [ObservableProperty] private bool _odulUrunuDamga;
    [ObservableProperty] private string _bilgi = "";

    // Rapor
    [ObservableProperty] private string _aktifMusteriMetni = "0";
    [ObservableProperty] private string _ciroPayiMetni = "%0";
    [ObservableProperty] private string _verilenMetni = "0";
    [ObservableProperty] private string _kullanilanMetni = "0";
    [ObservableProperty] private string _bekleyenMetni = "0";
    [ObservableProperty] private string _odulMaliyetiMetni = "";

    /// <summary>
    /// The form flag's change notice also refreshes this inverse flag.
    /// </summary>
    public bool YeniFormuKapali => !YeniFormu;

    public SadakatYonetimViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    /// <summary>
    /// The four refreshes run one after another inside a single guarded call, so an exception in
    /// one skips every refresh after it.
    /// </summary>
    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        await MusterileriYenileAsync();
        await KurallariYenileAsync();
        await RaporuYenileAsync();
        await PersoneliYenileAsync();
    });

    private async Task PersoneliYenileAsync()
    {
        var liste = await _islemci.Calistir<PersonelNumaralariServisi,
            IReadOnlyList<PersonelNumarasi>>(s => s.ListeAsync());
        PersonelNumaralari.Clear();
        foreach (var p in liste)
        {
            PersonelNumaralari.Add(p);
        }
        // For example, three entries give "3 numara sadakat dışında."
        PersonelMetni = liste.Count == 0
            ? "Henüz personel numarası yok."
            : $"{liste.Count} numara sadakat dışında.";
    }

    [RelayCommand] private void PersonelSekmesiSec() => Sekme = "Personel";

    [RelayCommand]
    private Task PersonelEkleAsync() => GuvenliCalistirAsync(async () =>
    {
        // The entered values are copied into locals first, so the service call works with what was
        // typed now, not with the fields that are cleared afterwards.
        var ad = PersonelAd;
        var tel = PersonelTelefon;
        await _islemci.Calistir<PersonelNumaralariServisi, PersonelNumarasi>(
            s => s.EkleAsync(ad, tel));
        // The inputs are cleared only after the add succeeds; if it throws, the typed values stay
        // for correction.
        PersonelAd = "";
        PersonelTelefon = "";
        await PersoneliYenileAsync();
        await MusterileriYenileAsync();
    });

    [RelayCommand]
    private Task PersonelSilAsync(PersonelNumarasi? p) => GuvenliCalistirAsync(async () =>
    {
        // A command fired without a selected row does nothing.
        if (p is null)
        {
            return;
        }
        var tel = p.Telefon;
        await _islemci.Yurut<PersonelNumaralariServisi>(s => s.SilAsync(tel));
        await PersoneliYenileAsync();
        await MusterileriYenileAsync();
    });

    private async Task MusterileriYenileAsync()
    {
        var subeId = _oturum.SubeId;
        // The search text is passed to the service as a filter, so the count text shows only how
        // many customers matched.
        var ara = Arama;
        var liste = await _islemci.Calistir<SadakatServisi, IReadOnlyList<MusteriKarti>>(
            s => s.ListeAsync(subeId, ara));
        Musteriler.Clear();
        foreach (var m in liste)
        {
            Musteriler.Add(m);
        }
        KayitMetni = $"{liste.Count} müşteri";
    }

    private async Task KurallariYenileAsync()
    {
        var subeId = _oturum.SubeId;
        var ekran = await _islemci.Calistir<SadakatServisi, SadakatAyarEkrani>(
            s => s.AyarlariGetirAsync(subeId));
        Aktif = ekran.Aktif;
        // Numbers are turned into text for the editable fields; saving parses them back.
        OdulIcinDamga = ekran.OdulIcinDamga.ToString();
        GecerlilikAy = ekran.GecerlilikAy.ToString();
        OdulUrunuDamga = ekran.OdulUrunuDamga;

        Kategoriler.Clear();
        foreach (var k in ekran.Kategoriler)
        {
            // Each category is wrapped in an editable row; saving rebuilds SadakatKategoriSatiri
            // from the row's Id, Ad, Damga and OdulVerilir.
            Kategoriler.Add(new KategoriKuralSatiri(k));
        }
    }

    private async Task RaporuYenileAsync()
    {
        var subeId = _oturum.SubeId;
        var r = await _islemci.Calistir<SadakatServisi, SadakatRaporu>(s => s.RaporAsync(subeId));

        // Üç ayrı ölçü — tek "müşteri sayısı" tek başına yanıltıcı.
        AktifMusteriMetni = $"{r.AktifMusteri} / {r.ToplamMusteri}";
        // The "0" format rounds to a whole number, so 37.6 becomes "%38".
        CiroPayiMetni = $"%{r.CiroPayiYuzde:0}";
        VerilenMetni = r.VerilenOdul.ToString();
        KullanilanMetni = r.KullanilanOdul.ToString();
        BekleyenMetni = r.BekleyenOdul.ToString();
        OdulMaliyetiMetni = r.OdulMaliyeti.ToString();

        EnCokHarcayanlar.Clear();
        foreach (var h in r.EnCokHarcayanlar)
        {
            EnCokHarcayanlar.Add(h);
        }
    }

    [RelayCommand] private void MusteriSekmesiSec() => Sekme = "Musteri";
    [RelayCommand] private void KuralSekmesiSec() => Sekme = "Kural";
    [RelayCommand]
    private void RaporSekmesiSec()
    {
        Sekme = "Rapor";
        // Rapor her açılışta yenilenir — önbelleğe alınmaz.
        _ = GuvenliCalistirAsync(RaporuYenileAsync);
    }

    [RelayCommand] private void YeniMusteriAc()
    {
        // The fields are reset on every open so an earlier entry does not carry over, and consent
        // starts unticked.
        YeniAd = "";
        YeniTelefon = "";
        YeniKvkk = false;
        YeniFormu = true;
    }

    [RelayCommand] private void YeniMusteriVazgec() => YeniFormu = false;

    [RelayCommand]
    private Task YeniMusteriKaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        var ad = YeniAd;
        var tel = YeniTelefon;
        var kvkk = YeniKvkk;
        await _islemci.Calistir<SadakatServisi, MusteriKarti>(s => s.KayitAsync(subeId, ad, tel, kvkk));
        // The form closes only if the save did not throw; otherwise it stays open with the entered
        // values.
        YeniFormu = false;
        await MusterileriYenileAsync();
    });

    partial void OnAramaChanged(string value)
    {
        // Every change to the search text starts a fresh reload without awaiting it, so several
        // reloads can be running at the same time while typing.
        _ = GuvenliCalistirAsync(MusterileriYenileAsync);
    }

    [RelayCommand]
    private Task KurallariKaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Saving stops with a message if the stamp count is not an integer.
        if (!int.TryParse(OdulIcinDamga, out var damga))
        {
            throw new UygulamaHatasi("Damga sayısını rakamla yazın.");
        }
        // Saving stops with a message if the validity period in months is not an integer.
        if (!int.TryParse(GecerlilikAy, out var ay))
        {
            throw new UygulamaHatasi("Geçerlilik süresini ay olarak yazın.");
        }

        var kategoriler = new List<SadakatKategoriSatiri>();
        foreach (var k in Kategoriler)
        {
            // Every category row is checked before anything is sent. A value such as "-1" or "abc"
            // stops the save with the row's name in the message, and nothing is stored.
            if (!int.TryParse(k.Damga, out var damgaSayisi) || damgaSayisi < 0)
            {
                throw new UygulamaHatasi($"\"{k.Ad}\" için damga sayısını rakamla yazın.");
            }
            kategoriler.Add(new SadakatKategoriSatiri(k.Id, k.Ad, damgaSayisi, k.OdulVerilir));
        }

        // The settings object is built from the values on screen at this point, including the
        // active flag and the reward-product option.
        var ekran = new SadakatAyarEkrani(Aktif, damga, ay, OdulUrunuDamga, kategoriler);
        var subeId = _oturum.SubeId;
        await _islemci.Yurut<SadakatServisi>(s => s.AyarlariKaydetAsync(subeId, ekran));

        // Sekme görünürlüğü açılışta alınmıştır — yenilemezsek ekranda eski durum kalır.
        _oturum.Moduller = await _islemci.Calistir<AyarServisi, ModulAyarlari>(s => s.ModulleriGetirAsync(subeId));
        // This message is set only after the save call has returned without an error.
        Bilgi = "Kurallar kaydedildi.";
        // The rules are reloaded so the fields show what was stored, not what was typed.
        await KurallariYenileAsync();
    });
}
