/*
 * Runs the online orders screen for the current SubeId. Every YukleAsync reloads the order list,
 * while active couriers, platform boxes and menus load only on the first call (platforms and menus
 * again through PlatformlariYenileAsync). Each status action goes through AdimAsync, which calls
 * OnlineSiparisServisi for the selected order, writes a Bilgi line and reloads the list. The
 * selected order is tracked by Id in _seciliId, so a reload picks it again. The flags derived from
 * Secili's Durum and KendiKurye decide which actions are offered.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Online;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Online siparişler: kabul, hazır, yola çıktı, teslim, iptal ve kurye; mağazaları ve menüdeki ürünleri satışa açıp kapatma.
/// Ekran açıkken liste her senkron turunda yeniden yüklenir; platformlar ve menüler ilk yüklemede ya da istenince.
/// </summary>
public sealed partial class OnlineSiparislerViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;
    private readonly EkranYoneticisi _ekran = ekran;
    /// <summary>
    /// Once true, YukleAsync only reloads orders. Couriers are then never loaded again, and
    /// platforms only through PlatformlariYenileAsync.
    /// </summary>
    private bool _platformlarYuklendi;
    /// <summary>
    /// Id of the last selected order. It keeps its value while Secili is null, so a later reload
    /// can select the same order again.
    /// </summary>
    private Guid? _seciliId;

    public string YonetimAnahtari => "OnlineSiparisler";
    public ObservableCollection<OnlineSiparisSatiri> Siparisler { get; } = [];
    public ObservableCollection<OnlineIptalNedeni> IptalNedenleri { get; } = [];
    public ObservableCollection<KuryeSatiri> Kuryeler { get; } = [];
    public ObservableCollection<PlatformKutuModeli> Platformlar { get; } = [];
    public ObservableCollection<UrunPlatformModeli> Menuler { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecimVar), nameof(KabulEdilebilir), nameof(HazirOlabilir), nameof(KuryeSecilebilir),
        nameof(YolaCikabilir), nameof(TeslimEdilebilir), nameof(IptalEdilebilir))]
    private OnlineSiparisSatiri? _secili;
    [ObservableProperty] private string _hazirlikDakika = "";
    [ObservableProperty] private OnlineIptalNedeni? _iptalNedeni;
    [ObservableProperty] private KuryeSatiri? _kurye;
    [ObservableProperty] private string _bilgi = "";

    public bool SecimVar => Secili is not null;
    public bool KabulEdilebilir => Secili?.Durum == OnlineDurum.Yeni;
    public bool HazirOlabilir => Secili?.Durum == OnlineDurum.Hazirlaniyor;
    /// <summary>
    /// Courier steps apply only when KendiKurye is true: a courier can be assigned in Hazirlaniyor
    /// or Hazir, the order leaves from Hazir, and it is delivered from YolaCikti.
    /// </summary>
    public bool KuryeSecilebilir => Secili is { KendiKurye: true, Durum: OnlineDurum.Hazirlaniyor or OnlineDurum.Hazir };
    public bool YolaCikabilir => Secili is { KendiKurye: true, Durum: OnlineDurum.Hazir };
    public bool TeslimEdilebilir => Secili is { KendiKurye: true, Durum: OnlineDurum.YolaCikti };
    /// <summary>
    /// Cancelling is offered in every status except Teslim and Iptal, and is false when nothing is
    /// selected.
    /// </summary>
    public bool IptalEdilebilir => Secili is { Durum: not (OnlineDurum.Teslim or OnlineDurum.Iptal) };

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        await SiparisleriYukleAsync();
        if (_platformlarYuklendi) return;
        _platformlarYuklendi = true;
        var subeId = _oturum.SubeId;
        var kuryeler = await _islemci.Calistir<KuryeServisi, IReadOnlyList<KuryeSatiri>>(s => s.ListeAsync(subeId));
        // Only couriers with Aktif set are added. This list is filled once and never cleared.
        foreach (var k in kuryeler.Where(k => k.Aktif)) Kuryeler.Add(k);
        await PlatformlariYukleAsync();
    });

    private async Task SiparisleriYukleAsync()
    {
        var subeId = _oturum.SubeId;
        var liste = await _islemci.Calistir<OnlineSiparisServisi, IReadOnlyList<OnlineSiparisSatiri>>(s => s.ListeAsync(subeId));
        Siparisler.Clear();
        foreach (var s in liste) Siparisler.Add(s);
        // Selection is restored by the stored Id. If the order has dropped out of the list, Secili
        // becomes null.
        Secili = liste.FirstOrDefault(s => s.Id == _seciliId);
    }

    // Liste tazelenince aynı sipariş yeniden seçilir; yazılan süre ve seçilen neden/kurye kaybolmasın.
    partial void OnSeciliChanged(OnlineSiparisSatiri? value)
    {
        // A null value returns before anything is cleared, so the form keeps the previous order's
        // entries while nothing is selected. For a newly selected order, the minutes field is
        // prefilled from HazirlamaDakika, or left blank when that is null, and the order's own
        // cancel reasons are loaded.
        if (value is null || value.Id == _seciliId) return;
        _seciliId = value.Id;
        HazirlikDakika = value.HazirlamaDakika?.ToString() ?? "";
        IptalNedeni = null;
        Kurye = null;
        IptalNedenleri.Clear();
        foreach (var n in value.IptalNedenleri) IptalNedenleri.Add(n);
    }

    [RelayCommand]
    private Task KabulEtAsync()
    {
        // Text that cannot be parsed is sent as 0 minutes. For example, "abc" calls
        // KabulEtAsync(id, 0) and shows "kabul edildi (0 dk).".
        var dakika = int.TryParse(HazirlikDakika, out var dk) ? dk : 0;
        return AdimAsync((s, id) => s.KabulEtAsync(id, dakika), $"kabul edildi ({dakika} dk).");
    }

    [RelayCommand] private Task HazirAsync() => AdimAsync((s, id) => s.HazirAsync(id), "hazır.");
    [RelayCommand] private Task YolaCiktiAsync() => AdimAsync((s, id) => s.YolaCiktiAsync(id), "yola çıktı.");
    [RelayCommand] private Task TeslimEtAsync() => AdimAsync((s, id) => s.TeslimEtAsync(id), "teslim edildi.");

    [RelayCommand]
    private Task IptalEtAsync()
    {
        var neden = IptalNedeni;
        // The null check sits inside the lambda, so a missing reason throws UygulamaHatasi only
        // when the lambda runs. AdimAsync returns even earlier if no order is selected.
        return AdimAsync((s, id) => s.IptalEtAsync(id, neden ?? throw new UygulamaHatasi("İptal nedenini seçin.")),
            $"iptal edildi: {neden?.Ad}.");
    }

    [RelayCommand]
    private Task KuryeAtaAsync()
    {
        var kurye = Kurye;
        return AdimAsync((s, id) => s.KuryeAtaAsync(id, kurye?.Id ?? throw new UygulamaHatasi("Kuryeyi seçin.")),
            $"kuryesi: {kurye?.Ad}.");
    }

    /// <summary>
    /// Every status action shares this path. With no selection it returns silently. Bilgi becomes
    /// "#Kod result" only after the call succeeds, and the reload then refreshes Secili with the
    /// new Durum.
    /// </summary>
    private Task AdimAsync(Func<OnlineSiparisServisi, Guid, Task> islem, string sonuc) => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (Secili is not { } secili) return;
        await _islemci.Yurut<OnlineSiparisServisi>(s => islem(s, secili.Id));
        Bilgi = $"#{secili.Kod} {sonuc}";
        await SiparisleriYukleAsync();
    });

    [RelayCommand]
    private Task PlatformlariYenileAsync() => GuvenliCalistirAsync(PlatformlariYukleAsync);

    private async Task PlatformlariYukleAsync()
    {
        var platformlar = await _islemci.Calistir<OnlineSiparisServisi, IReadOnlyList<OnlinePlatformDurumu>>(s => s.PlatformlarAsync());
        Platformlar.Clear();
        Menuler.Clear();
        foreach (var p in platformlar)
        {
            Platformlar.Add(new PlatformKutuModeli
            {
                Platform = p.Platform, Ad = p.Ad, Entegre = p.Entegre, Yakinda = p.Yakinda,
                Logo = FotografDeposu.LogoYukle(p.Platform.ToString()), Acik = p.MagazaAcik,
            });
            // Menus are fetched one platform at a time, and only for platforms that are Entegre
            // and have UrunYonetimiVar.
            if (p.Entegre && p.UrunYonetimiVar) Menuler.Add(await MenuAsync(p));
        }
    }

    // Bir platformun menüsü alınamazsa ötekiler yine gelir; sebep platformun notunda görünür.
    private async Task<UrunPlatformModeli> MenuAsync(OnlinePlatformDurumu p)
    {
        // Only UygulamaHatasi becomes a note. Any other exception propagates out of the
        // PlatformlariYukleAsync loop, so platforms after this one are not added.
        try
        {
            var menu = await _islemci.Calistir<OnlineSiparisServisi, IReadOnlyList<OnlineMenuKategori>>(s => s.MenuAsync(p.Platform));
            return new UrunPlatformModeli(p.Ad, menu.Count == 0 ? "Menüde ürün yok." : "",
                [.. menu.Select(k => new UrunKategoriModeli(k.Ad,
                    [.. k.Urunler.Select(u => new UrunSatirModeli(p.Platform, p.Ad, u.Kimlik, u.Ad, u.Acik))]))]);
        }
        catch (UygulamaHatasi e)
        {
            return new UrunPlatformModeli(p.Ad, "Menü alınamadı: " + e.Message, []);
        }
    }

    [RelayCommand]
    private Task MagazaAcKapatAsync(PlatformKutuModeli kutu) => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        // A box that has no Platform or is not Entegre only informs: Yakinda boxes show a message,
        // and the rest open the online platforms screen.
        if (kutu.Platform is not { } platform || !kutu.Entegre)
        {
            if (kutu.Yakinda) Bilgi = $"{kutu.Ad} entegrasyonu yakında.";
            else _ekran.OnlinePlatformlaraGitCommand.Execute(null);
            return;
        }
        // A null Acik counts as closed, so the first press opens the store. Acik changes only
        // after the call succeeds, and Mesgul is reset in finally even when the call fails.
        var acik = kutu.Acik != true;
        kutu.Mesgul = true;
        try
        {
            await _islemci.Yurut<OnlineSiparisServisi>(s => s.MagazaDurumuAyarlaAsync(platform, acik));
            kutu.Acik = acik;
        }
        finally { kutu.Mesgul = false; }
    });

    [RelayCommand]
    private Task UrunAcKapatAsync(UrunSatirModeli urun) => GuvenliCalistirAsync(async () =>
    {
        // The product's Acik flips only after UrunDurumuAyarlaAsync succeeds, and Mesgul is always
        // reset afterwards.
        var acik = !urun.Acik;
        urun.Mesgul = true;
        try
        {
            await _islemci.Yurut<OnlineSiparisServisi>(s => s.UrunDurumuAyarlaAsync(urun.Platform, urun.Kimlik, acik));
            urun.Acik = acik;
        }
        finally { urun.Mesgul = false; }
    });
}
