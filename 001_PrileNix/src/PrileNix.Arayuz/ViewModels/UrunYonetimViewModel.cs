/*
 * Drives a product add/edit screen for the session's branch. It loads categories, stock items,
 * products, the business's size names and extras, then lets the user build one product with sizes,
 * options, per-variant recipes, extras and a photo. All recipe rows live in _tumRecete, each
 * tagged with a size/option pair. VaryantlariYenile turns the current Boylar and Secenekler into
 * the Varyantlar list, and selecting a variant copies only its rows into Recete. Picking a product
 * in SeciliUrun fills the whole form from that record. KaydetAsync validates the form, sends a
 * UrunKaydi, reloads every list and reselects the saved product, which refills the form from the
 * stored data.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Ürünü ekle / düzenle. Ürünün reçetesi malzeme → miktar satırlarından oluşur.
/// </summary>
public sealed partial class UrunYonetimViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    /// <summary>
    /// Each service call in this class goes through Calistir, typed by the service class and the
    /// result type it returns.
    /// </summary>
    private readonly IIslemci _islemci;
    /// <summary>
    /// Supplies the SubeId passed to every branch-scoped load and save below.
    /// </summary>
    private readonly Oturum _oturum;
    /// <summary>
    /// Used only by Geri to leave the screen.
    /// </summary>
    private readonly EkranYoneticisi _ekran;

    public string YonetimAnahtari => "Urun";

    public ObservableCollection<UrunKaydi> Urunler { get; } = new();
    public ObservableCollection<KategoriOzeti> Kategoriler { get; } = new();
    public ObservableCollection<StokOzeti> Stoklar { get; } = new();
    /// <summary>
    /// Size rows of the form; a row whose Secenek is null is valid for every option. The
    /// constructor hooks this collection so that any change refreshes FiyatGorunur, BoyVar and the
    /// size groups.
    /// </summary>
    public ObservableCollection<BoySatirModeli> Boylar { get; } = new();
    public ObservableCollection<SecenekSatirModeli> Secenekler { get; } = new();

    /// <summary>
    /// Tüm reçete ezberde duruyor. Ekranda yalnızca seçili varyantın satırları
    /// gösterilir; böylece bir boydaki değişiklik diğerlerine sızmaz.
    /// </summary>
    private readonly List<ReceteSatirModeli> _tumRecete = new();
    /// <summary>
    /// Rebuilt only by VaryantlariYenile. The first entry is the shared recipe (no size, no
    /// option), then the live size/option pairs, then pairs kept only because recipe rows still
    /// point at them.
    /// </summary>
    public ObservableCollection<VaryantModeli> Varyantlar { get; } = new();
    /// <summary>
    /// Holds the same row objects as _tumRecete, not copies, so editing a row in the grid changes
    /// the stored recipe directly.
    /// </summary>
    public ObservableCollection<ReceteSatirModeli> Recete { get; } = new();

    /// <summary>
    /// Seçili varyant. Değiştiğinde ekrandaki reçete o varyantın satırlarıyla yenilenir.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VaryantSecili), nameof(KopyalanabilirMi),
        nameof(ReceteBasligi), nameof(SeciliEski))]
    private VaryantModeli? _seciliVaryant;

    /// <summary>
    /// For each option, adds one variant for every size tied to that option or to all options; an
    /// option with no usable size gets one variant of its own. Example: options A and B, size S for
    /// all and M only for A give (shared), (S,A), (M,A), (S,B). Without options, each size is its
    /// own variant.
    /// </summary>
    private void VaryantlariYenile()
    {
        var onceki = SeciliVaryant;
        var sıra = new List<(BoySatirModeli? Boy, SecenekSatirModeli? S)> {(null, null)}; // Ortak reçete
        var eski = new List<(BoySatirModeli? Boy, SecenekSatirModeli? S)>();

        if (Secenekler.Count > 0)
        {
            foreach (var s in Secenekler)
            {
                var gecerli = Boylar.Where(b => b.Secenek is null || b.Secenek == s).ToList();
                if (gecerli.Count == 0) sıra.Add((null, s));
                else foreach (var b in gecerli) sıra.Add((b, s));
            }
        }
        else
        {
            // Seçeneksiz ürünlerde ayrım boya göredir.
            foreach (var b in Boylar) sıra.Add((b, null));
        }

        // A recipe row whose pair is no longer produced above becomes an "old" variant, listed
        // once per pair, so its rows stay visible and can be deleted. Example: a loaded row tagged
        // with option A but no size, while A now has sizes.
        foreach (var satirGarantisi in _tumRecete)
        {
            if (sıra.Contains((satirGarantisi.Boy, satirGarantisi.Secenek))) continue;
            if (eski.Contains((satirGarantisi.Boy, satirGarantisi.Secenek))) continue;
            eski.Add((satirGarantisi.Boy, satirGarantisi.Secenek));
        }

        Varyantlar.Clear();
        foreach (var (b, s) in sıra) Varyantlar.Add(new VaryantModeli(b, s));
        foreach (var (b, s) in eski) Varyantlar.Add(new VaryantModeli(b, s, eski: true));

        // Restores the previous pair when it still exists. Otherwise it picks the first non-old
        // variant after the shared one, falling back to the shared recipe. The setter then refills
        // Recete through OnSeciliVaryantChanged.
        SeciliVaryant = (onceki is null ? null : Varyantlar.FirstOrDefault(v => v.Ayni(onceki.Boy, onceki.Secenek)))
            ?? Varyantlar.Skip(1).FirstOrDefault(v => !v.Eski) ?? Varyantlar.FirstOrDefault();
        // Raised here as well because KopyalanabilirMi also depends on Varyantlar.Count, which can
        // change while the selected pair stays the same.
        OnPropertyChanged(nameof(KopyalanabilirMi));
        OnPropertyChanged(nameof(ReceteBasligi));
    }

    [ObservableProperty] private string _ad = "";
    [ObservableProperty] private string _fiyat = "";
    [ObservableProperty] private bool _aktif = true;
    [ObservableProperty] private KategoriOzeti? _seciliKategori;
    [ObservableProperty] private string _yeniKategoriAdi = "";
    [ObservableProperty] private string _bilgi = "";
    [ObservableProperty] private string _formBasligi = "Yeni ürün";
    /// <summary>
    /// Null while creating a new product. It is passed as the record id on save and set from the
    /// chosen product when editing.
    /// </summary>
    private Guid? _duzenlenenId;

    /// <summary>
    /// The single price field matters only without sizes; KaydetAsync parses Fiyat only when no
    /// size row survives its filter.
    /// </summary>
    public bool FiyatGorunur => Boylar.Count == 0;
    public bool BoyVar => Boylar.Count > 0;
    public bool VaryantSecili => SeciliVaryant is not null;
    public bool SeciliEski => SeciliVaryant?.Eski ?? false;
    /// <summary>
    /// More than two variants means there is the shared one, the source and at least one target.
    /// Example: shared, S, M gives 3, so S can be copied to M.
    /// </summary>
    public bool KopyalanabilirMi => SeciliVaryant is { Ortak: false, Eski: false } && Varyantlar.Count > 2;
    public string ReceteBasligi => SeciliVaryant is null ? "Reçete" : "Reçete: " + SeciliVaryant.Ad;

    /// <summary>
    /// İşletmenin kendi boyları — Ayarlar sayfasında topluca düzenlenir.
    /// Ürünlerde serbest metin yazmak yerine buradan seçilirler.
    /// </summary>
    public ObservableCollection<IsletmeBoyu> IsletmeBoylari { get; } = new();

    /// <summary>Ekran seçeneklere göre gruplanır: Kitle ve/veya Boy.</summary>
    public ObservableCollection<BoyGrubu> BoyGruplari { get; } = new();

    /// <summary>İşletmenin tanımladığı ekstralar — üründe hangilerinin kullanılacağı seçilir.</summary>
    public ObservableCollection<EkstraGrubuSecimi> EkstraGruplari { get; } = new();
    /// <summary>
    /// EkstraGruplari groups these same objects, so toggling in a group changes what KaydetAsync
    /// reads from this flat list.
    /// </summary>
    private readonly List<EkstraSecimi> _ekstraSecimleri = new();
    public bool EkstraTanimliMi => _ekstraSecimleri.Count > 0;
    public bool IsletmeBoyuVar => IsletmeBoylari.Count > 0;
    public string IsletmeBoyMetni => IsletmeBoylari.Count == 0 ? "—" : string.Join(", ", IsletmeBoylari.Select(b => b.Ad));
    /// <summary>
    /// Switches the UI into editing the business size list as one text; BoyListesiMetni holds the
    /// text being edited.
    /// </summary>
    [ObservableProperty] private bool _boyListesiDuzenleniyor;
    [ObservableProperty] private string _boyListesiMetni = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FotografVarMi))]
    private string? _fotograf;
    public bool FotografVarMi => !string.IsNullOrWhiteSpace(Fotograf);

    public UrunYonetimViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
        // Size changes affect price visibility and the size chips; option changes affect only the
        // grouping.
        Boylar.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(FiyatGorunur)); OnPropertyChanged(nameof(BoyVar)); BoyGruplariniYenile(); };
        Secenekler.CollectionChanged += (_, _) => BoyGruplariniYenile();
    }

    /// <summary>
    /// Loading runs through the base class's GuvenliCalistirAsync.
    /// </summary>
    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    /// <summary>
    /// Awaits each list in turn and fills the bound collections only after all calls return.
    /// </summary>
    private async Task YenileAsync()
    {
        var kategoriler = await _islemci.Calistir<KatalogServisi, IReadOnlyList<KategoriOzeti>>(s =>
            s.KategorilerAsync(_oturum.SubeId));
        var stoklar = await _islemci.Calistir<StokYonetimServisi, IReadOnlyList<StokOzeti>>(s =>
            s.ListeAsync(_oturum.SubeId));
        var urunler = await _islemci.Calistir<KatalogYonetimServisi, IReadOnlyList<UrunKaydi>>(s =>
            s.TumUrunlerAsync(_oturum.SubeId));
        var boylar = await _islemci.Calistir<AyarServisi, IReadOnlyList<string>>(s =>
            s.BoyAdlariAsync(_oturum.SubeId));
        // This also rebuilds the size groups, so each chip reflects the new business size list.
        IsletmeBoylariniDoldur(boylar);
        var ekstralar = await _islemci.Calistir<KatalogServisi, IReadOnlyList<EkstraOzeti>>(s => s.EkstralarAsync());
        // Düzenlenen ürünün ekstra seçimi yenilemede korunur.
        var seciliEkstralar = _ekstraSecimleri.Where(e => e.Secili).Select(e => e.Ekstra.Id).ToHashSet();
        _ekstraSecimleri.Clear();
        _ekstraSecimleri.AddRange(ekstralar.Select(e => new EkstraSecimi(e) { Secili = seciliEkstralar.Contains(e.Id) }));
        EkstraGruplari.Clear();
        // Extras with a blank group name are collected under "Diğer".
        foreach (var grup in _ekstraSecimleri.GroupBy(e => string.IsNullOrWhiteSpace(e.Ekstra.GrupAdi) ? "Diğer" : e.Ekstra.GrupAdi!))
            EkstraGruplari.Add(new EkstraGrubuSecimi(grup.Key, grup.ToList()));
        OnPropertyChanged(nameof(EkstraTanimliMi));

        Kategoriler.Clear();
        foreach (var k in kategoriler) Kategoriler.Add(k);
        Stoklar.Clear();
        foreach (var s in stoklar) Stoklar.Add(s);
        Urunler.Clear();
        foreach (var u in urunler) Urunler.Add(u);
    }

    /// <summary>
    /// Returns an empty string for an id that is not among the loaded categories.
    /// </summary>
    public string KategoriAdi(Guid id)
        => Kategoriler.FirstOrDefault(k => k.Id == id)?.Ad ?? "";

    [RelayCommand]
    private void YeniUrun()
    {
        // Setting SeciliUrun to null triggers no form load (OnSeciliUrunChanged returns on null),
        // so every field is reset by hand below.
        SeciliUrun = null;
        _duzenlenenId = null;
        FormBasligi = "Yeni ürün";
        Ad = "";
        Fiyat = "";
        Aktif = true;
        Fotograf = null;
        SeciliKategori = Kategoriler.FirstOrDefault();
        Boylar.Clear();
        Secenekler.Clear();
        foreach (var e in _ekstraSecimleri) e.Secili = false;
        _tumRecete.Clear();
        // Clearing the selection first makes VaryantlariYenile fall back to the shared recipe, the
        // only variant left.
        SeciliVaryant = null;
        VaryantlariYenile();
        Bilgi = "";
        Hata = null;
    }

    [RelayCommand]
    private void BoyEkle(BoyGrubu? grup)
    {
        // A null group, or a group with no option, creates a size that is valid for all options.
        Boylar.Add(new BoySatirModeli { Secenek = grup?.Secenek });
        VaryantlariYenile();
    }

    [RelayCommand]
    private void BoySil(BoySatirModeli satir)
    {
        Boylar.Remove(satir);
        // Recipe rows are tied to the size object by reference and are dropped together with it.
        _tumRecete.RemoveAll(r => r.Boy == satir);
        VaryantlariYenile();
    }

    [RelayCommand]
    private void BoyAcKapat(BoyCipi cip)
    {
        var grup = cip.Grup;
        // A chip is on when its group already has a size whose trimmed name equals the chip name,
        // ignoring case. Clicking it again removes that size and its recipe rows.
        var mevcut = Boylar.FirstOrDefault(b => b.Secenek == grup.Secenek
            && string.Equals(b.Ad?.Trim(), cip.Ad, StringComparison.CurrentCultureIgnoreCase));
        if (mevcut is not null)
        {
            // Her varyantın fiyatı kendi satırında; başka boylarınki aynen duruyor.
            Boylar.Remove(mevcut);
            _tumRecete.RemoveAll(r => r.Boy == mevcut);
        }
        else
        {
            // İşletmenin boy sıralamasını koru: yeni boy, aynı gruptaki satırlardan
            // listede kendisinden sonra gelen ilkinin önüne girer; sonda kalmaz.
            int ibSırası = IsletmeBoylari.ToList().FindIndex(x => x.Ad == cip.Ad);
            int hedefDizin = Boylar.Count;
            for (int i = 0; i < Boylar.Count; i++)
            {
                if (Boylar[i].Secenek != grup.Secenek) continue;
                int bendiSırası = IsletmeBoylari.ToList().FindIndex(x => string.Equals(x.Ad, Boylar[i].Ad?.Trim(), StringComparison.CurrentCultureIgnoreCase));
                if (bendiSırası > ibSırası) { hedefDizin = i; break; }
            }
            var yeni = new BoySatirModeli { Ad = cip.Ad, Secenek = grup.Secenek };
            // The first size added inherits the single price already typed, so switching to sizes
            // keeps the entered price.
            if (Boylar.Count == 0 && !string.IsNullOrWhiteSpace(Fiyat)) yeni.Fiyat = Fiyat;
            Boylar.Insert(hedefDizin, yeni);
        }
        VaryantlariYenile();
    }

    /// <summary>
    /// Her seçenek kendi boy alanına sahip olur. Boy, seçenekten bağımsız
    /// satılıyorsa "Bütün seçeneklerde geçerli boylar" altına gider.
    /// </summary>
    private void BoyGruplariniYenile()
    {
        // Groups and chips are recreated on every call, so each chip's Secili flag is recomputed
        // from the current sizes.
        BoyGruplari.Clear();
        var gruplar = new List<BoyGrubu>();
        if (Secenekler.Count == 0)
        {
            gruplar.Add(new BoyGrubu(null, null));
        }
        else
        {
            foreach (var s in Secenekler) gruplar.Add(new BoyGrubu(s, null));
            // With options, the all-options group appears only when some size actually has no
            // option.
            if (Boylar.Any(b => b.Secenek is null)) gruplar.Add(new BoyGrubu(null, "Bütün seçeneklerde geçerli boylar"));
        }
        foreach (var g in gruplar)
        {
            foreach (var b in Boylar.Where(b => b.Secenek == g.Secenek)) g.Boylar.Add(b);
            // Every group offers one chip per business size, marked when the group already
            // contains that name.
            foreach (var ib in IsletmeBoylari) g.Cipler.Add(new BoyCipi(ib.Ad, g) { Secili = g.Boylar.Any(x => string.Equals(x.Ad?.Trim(), ib.Ad, StringComparison.CurrentCultureIgnoreCase)) });
            BoyGruplari.Add(g);
        }
    }

    [RelayCommand]
    private void EkstraAcKapat(EkstraSecimi e) => e.Secili = !e.Secili;

    [RelayCommand]
    private void EkstraGrubuAcKapat(EkstraGrubuSecimi g)
    {
        // If every extra in the group is on, all are turned off; otherwise all are turned on. An
        // empty group counts as all on.
        var tumSecili = g.Ekstralar.All(e => e.Secili);
        foreach (var e in g.Ekstralar) e.Secili = !tumSecili;
    }
    [RelayCommand]
    private void BoyListesiniDuzenle()
    {
        BoyListesiMetni = string.Join(", ", IsletmeBoylari.Select(b => b.Ad));
        BoyListesiDuzenleniyor = true;
    }

    [RelayCommand]
    private void BoyListesiVazgec() => BoyListesiDuzenleniyor = false;

    [RelayCommand]
    private Task BoyListesiniKaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Splits on commas, semicolons and line breaks and trims each name. The list the service
        // returns, not this input, is what fills IsletmeBoylari.
        var adlar = (BoyListesiMetni ?? "")
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).ToList();
        var temiz = await _islemci.Calistir<AyarServisi, IReadOnlyList<string>>(s =>
            s.BoyAdlariKaydetAsync(_oturum.SubeId, adlar));
        IsletmeBoylariniDoldur(temiz);
        BoyListesiDuzenleniyor = false;
        Bilgi = "Boy listesi kaydedildi. Ürünlere tek tıkla ekleyebilirsiniz.";
    });

    /// <summary>
    /// Replaces the business sizes, then rebuilds the chips and refreshes the text and visibility
    /// properties that read this list.
    /// </summary>
    private void IsletmeBoylariniDoldur(IEnumerable<string> adlar)
    {
        IsletmeBoylari.Clear();
        foreach (var ad in adlar) IsletmeBoylari.Add(new IsletmeBoyu(ad));
        BoyGruplariniYenile();
        OnPropertyChanged(nameof(IsletmeBoyuVar));
        OnPropertyChanged(nameof(IsletmeBoyMetni));
    }

    [RelayCommand]
    private void EskiReceteyiSil()
    {
        // Works only on an old variant. It removes every row of that pair from memory; the change
        // is stored only on save.
        if (SeciliVaryant is not { Eski: true } v) return;
        _tumRecete.RemoveAll(r => v.Ayni(r.Boy, r.Secenek));
        // Cleared first so the refreshed list selects a live variant instead of the removed pair.
        SeciliVaryant = null;
        VaryantlariYenile();
        Bilgi = "Eski reçete silindi. Kalıcı olması için Kaydet'e basın.";
    }

    [RelayCommand]
    private void SecenekEkle()
    {
        // A new blank option immediately yields variants for the sizes valid for all options, or
        // one variant of its own.
        Secenekler.Add(new SecenekSatirModeli());
        VaryantlariYenile();
    }

    [RelayCommand]
    private void SecenekSil(SecenekSatirModeli satir)
    {
        // ToList takes a snapshot because Boylar changes inside the loop. Each size tied to the
        // option goes, with its recipe rows.
        foreach (var b in Boylar.Where(b => b.Secenek == satir).ToList())
        {
            Boylar.Remove(b);
            _tumRecete.RemoveAll(r => r.Boy == b);
        }
        Secenekler.Remove(satir);
        // Catches rows still tagged with the option but on a size valid for all options or on no
        // size.
        _tumRecete.RemoveAll(r => r.Secenek == satir);
        VaryantlariYenile();
    }

    [RelayCommand]
    private void ReceteEkle()
    {
        // The new row carries the selected variant's pair, so it belongs in both the stored list
        // and the visible one.
        if (SeciliVaryant is null) return;
        var satir = new ReceteSatirModeli { Boy = SeciliVaryant.Boy, Secenek = SeciliVaryant.Secenek };
        _tumRecete.Add(satir);
        Recete.Add(satir);
    }

    [RelayCommand]
    private void ReceteSil(ReceteSatirModeli satir)
    {
        _tumRecete.Remove(satir);
        Recete.Remove(satir);
    }

    /// <summary>
    /// Seçili varyantın reçetesi (alternatifleriyle birlikte) ortak reçete
    /// dışındaki diğer tüm varyantlara kopyalanır; onların mevcut satırları silinir.
    /// </summary>
    [RelayCommand]
    private void ReceteyiDigerlerineKopyala()
    {
        Hata = null;
        Bilgi = "";
        // The shared recipe cannot be a source. Targets are all other non-shared variants, old
        // ones included, and each target's rows are replaced entirely.
        if (SeciliVaryant is not { Ortak: false } kaynak) return;
        var kopyalanacak = _tumRecete.Where(r => kaynak.Ayni(r.Boy, r.Secenek)).ToList();
        foreach (var hedef in Varyantlar.Where(v => !v.Ortak && v != kaynak))
        {
            _tumRecete.RemoveAll(r => hedef.Ayni(r.Boy, r.Secenek));
            foreach (var satir in kopyalanacak)
            {
                var yeni = new ReceteSatirModeli
                {
                    Boy = hedef.Boy, Secenek = hedef.Secenek,
                    Stok = satir.Stok, Miktar = satir.Miktar,
                };
                // New rows get fresh objects, but the alternative stock items are the same
                // references as in the source.
                foreach (var alt in satir.Alternatifler) yeni.Alternatifler.Add(alt);
                _tumRecete.Add(yeni);
            }
        }
        Bilgi = $"{kaynak.Ad} reçetesi diğer varyantlara kopyalandı. " +
            "Farklı olanları tek tek düzeltin, sonra Kaydet'e basın.";
    }

    [RelayCommand]
    private Task KategoriEkleAsync() => GuvenliCalistirAsync(async () =>
    {
        // After adding, everything is reloaded; an existing category choice is kept and only an
        // empty one falls back to the first category.
        await _islemci.Calistir<KatalogYonetimServisi, Guid>(s =>
            s.KategoriEkleAsync(_oturum.SubeId, YeniKategoriAdi));
        YeniKategoriAdi = "";
        await YenileAsync();
        SeciliKategori ??= Kategoriler.FirstOrDefault();
        Bilgi = "Kategori eklendi.";
    });

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (SeciliKategori is null)
            throw new UygulamaHatasi("Kategori seçin. Kategori yoksa önce aşağıdan ekleyin.");

        var boylar = new List<BoyGirdisi>();
        // Size rows with neither a name nor a price are ignored; any other incomplete row stops
        // the save with a message.
        foreach (var b in Boylar.Where(b => !string.IsNullOrWhiteSpace(b.Ad) || !string.IsNullOrWhiteSpace(b.Fiyat)))
        {
            if (string.IsNullOrWhiteSpace(b.Ad))
                throw new UygulamaHatasi("Her boyun adını yazın.");
            // A price that fails TutarOku or is negative is rejected; zero is allowed.
            if (!TutarOku(b.Fiyat, out var f) || f < 0)
                throw new UygulamaHatasi($"{b.Ad} boyunun fiyatını sayı olarak yazın.");
            if (b.Secenek is not null && string.IsNullOrWhiteSpace(b.Secenek.Ad))
                throw new UygulamaHatasi("Boyları olan seçeneğin adını yazın.");
            // The option is sent by its trimmed name, not by reference.
            boylar.Add(new BoyGirdisi(b.Ad.Trim(), Para.TL(f), b.Secenek?.Ad.Trim()));
        }

        decimal fiyat = 0;
        // Thanks to &&, the single price is parsed only when no size was collected; otherwise
        // fiyat stays 0.
        if (boylar.Count == 0 && (!TutarOku(Fiyat, out fiyat) || fiyat < 0))
            throw new UygulamaHatasi("Fiyatı sayı olarak yazın.");

        var recete = new List<ReceteSatiriGirdisi>();
        // Adı ve fiyatı boş bırakılan boy kaydedilmez; reçete satırları da onunla düşer.
        foreach (var r in _tumRecete.Where(r => (r.Stok is not null || !string.IsNullOrWhiteSpace(r.Miktar))
            && (r.Boy is null || !string.IsNullOrWhiteSpace(r.Boy.Ad))))
        {
            if (r.Stok is null)
                throw new UygulamaHatasi("Reçetedeki her satırda malzeme seçin.");
            // The amount must parse and be greater than zero.
            if (!TutarOku(r.Miktar, out var m) || m <= 0)
                throw new UygulamaHatasi($"{r.Stok.Ad} için miktarı sayı olarak yazın.");
            // Size and option are stored by trimmed name, and OnSeciliUrunChanged matches them
            // back by name when loading.
            recete.Add(new ReceteSatiriGirdisi(r.Stok.Id, m,
                string.IsNullOrWhiteSpace(r.Boy?.Ad) ? null : r.Boy!.Ad.Trim(),
                string.IsNullOrWhiteSpace(r.Secenek?.Ad) ? null : r.Secenek!.Ad.Trim(),
                r.Alternatifler.Select(a => a.Id).ToList()));
        }

        // Options with a blank name are left out.
        var secenekler = Secenekler.Where(s => !string.IsNullOrWhiteSpace(s.Ad))
            .Select(s => s.Ad.Trim()).ToList();
        var urun = new UrunKaydi(
            _duzenlenenId, Ad, SeciliKategori.Id, Para.TL(fiyat), Aktif, recete, boylar, secenekler,
            Fotograf,
            _ekstraSecimleri.Where(e => e.Secili).Select(e => e.Ekstra.Id).ToList());
        // The returned id reselects the saved product after reload, which rebuilds the form from
        // the stored record.
        var id = await _islemci.Calistir<KatalogYonetimServisi, Guid>(s => s.UrunKaydetAsync(_oturum.SubeId, urun));
        await YenileAsync();
        SeciliUrun = Urunler.FirstOrDefault(u => u.Id == id);
        Bilgi = "Kaydedildi.";
    });

    [RelayCommand]
    private void FotografSec()
    {
        Hata = null;
        Bilgi = "";
        var pencere = new OpenFileDialog
        {
            Filter = "Resim dosyaları (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Ürün fotoğrafı seçin",
        };
        // Anything other than a confirmed file choice leaves the form unchanged.
        if (pencere.ShowDialog() != true) return;
        try
        {
            // Only the value returned by FotografDeposu.Ice is kept, and it is written with the
            // product only on save.
            Fotograf = FotografDeposu.Ice(pencere.FileName);
            Bilgi = "Fotoğraf eklendi. Kalıcı olması için Kaydet'e basın.";
        }
        catch (UygulamaHatasi ex)
        {
            // Application errors show their own message; any other error is shown with a prefix.
            Hata = ex.Message;
        }
        catch (Exception ex)
        {
            Hata = "Fotoğraf eklenemedi: " + ex.Message;
        }
    }

    [RelayCommand]
    private void FotografKaldir()
    {
        Fotograf = null;
        Bilgi = "Fotoğraf kaldırıldı. Kalıcı olması için Kaydet'e basın.";
    }

    [RelayCommand]
    private void Geri() => _ekran.AcilisaGit();

    [ObservableProperty] private UrunKaydi? _seciliUrun;
    partial void OnSeciliUrunChanged(UrunKaydi? value)
    {
        if (value is null) return;
        // From here on, saving updates this product instead of creating a new one.
        _duzenlenenId = value.Id;
        FormBasligi = "Ürünü düzenle";
        Ad = value.Ad;
        // Amounts are shown in Turkish format with up to two decimals, e.g. 12.50 becomes "12,5"
        // and 12.00 becomes "12".
        Fiyat = value.Fiyat.Tutar.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        Aktif = value.Aktif;
        Fotograf = value.Fotograf;
        SeciliKategori = Kategoriler.FirstOrDefault(k => k.Id == value.KategoriId);
        // Options are filled before sizes so each size can find its option by name, ignoring case;
        // an unmatched name yields a size valid for all options.
        Secenekler.Clear();
        foreach (var s in value.Secenekler) Secenekler.Add(new SecenekSatirModeli { Ad = s });
        Boylar.Clear();
        foreach (var b in value.Boylar)
            Boylar.Add(new BoySatirModeli
            {
                Ad = b.Ad,
                Fiyat = b.Fiyat.Tutar.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
                Secenek = string.IsNullOrWhiteSpace(b.SecenekAdi)
                    ? null : Secenekler.FirstOrDefault(x => string.Equals(x.Ad, b.SecenekAdi, StringComparison.CurrentCultureIgnoreCase)),
            });

        // Kaydedilmiş liste varsa tam o kadar seçilir; eski kayıtlarda (liste
        // yoksa) işletmedeki tüm ekstralar seçili gelir ki ürün değişmesin.
        foreach (var e in _ekstraSecimleri)
            e.Secili = value.Ekstralar is null || value.Ekstralar.Contains(e.Ekstra.Id);

        // Each stored row is rebuilt as an editable row, with its size and option found by name
        // among the rows just created.
        _tumRecete.Clear();
        foreach (var r in value.Recete)
        {
            var secenek = string.IsNullOrWhiteSpace(r.SecenekAdi)
                ? null : Secenekler.FirstOrDefault(x => string.Equals(x.Ad, r.SecenekAdi, StringComparison.CurrentCultureIgnoreCase));
            // Among sizes with the row's name, prefers one tied to the row's option, then one
            // valid for all options, then any match. Example: "Büyük" under A and under B, row for
            // B, gives the B size.
            var adaygörevler = string.IsNullOrWhiteSpace(r.BoyAdi) ? [] : Boylar.Where(x => string.Equals(x.Ad, r.BoyAdi, StringComparison.CurrentCultureIgnoreCase)).ToList();
            var boy =
                adaygörevler.FirstOrDefault(x => secenek is not null && x.Secenek == secenek) ??
                adaygörevler.FirstOrDefault(x => x.Secenek is null) ?? adaygörevler.FirstOrDefault();
            var ms = new ReceteSatirModeli
            {
                Boy = boy,
                Secenek = secenek,
                Stok = Stoklar.FirstOrDefault(x => x.Id == r.StokKalemiId),
                Miktar = r.Miktar.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
            };
            // Alternatives whose stock id is not loaded are dropped silently.
            foreach (var alternatif in r.Alternatifler ?? [])
                if (Stoklar.FirstOrDefault(x => x.Id == alternatif) is { } s) ms.Alternatifler.Add(s);
            _tumRecete.Add(ms);
        }
        // With no previous selection, the refresh selects the first non-old variant after the
        // shared one.
        SeciliVaryant = null;
        VaryantlariYenile();
    }

    /// <summary>Seçili varyantın reçetesi. Yalnızca bu varyanta ait; diğerleri ezberde kalır.</summary>
    partial void OnSeciliVaryantChanged(VaryantModeli? value)
    {
        // The grid always starts empty, so a null selection shows no rows; otherwise it gets the
        // rows whose pair Ayni matches.
        Recete.Clear();
        if (value is null) return;
        foreach (var r in _tumRecete.Where(r => value.Ayni(r.Boy, r.Secenek))) Recete.Add(r);
    }
}
