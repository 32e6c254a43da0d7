/*
 * Drives the point-of-sale screen, from product choice through the basket, customer, payment and
 * receipt. YukleAsync fills the catalog and payment options and reopens any open order in the
 * session. A product click adds the product directly, or walks the option and size steps and then
 * opens a product card whose confirmed selection is added. Every basket change swaps the whole
 * Sepet view returned by SatisServisi, and most derived flags are refreshed from that one
 * property. Payment first goes to the POS service, then is recorded on the order; once the order
 * is paid, the receipt is prepared and YeniSatis or Geri starts over.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Ürün seçimi, sepet, müşteri, ödeme ve fiş.</summary>
public sealed partial class SatisViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    : EkranModeli, IYuklenebilir
{
    /// <summary>
    /// Kept from the primary constructor parameters; all server work goes through _islemci, and
    /// _oturum supplies branch, user, table and open order.
    /// </summary>
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;
    private readonly EkranYoneticisi _ekran = ekran;

    // --- Ürünler ---
    [ObservableProperty] private KategoriSecimi? _seciliKategori;

    /// <summary>
    /// True while a customer QR panel exists; MusteriQr notifies this property whenever it is set
    /// or cleared.
    /// </summary>
    public bool QrAcik => MusteriQr is not null;

    /// <summary>
    /// BulutAcik is read once in YukleAsync from the cloud loyalty service and also gates the
    /// automatic QR display in MusteriSecildiAsync.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(QrDugmesiGorunur))] private bool _bulutAcik;
    public bool QrDugmesiGorunur => BulutAcik && Musteri is not null;

    /// <summary>
    /// Read from the session on every access and never notified, so it reflects the loyalty module
    /// state at the moment the view asks.
    /// </summary>
    public bool SadakatAcik => _oturum.Moduller.Sadakat;

    // --- Müşteri ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MusteriSecili), nameof(MusteriEkleGorunur), nameof(OdulButonuGorunur), nameof(QrDugmesiGorunur))]
    private MusteriKarti? _musteri;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(QrAcik))] private MusteriQrViewModel? _musteriQr;
    [ObservableProperty] private MusteriBulViewModel? _musteriPaneli;
    public bool MusteriSecili => Musteri is not null;
    /// <summary>
    /// Adding a customer is offered only with the loyalty module on, no customer chosen and the
    /// sale not finished; Musteri and SatisTamamlandi both notify this property.
    /// </summary>
    public bool MusteriEkleGorunur => SadakatAcik && Musteri is null && !SatisTamamlandi;

    // --- Fiş ---
    [ObservableProperty]
    private bool _fisDugmesiGorunur;

    /// <summary>Fişin neden basılmadığı — kasiyer yanlış bir şey sanmasın.</summary>
    private const string FisAyarsizMesaji =
        "Fiş yazıcısı ayarlı değil. Yönetim → Fiş yazıcısı sayfasından yazıcıyı seçip açın.";

    // --- Sadakat ödül paneli ---
    [ObservableProperty] private OdulViewModel? _odulPaneli;
    /// <summary>
    /// Shown only when the customer's reward is ready and no basket line is already a loyalty
    /// reward, so one reward per basket; both Musteri and Sepet notify it.
    /// </summary>
    public bool OdulButonuGorunur =>
        Musteri is { OdulHazir: true } && !Sepet.Kalemler.Any(k => k.SadakatOdulu);
    /// <summary>
    /// Not generated, so every place that opens or closes either panel raises this change by hand.
    /// </summary>
    public bool SadakatPaneliAcik => MusteriPaneli is not null || OdulPaneli is not null;

    // --- Ürün kartı ---
    public ObservableCollection<SecimKutusu> SecimSecenekleri { get; } = [];

    /// <summary>
    /// Step state for the option/size picker; these are plain fields, so SecimPaneliAcik must be
    /// raised manually after they change.
    /// </summary>
    private UrunOzeti? _secimUrunu;
    private int _secimAdimi;
    private Guid? _secilenBoy;
    private Guid? _secilenSecenek;

    /// <summary>
    /// Setting the card hides the step picker, because SecimPaneliAcik requires UrunKarti to be
    /// null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KartAcik), nameof(SecimPaneliAcik))]
    private UrunKartiViewModel? _urunKarti;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(SecimPaneliAcik))] private string _secimBaslik = "";
    [ObservableProperty] private string _secimAdimMetni = "";
    /// <summary>
    /// Example: after a size is chosen the card opens, so _secimUrunu is still set but this turns
    /// false because UrunKarti is no longer null.
    /// </summary>
    public bool SecimPaneliAcik => _secimUrunu is not null && UrunKarti is null;
    public bool KartAcik => UrunKarti is not null;

    // --- Ödeme ---
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OdemeEkraniAcik))] private bool _odemeAcik;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OdemeEkraniAcik), nameof(MusteriEkleGorunur))] private bool _satisTamamlandi;
    /// <summary>
    /// The three values "Nakit", "KrediKarti" and "YemekKarti" must equal OdemeTipi member names,
    /// because OdemeAlAsync parses this string with Enum.Parse.
    /// </summary>
    [ObservableProperty] private string _seciliOdeme = "Nakit";
    [ObservableProperty] private string? _seciliYemekKarti;
    [ObservableProperty] private bool _kartGorunur = true;
    [ObservableProperty] private bool _yemekGorunur = true;
    public ObservableCollection<string> YemekKartlari { get; } = [];

    // --- Ödeme ekranı ---
    private static readonly SepetGorunumu BosSepet = new(Guid.Empty, 0, SiparisDurumu.Acik,
        [], Para.Sifir, Para.Sifir, Para.Sifir, Para.Sifir, Para.Sifir);

    /// <summary>
    /// Cash is always counted; for example, card on and meal cards off gives 1 + 1 + 0 = 2. The
    /// Gorunur change handlers raise this property.
    /// </summary>
    public int OdemeYontemiSayisi => 1 + (KartGorunur ? 1 : 0) + (YemekGorunur ? 1 : 0);
    public bool NakitSecili => SeciliOdeme == "Nakit";
    public bool KartSecili => SeciliOdeme == "KrediKarti";
    public bool YemekSecili => SeciliOdeme == "YemekKarti";

    /// <summary>
    /// The basket is only ever replaced as a whole, so each assignment refreshes every listed
    /// dependent flag and text at once.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SepetBos), nameof(SepetDolu), nameof(KalanMetni),
        nameof(OdemeBasligi), nameof(SiparisMetni), nameof(SepetteOdemeVar), nameof(IndirimVar),
        nameof(OdulButonuGorunur))]
    private SepetGorunumu _sepet = BosSepet;

    public bool SepetBos => Sepet.Bos;
    public bool SepetDolu => !Sepet.Bos;
    public bool SepetteOdemeVar => Sepet.OdemeVar;
    public bool IndirimVar => !Sepet.Indirim.SifirMi;
    public string KalanMetni => Sepet.Kalan.ToString();
    public bool OdemeEkraniAcik => OdemeAcik && !SatisTamamlandi;
    /// <summary>
    /// Recomputed by ParaUstuHesapla whenever the method, the amount due or the amount received
    /// changes.
    /// </summary>
    [ObservableProperty] private string _paraUstuMetni = "0,00 ₺";

    /// <summary>Son satışın para üstü metni; fişe yazılır.</summary>
    private string _sonParaUstu = "";
    [ObservableProperty]
    private string _alinacakTutar = "";
    [ObservableProperty] private string _alinanMetni = "";
    [ObservableProperty] private string _indirimYuzdesi = "";
    [ObservableProperty] private string _odemeBilgi = "";
    [ObservableProperty] private string _tamamlamaMesaji = "";

    /// <summary>
    /// A table sale is recognised purely by the session holding an active table id.
    /// </summary>
    public bool MasaModu => _oturum.AktifMasaId is not null;
    /// <summary>Masadan geldiyse masa adı, değilse hızlı satış.</summary>
    public string BaslikMetni => MasaModu ? "Masa: " + _oturum.AktifMasaAdi! : "Hızlı satış";
    public string OdemeBasligi => MasaModu ? "Masa " + _oturum.AktifMasaAdi! : "Self servis";
    /// <summary>
    /// If no user is in the session the cashier name part is left empty rather than failing.
    /// </summary>
    public string SiparisMetni => "Sipariş #" + Sepet.No + " · Kasiyer: " + _oturum.Kullanici?.Ad;
    /// <summary>Masaya bağlı satışta satış bittikten sonra döneceğimiz yer.</summary>
    public string TamamlamaDugmesi => MasaModu ? "Masalara dön" : "Yeni satış";

    /// <summary>
    /// Full product list for the branch; GorunenUrunler is the subset matching the selected
    /// category.
    /// </summary>
    private List<UrunOzeti> _tumUrunler = [];
    public ObservableCollection<KategoriSecimi> Kategoriler { get; } = [];
    public ObservableCollection<UrunOzeti> GorunenUrunler { get; } = [];

    // --- Yükleme ---

    public async Task YukleAsync()
    {
        // The product list is stored before SeciliKategori is set, because the category change
        // handler filters _tumUrunler and would otherwise show nothing.
        await GuvenliCalistirAsync(async () =>
        {
            var kategoriler = await _islemci.Calistir((KatalogServisi s) => s.KategorilerAsync(_oturum.SubeId));
            var urunler = await _islemci.Calistir((KatalogServisi s) => s.SatistakiUrunlerAsync(_oturum.SubeId));
            _tumUrunler = [.. urunler];

            Kategoriler.Clear();
            // The leading entry has a null id, which the filter treats as every category.
            Kategoriler.Add(new KategoriSecimi(null, "Tümü"));
            foreach (var kategori in kategoriler)
                Kategoriler.Add(new KategoriSecimi(kategori.Id, kategori.Ad));
            SeciliKategori = Kategoriler.First();

            // Ödeme yöntemlerini ayarlardaki kartlara göre hazırlarız.
            var odeme = await _islemci.Calistir((SatisServisi s) => s.SatisSecenekleriAsync(_oturum.SubeId));
            KartGorunur = odeme.KartVar;
            YemekKartlari.Clear();
            foreach (var y in odeme.YemekKartlari) YemekKartlari.Add(y);
            // The meal card method is offered only when the settings list at least one meal card.
            YemekGorunur = YemekKartlari.Count > 0;

            BulutAcik = await _islemci.Calistir((SadakatBulutServisi s) => s.AktifMiAsync());

            // When the session already holds an open order, for example one opened from a table,
            // its basket and customer card are reloaded here.
            if (_oturum.AktifSiparisId is { } acik)
            {
                Sepet = await _islemci.Calistir((SatisServisi sv) => sv.SepetAsync(acik));
                if (Sepet.MusteriId is { } mid)
                    Musteri = await _islemci.Calistir((SadakatServisi sv) => sv.KartAsync(_oturum.SubeId, mid));
            }
        });
    }

    partial void OnSeciliKategoriChanged(KategoriSecimi? value)
    {
        GorunenUrunler.Clear();
        // Example: with category id K selected, only products whose KategoriId equals K are
        // copied; the null-id entry copies all of them.
        foreach (var urun in _tumUrunler.Where(u => value?.Id is null || u.KategoriId == value.Id))
            GorunenUrunler.Add(urun);
    }

    partial void OnSeciliOdemeChanged(string value)
    {
        // The three selection flags are computed from SeciliOdeme, so they are raised by hand
        // here.
        OnPropertyChanged(nameof(NakitSecili));
        OnPropertyChanged(nameof(KartSecili));
        OnPropertyChanged(nameof(YemekSecili));
        // Para üstü yalnız nakit ödemede anlamlı; başka yöntemde önceki hesabı silinir.
        if (value != "Nakit") { AlinanMetni = ""; ParaUstuHesapla(); }
    }
    partial void OnAlinacakTutarChanged(string value) => ParaUstuHesapla();
    partial void OnAlinanMetniChanged(string value) => ParaUstuHesapla();

    /// <summary>Alınan nakitten tutar düşülerek para üstü buluyoruz; yazılan metni sayıya çeviremezsek hesaplamayız.</summary>
    private void ParaUstuHesapla()
    {
        // Example: received 200 and due 145,50 gives 54,50 as change; equal amounts, less cash,
        // unreadable text or a non-cash method all show zero.
        if (NakitSecili
            && TutarOku(AlinanMetni, out var alinan)
            && TutarOku(AlinacakTutar, out var tutar)
            && alinan > tutar)
            ParaUstuMetni = Para.TL(alinan - tutar).ToString();
        else
            ParaUstuMetni = Para.Sifir.ToString();
    }
    partial void OnKartGorunurChanged(bool value) => OnPropertyChanged("OdemeYontemiSayisi");
    partial void OnYemekGorunurChanged(bool value) => OnPropertyChanged("OdemeYontemiSayisi");

    // --- Ürün tıklaması ---

    [RelayCommand]
    private async Task UrunTiklaAsync(UrunOzeti urun)
    {
        // Products cannot be added once payment has begun or the sale is finished.
        if (SatisTamamlandi || OdemeAcik) return;

        // Products that need no card are added at once with an empty selection.
        if (!urun.KartAcilir)
        {
            await EkleAsync(urun, UrunSecimi.Yok);
            return;
        }

        _secimUrunu = urun;
        _secimAdimlari.Clear();
        // The option step always comes before the size step, because the sizes on offer depend on
        // the chosen option.
        if (urun.Secenekler.Count > 0) _secimAdimlari.Add("secenek");
        if (urun.Boylar.Count > 0) _secimAdimlari.Add("boy");
        _secimAdimi = 0;
        _secilenBoy = null;
        _secilenSecenek = null;

        // A card product with neither options nor sizes skips the picker and opens the card
        // directly.
        if (_secimAdimlari.Count == 0) // ürünün ne boyu ne seçeneği var → doğrudan kart
            await KartiAcAsync(urun);
        else
            AdimiGoster();
    }

    private readonly List<string> _secimAdimlari = [];

    private void AdimiGoster()
    {
        var urun = _secimUrunu!;
        // _secimAdimi indexes into the step list, e.g. 0 is the option step for a product that has
        // both steps.
        var adim = _secimAdimlari[_secimAdimi];
        SecimSecenekleri.Clear();

        if (adim == "boy")
        {
            // Sizes are filtered by the chosen option; when there was no option step the selected
            // option is null.
            foreach (var boy in urun.SecenektekiBoylar(_secilenSecenek))
                SecimSecenekleri.Add(new SecimKutusu(boy.Ad, boy.Fiyat.ToString(), true, boy.Id));
            SecimBaslik = urun.Ad + ": hangi boyut?";
        }
        else
        {
            foreach (var secenek in urun.Secenekler)
                SecimSecenekleri.Add(new SecimKutusu(secenek.Ad, "", false, secenek.Id));
            SecimBaslik = urun.Ad + ": hangi seçenek?";
        }

        SecimAdimMetni = $"Adım {_secimAdimi + 1} / {_secimAdimlari.Count}";
        // Raised by hand because _secimUrunu is a plain field.
        OnPropertyChanged(nameof(SecimPaneliAcik));
    }

    [RelayCommand]
    private async Task SecimYapAsync(SecimKutusu kutu)
    {
        var urun = _secimUrunu;
        // Ignores clicks arriving after the picker has been closed.
        if (urun is null) return;
        if (kutu.BoyMu) _secilenBoy = kutu.Id; else _secilenSecenek = kutu.Id;

        // Example: steps ["secenek","boy"]; after the option pick the index goes to 1, and if that
        // option sells no sizes the size step is skipped and the card opens.
        if (_secimAdimi + 1 < _secimAdimlari.Count)
        {
            _secimAdimi++;
            // Seçilen seçenekte satılan boy yoksa boy adımını atlayıp kartı açarız.
            if (_secimAdimlari[_secimAdimi] == "boy"
                && urun.SecenektekiBoylar(_secilenSecenek).Count == 0)
            {
                SecimSecenekleri.Clear();
                await KartiAcAsync(urun);
                return;
            }
            AdimiGoster();
            return;
        }

        // The last step is done, so the boxes are cleared and the card takes over.
        SecimSecenekleri.Clear();
        await KartiAcAsync(urun);
    }

    private Task KartiAcAsync(UrunOzeti urun) => GuvenliCalistirAsync(async () =>
    {
        // Ekstraları kataloğdan bir kez okuyup ürüne tanımlı olanlara süzeriz.
        var ekstralar = await _islemci.Calistir((KatalogServisi s) => s.EkstralarAsync());
        // A product without its own extras list gets every catalog extra; otherwise only extras
        // whose ids it lists are offered.
        if (urun.Ekstralar is not null)
            ekstralar = [.. ekstralar.Where(e => urun.Ekstralar.Contains(e.Id))];

        // The card calls back KartOnaylaAsync on confirm and SecimiKapat on cancel, carrying the
        // size and option picked in the steps.
        UrunKarti = new UrunKartiViewModel(urun, _secilenBoy, _secilenSecenek, ekstralar,
            KartOnaylaAsync, SecimiKapat);
        OnPropertyChanged(nameof(SecimPaneliAcik));
    });

    private async Task KartOnaylaAsync(UrunKartiViewModel kart)
    {
        if (Mesgul) return; // önceki kart bitmeden tekrar basılınca sepet iki kez değişmesin

        // Card values are copied before the await so later edits on the card cannot change what is
        // sent.
        var boy = kart.BoyId;
        var secenek = kart.SecenekId;
        var degisimler = kart.MalzemeDegisimleri;
        var ekstralar = kart.EkstraIdleri;
        var urun = kart.Urun;
        UrunSecimi? secim = null;
        await GuvenliCalistirAsync(async () => secim = await _islemci.Calistir((KatalogServisi s) => s.SecimOlusturAsync(
            boy, secenek, degisimler, ekstralar)));
        // secim stays null unless the catalog call completed, so the card stays open and nothing
        // is added.
        if (secim is null) return;

        // The picker closes before adding, so the card is gone even while the basket call runs.
        SecimiKapat();
        await EkleAsync(urun, secim);
    }

    [RelayCommand]
    private void SecimiIptalEt() => SecimiKapat();

    /// <summary>
    /// Resets every piece of picker and card state; used by cancel, card close and confirm.
    /// </summary>
    private void SecimiKapat()
    {
        _secimUrunu = null;
        UrunKarti = null;
        SecimSecenekleri.Clear();
        SecimBaslik = "";
        OnPropertyChanged(nameof(SecimPaneliAcik));
    }

    // --- Sepet ---

    private async Task EkleAsync(UrunOzeti urun, UrunSecimi secim) =>
        await GuvenliCalistirAsync(async () =>
        {
            // With no saved order the id is sent as null so the service starts a new order; the
            // quantity sent below is always 1 per click.
            var siparisId = Sepet.SiparisId == Guid.Empty ? (Guid?)null : Sepet.SiparisId;
            var kasiyerId = _oturum.Kullanici!.Id;
            // Açık sipariş varsa masa bağlamı zaten ona ait; masa yalnız yeni siparişte verilir.
            var masaId = siparisId is null ? _oturum.AktifMasaId : (Guid?)null;
            var sepet = await _islemci.Calistir((SatisServisi s) => s.SepeteEkleAsync(
                _oturum.SubeId, kasiyerId, siparisId, urun.Id, secim, 1, masaId));
            Sepet = sepet;
            // After the first product creates the order, a customer picked earlier is attached to
            // it.
            await BekleyenMusteriyiBagla();
        });

    /// <summary>Sipariş yazılmadan önce seçilmiş müşteri varsa, sipariş oluşunca onu siparişe bağlarız.
    /// Siparişte zaten müşteri varsa dokunmayız.</summary>
    private async Task BekleyenMusteriyiBagla()
    {
        // Nothing to do without a chosen customer, without a saved order, or when the order
        // already has a customer.
        if (Musteri is null || Sepet.MusteriVar || Sepet.SiparisId == Guid.Empty) return;
        var siparisId = Sepet.SiparisId;
        var musteriId = Musteri.Id;
        Sepet = await _islemci.Calistir((SatisServisi s) => s.SepeteMusteriAtaAsync(siparisId, musteriId));
    }

    // --- Müşteri ---

    [RelayCommand]
    private Task MusteriQrGosterAsync() => GuvenliCalistirAsync(QrAcAsync);

    /// <summary>
    /// Values are copied before awaiting the QR address so a customer change during the wait cannot
    /// mix two customers.
    /// </summary>
    private async Task QrAcAsync()
    {
        if (Musteri is null) return;
        var musteriId = Musteri.Id;
        var subeId = _oturum.SubeId;
        var ad = Musteri.AdSoyad;
        var onayBekliyor = Musteri.OnayBekliyor;
        var adres = await _islemci.Calistir((SadakatBulutServisi s) => s.QrAdresiAsync(musteriId, subeId));
        // The close callback clears MusteriQr, which also turns QrAcik off.
        MusteriQr = new MusteriQrViewModel(
            ad, adres, () => MusteriQr = null,
            onayBekliyor,
            () => _islemci.Calistir((SadakatBulutServisi s) => s.OnayliMiAsync(musteriId)),
            async () =>
            {
                var guncel = await _islemci.Calistir((SadakatServisi s) => s.KartAsync(subeId, musteriId));
                // The refreshed card replaces Musteri only if the same customer is still selected,
                // so a later choice is not overwritten.
                if (Musteri?.Id == musteriId)
                    Musteri = guncel;
            });
    }

    /// <summary>Müşteri bulma panelini açar; seçilen müşteri sepete bağlanır.</summary>
    [RelayCommand]
    private void MusteriBulAc()
    {
        // The panel opens only while adding a customer is allowed and payment has not started.
        if (!MusteriEkleGorunur || OdemeAcik) return;
        MusteriPaneli = new MusteriBulViewModel(
            _islemci, _oturum, BulutAcik,
            MusteriSecildiAsync,
            () => { MusteriPaneli = null; OnPropertyChanged(nameof(SadakatPaneliAcik)); });
        OnPropertyChanged(nameof(SadakatPaneliAcik));
    }

    private async Task MusteriSecildiAsync(MusteriKarti kart)
    {
        // The customer is set locally first, so it is kept even when no order exists yet and is
        // bound later by EkleAsync.
        Musteri = kart;
        await BekleyenMusteriyiBagla();
        // Onay bekleyen müşteriye QR kodunu hemen gösteririz.
        if (kart.OnayBekliyor && BulutAcik)
            try { await QrAcAsync(); } catch (UygulamaHatasi) { /* Müşteri seçili; QR düğmesi yine de orada. */ }
    }

    /// <summary>Sepetteki müşteriyi çıkarırız; sipariş yazılmışsa siparişten de kaldırırız.</summary>
    [RelayCommand]
    private Task MusteriKaldirAsync() => GuvenliCalistirAsync(async () =>
    {
        // The customer cannot be removed once payment has begun or the sale is finished.
        if (SatisTamamlandi || OdemeAcik) return;
        // The server call is made only when a saved order actually holds a customer; the local
        // customer is cleared in both cases.
        if (Sepet.SiparisId != Guid.Empty && Sepet.MusteriVar)
        {
            var id = Sepet.SiparisId;
            Sepet = await _islemci.Calistir((SatisServisi s) => s.SepettenMusteriKaldirAsync(id));
        }
        Musteri = null;
    });

    // --- Sadakat ödülü ---

    /// <summary>Ödülü hazır müşteri için ödül adaylarını okuyup ödül panelini açar.</summary>
    [RelayCommand]
    private Task OdulKullanAsync() => GuvenliCalistirAsync(async () =>
    {
        // The card is captured once so the checks and the panel use the same customer.
        var kart = Musteri;
        if (kart is null || !kart.OdulHazir || SatisTamamlandi || OdemeAcik) return;
        // Rewards apply to order lines, so an order with at least one product is required first.
        if (Sepet.SiparisId == Guid.Empty || Sepet.Bos)
            throw new UygulamaHatasi("Önce sepete ürün ekleyin.");

        // The customer is bound before reading candidates so the order already carries that
        // customer.
        await BekleyenMusteriyiBagla();
        var siparisId = Sepet.SiparisId;
        var adaylar = await _islemci.Calistir((SadakatServisi s) => s.OdulAdaylariAsync(siparisId));
        // The panel pushes each updated basket back through Sepet, which also re-evaluates
        // OdulButonuGorunur.
        OdulPaneli = new OdulViewModel(_islemci, siparisId, kart, adaylar,
            sepet => { Sepet = sepet; return Task.CompletedTask; },
            () => { OdulPaneli = null; OnPropertyChanged(nameof(SadakatPaneliAcik)); });
        OnPropertyChanged(nameof(SadakatPaneliAcik));
    });

    // --- Sepet kalemi: sil (A) ve ikram (B) ---

    /// <summary>Sepetten bir satırı çıkarıp toplamları yeniden okuyoruz.</summary>
    [RelayCommand]
    private async Task KalemSilAsync(SepetKalemiGorunumu kalem)
    {
        if (SatisTamamlandi || OdemeAcik) return; // ödeme ekranı açıkken satır silinirse alınacak tutar ve para üstü yanlış kalır
        await GuvenliCalistirAsync(async () =>
            Sepet = await _islemci.Calistir((SatisServisi s) => s.KalemSilSepetAsync(Sepet.SiparisId, kalem.Id)));
    }

    /// <summary>Satırı ikram olarak işaretler.</summary>
    [RelayCommand]
    private async Task KalemIkramAsync(SepetKalemiGorunumu kalem)
    {
        if (SatisTamamlandi || OdemeAcik) return;
        await GuvenliCalistirAsync(async () =>
            Sepet = await _islemci.Calistir((SatisServisi s) => s.KalemIkramSepetAsync(Sepet.SiparisId, kalem.Id, "İkram")));
    }

    // --- Sepeti temizle: siparişi iptal edip taze sepete döneriz ---

    [RelayCommand]
    private async Task SepetiTemizleAsync()
    {
        // Satış tamamlandıktan sonra iptal etmeyiz.
        if (SatisTamamlandi || Sepet.SiparisId == Guid.Empty) return;
        // The id is taken before the call; the local basket, customer and discount text reset only
        // after the cancel returns.
        var id = Sepet.SiparisId;
        await GuvenliCalistirAsync(async () =>
        {
            await _islemci.Yurut((SatisServisi s) => s.SiparisIptalAsync(id, "Sepet temizlendi"));
            Sepet = BosSepet;
            Musteri = null;
            IndirimYuzdesi = "";
        });
    }

    // --- Ödeme ---

    /// <summary>Ürün seçimini bitirince ödeme ekranına geçeriz.</summary>
    [RelayCommand]
    private void OdemeyeGec()
    {
        if (Sepet.Bos || SatisTamamlandi) return;
        // Each visit to payment restarts as cash with no meal card, no received amount and the
        // discount panel closed.
        Hata = null; OdemeBilgi = ""; SeciliOdeme = "Nakit"; SeciliYemekKarti = null;
        AlinanMetni = "";
        // The amount due is prefilled with the full remaining total formatted with two decimals,
        // which TutarOku reads back later.
        AlinacakTutar = Sepet.Kalan.Tutar.ToString("N2");
        IndirimPaneliAcik = false;
        OdemeAcik = true;
        OnPropertyChanged(nameof(OdemeEkraniAcik));
    }

    /// <summary>Ödeme ekranından geri döneriz; sipariş üzerinde değişiklik yapmayız — ödeme kayıtları zaten saklı.</summary>
    [RelayCommand]
    private void OdemedenGeri()
    {
        OdemeAcik = false;
        Hata = null;
        OnPropertyChanged(nameof(OdemeEkraniAcik));
    }

    [ObservableProperty]
    private bool _indirimPaneliAcik;

    /// <summary>Ödeme yöntemini seçer; kapalı yöntem seçilemez.</summary>
    [RelayCommand]
    private void OdemeYontemiSec(string tip)
    {
        // Hidden methods are refused here too, not only in the view.
        if (tip == "KrediKarti" && !KartGorunur) return;
        if (tip == "YemekKarti" && !YemekGorunur) return;
        SeciliOdeme = tip;
        // Tek çeşit yemek kartı varken seçmeye gerek kalmadan otomatik seçeriz.
        if (tip == "YemekKarti" && SeciliYemekKarti is null && YemekKartlari.Count == 1)
            SeciliYemekKarti = YemekKartlari[0];
    }

    /// <summary>Kalan tutarı tek tuşla alınacak tutara yazarız.</summary>
    [RelayCommand]
    private void TamTutar()
    {
        AlinacakTutar = Sepet.Kalan.Tutar.ToString("N2");
        // The received cash is filled only for cash, so exact payment gives zero change.
        if (NakitSecili) AlinanMetni = Sepet.Kalan.Tutar.ToString("N2");
    }

    /// <summary>Hızlı para butonları; alınan nakit tutarını tek tuşla yazar.</summary>
    [RelayCommand]
    private void AlinanSec(string tutar) => AlinanMetni = tutar;

    /// <summary>İndirim paneli hem aç hem kapat olarak çalışıyor; extra bir kapatma düğmesi koymadık.</summary>
    [RelayCommand]
    private void IndirimPaneliniDegistir() => IndirimPaneliAcik = !IndirimPaneliAcik;

    /// <summary>Sepete girilen yüzdeyi gerçek indirim olarak yazıyoruz.</summary>
    [RelayCommand]
    private async Task IndirimUygulaAsync()
    {
        if (SatisTamamlandi || Sepet.Bos) return;
        await GuvenliCalistirAsync(async () =>
        {
            // Values above 0 and up to 100 pass; anything else, or unreadable text, raises the
            // user-facing error.
            if (!TutarOku(IndirimYuzdesi, out var yuzde) || yuzde <= 0m || yuzde > 100m)
                throw new UygulamaHatasi("İndirim yüzdesini 1 ile 100 arasında yazın.");
            var kullaniciId = _oturum.Kullanici!.Id;
            Sepet = await _islemci.Calistir((SatisServisi s) => s.SepetIndirimiSepetAsync(
                Sepet.SiparisId, yuzde, "Kasiyer indirimi", kullaniciId));
            // Alınacak tutarı yeni sepete göre baştan öneririz.
            AlinacakTutar = Sepet.Kalan.Tutar.ToString("N2");
        });
    }

    /// <summary>Sepetteki indirimleri kaldırırız.</summary>
    [RelayCommand]
    private async Task IndirimKaldirAsync()
    {
        if (SatisTamamlandi || Sepet.Bos) return;
        await GuvenliCalistirAsync(async () =>
        {
            Sepet = await _islemci.Calistir((SatisServisi s) => s.IndirimleriKaldirAsync(Sepet.SiparisId));
            IndirimYuzdesi = "";
            // Clearing the discount text and the amount due keeps the payment screen in step with
            // the undiscounted total.
            AlinacakTutar = Sepet.Kalan.Tutar.ToString("N2");
        });
    }

    [RelayCommand]
    private async Task OdemeAlAsync()
    {
        // Payment can be taken only while the payment screen is showing and the basket has lines.
        if (!OdemeEkraniAcik || Sepet.Bos) return;
        var tip = Enum.Parse<OdemeTipi>(SeciliOdeme);

        await GuvenliCalistirAsync(async () =>
        {
            // Unreadable text is treated as 0, which the next check turns into an error.
            var tutar = TutarOku(AlinacakTutar, out var t) ? t : 0m;
            if (tutar <= 0)
                throw new UygulamaHatasi("Alınacak tutarı sıfırdan büyük bir sayı olarak yazın.");
            // Partial payments are allowed; for example remaining 300 and taking 100 leaves the
            // order open with 200 remaining.
            if (tutar > Sepet.Kalan.Tutar)
                throw new UygulamaHatasi($"Alınacak tutar kalan tutardan ({Sepet.Kalan}) fazla olamaz.");

            // Nakitte para üstü hesabı: alınan, tutardan az olmamalı; fazlası para üstü olur ve fişe yazılır.
            var paraUstu = "";
            // The cash check runs only if the received text can be read; an empty field skips it
            // and records no change text.
            if (tip == OdemeTipi.Nakit && TutarOku(AlinanMetni, out var alinan))
            {
                if (alinan < tutar)
                    throw new UygulamaHatasi("Alınan nakit, ödenecek tutardan az.");
                if (alinan > tutar)
                    paraUstu = $"Para üstü: {Para.TL(alinan - tutar)}";
            }
            string? altTip = null;
            if (tip == OdemeTipi.YemekKarti)
            {
                // Meal card payments are refused until a card type is chosen.
                altTip = SeciliYemekKarti ?? throw new UygulamaHatasi("Hangi yemek kartı olduğunu seçin.");
            }

            var id = Sepet.SiparisId;
            var odenecek = Para.TL(tutar);
            var subeId = _oturum.SubeId;

            // Shown while the POS service waits for the device.
            OdemeBilgi = "Pavo cihazından ödeme bekleniyor…";
            var posGitti = false;
            try
            {
                // posGitti records whether the POS call reported the payment as sent, which
                // decides how a recording failure is reported below.
                posGitti = await _islemci.Calistir((PosServisi s) => s.SatisGonderAsync(subeId, id, tip, odenecek));
            }
            catch
            {
                // The waiting text is cleared before the POS error is passed on.
                OdemeBilgi = "";
                throw;
            }

            try
            {
                var sepet = await _islemci.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(id, tip, altTip, odenecek));
                Sepet = sepet;
            }
            catch (Exception) when (posGitti)
            {
                // POS ödemeyi aldı ama kayıt yazılamadı; aynı ödeme tekrar gönderilirse çift ödeme alınabilir.
                throw new UygulamaHatasi("Pavo ödemeyi aldı ama kayıt yapılamadı. Aynı ödemeyi tekrar göndermeyin; yöneticiye haber verin.");
            }

            OdemeBilgi = "";
            // Only a fully paid order finishes the sale; otherwise the screen stays open for the
            // rest.
            if (Sepet.Durum == SiparisDurumu.Odendi)
            {
                SatisTamamlandi = true;
                TamamlamaMesaji = string.IsNullOrEmpty(paraUstu)
                    ? "Satış tamamlandı: " + Sepet.GenelToplam
                    : $"Satış tamamlandı: {Sepet.GenelToplam}\n{paraUstu}";
                OnPropertyChanged(nameof(TamamlamaDugmesi));
                OnPropertyChanged(nameof(OdemeEkraniAcik));
                // The change text is saved before preparing the receipt, which reads it in
                // FisBasAsync.
                _sonParaUstu = paraUstu;
                await FisHazirlaAsync();
            }
            else
            {
                // Example: taking 100 of 300 shows 100,00 received with 200 remaining and prefills
                // 200 as the next amount due.
                OdemeBilgi = $"{tutar:N2} ₺ alındı. Kalan: {Sepet.Kalan}";
                AlinacakTutar = Sepet.Kalan.Tutar.ToString("N2");
                AlinanMetni = "";
            }
        });
    }

    [ObservableProperty] private string _fisMesaji = "";

    /// <summary>Satış bitince fişi hazırlar; ayarlarda açık ve "otomatik yazdır" işaretliyse fiş yazılır.</summary>
    private async Task FisHazirlaAsync()
    {
        FisMesaji = "";
        // The print button appears even when printing is not configured, so a later manual print
        // stays possible.
        FisDugmesiGorunur = true;
        try
        {
            var subeId = _oturum.SubeId;
            var ayarlar = await _islemci.Calistir((FisServisi s) => s.AyarlariOkuAsync(subeId));
            // An inactive printer or one without a name only shows the setup hint and prints
            // nothing.
            if (!ayarlar.Aktif || string.IsNullOrWhiteSpace(ayarlar.YaziciAdi)) { FisMesaji = FisAyarsizMesaji; return; }
            // Automatic printing passes zorla false; the manual button passes true.
            if (ayarlar.OtomatikYazdir) await FisBasAsync(false);
        }
        catch (Exception ex) { FisMesaji = "Fiş yazdırılamadı: " + ex.Message; }
    }

    /// <summary>Sepet, kasiyer, müşteri ve para üstünü çağrıdan önce alırız ki beklerken yeni satış başlarsa fiş değişmesin.</summary>
    private async Task FisBasAsync(bool zorla)
    {
        var sepet = Sepet;
        var subeId = _oturum.SubeId;
        var kasiyer = _oturum.Kullanici?.Ad;
        var musteri = Musteri?.AdSoyad;
        var paraUstu = _sonParaUstu;
        try
        {
            FisMesaji = "Fiş yazdırılıyor…";
            var yazdirildi = await _islemci.Calistir((FisServisi s) =>
                s.SatisFisiYazdirAsync(subeId, sepet, kasiyer, musteri, paraUstu, zorla));
            // A false result from the service is shown as the printer-not-configured hint.
            FisMesaji = yazdirildi ? "Fiş yazıcıya gönderildi." : FisAyarsizMesaji;
        }
        catch (Exception ex) { FisMesaji = "Fiş yazdırılamadı: " + ex.Message; }
    }

    /// <summary>
    /// The manual button always prints with zorla true, reusing the saved change text.
    /// </summary>
    [RelayCommand]
    private Task FisYazdirAsync() => FisBasAsync(true);

    /// <summary>Yeni satış: masaya bağlı satışta masalara döneriz, değilse ekranı temizleriz.</summary>
    [RelayCommand]
    private void YeniSatis()
    {
        // Table sales go back to the table list instead of clearing the screen.
        if (MasaModu) { Geri(); return; }
        // Every sale, payment, discount and receipt field is reset so the next sale starts from
        // the empty basket.
        Sepet = BosSepet;
        Musteri = null;
        SatisTamamlandi = false;
        OdemeAcik = false;
        TamamlamaMesaji = "";
        FisDugmesiGorunur = false;
        FisMesaji = "";
        _sonParaUstu = "";
        IndirimYuzdesi = "";
        AlinanMetni = "";
        OdemeBilgi = "";
        Hata = null;
        OnPropertyChanged(nameof(OdemeEkraniAcik));
    }

    /// <summary>Masa modunda masa bağlamını temizleyip masalara, değilse açılışa döneriz.</summary>
    [RelayCommand]
    private void Geri()
    {
        if (MasaModu)
        {
            // The table context is cleared before leaving so the next screen does not carry this
            // table.
            _oturum.MasaBaglaminiTemizle();
            _ekran.Git<MasalarViewModel>();
            return;
        }
        // Without a table the screen returns to the opening screen.
        _ekran.AcilisaGit();
    }
}
