/*
 * Pulls orders from each enabled platform into local storage, then moves each order through its
 * steps by running the local rule first and notifying the platform second, with the unit of work
 * committed last. Per-platform state lives in the settings store: the platform setting, a ":son"
 * time of the last successful pull, and a ":magaza" flag holding the last store open or closed
 * value sent. The read methods build screen rows, auto-accept candidates and print queues from
 * today's and unfinished orders, filtered by which platforms are enabled.
 */
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Senkron turunun özeti: açık platform var mı, sesli uyarı istenir mi, bağlantı hatası.</summary>
public sealed record OnlineOzet(bool Aktif, bool SesliUyari, string? Hata);

/// <summary>Kendiliğinden kabul edilecek sipariş ve hazırlık süresi (dakika).</summary>
public sealed record OtomatikKabulAdayi(Guid Id, int Dakika);

/// <summary>Fişi basılacak online sipariş.</summary>
public sealed record YazdirilacakOnlineSiparis(Guid Id, string Kod);

/// <summary>Siparişler ekranının satırı; IptalNedenleri platformun bu sipariş için sunduklarıdır.</summary>
public sealed record OnlineSiparisSatiri(
    Guid Id, OnlinePlatform Platform, string PlatformAdi, string Kod, string MusteriAdi, string? Telefon, string? Adres,
    string? Not, Para Toplam, OnlineDurum Durum, string DurumAdi, bool KendiKurye, bool GelAl, int? HazirlamaDakika,
    string? KuryeAdi, string? IptalNedeni, DateTimeOffset OlusturmaZamani, int GecenDakika, IReadOnlyList<string> Kalemler,
    IReadOnlyList<OnlineIptalNedeni> IptalNedenleri);

/// <summary>
/// Platformun kartı: istemcisi yoksa Yakinda; Entegre, istemcisi olup ayarda açık olan. MagazaAcik kasadan son
/// verilen durumdur (platform sorulmaz; hiç verilmediyse null).
/// </summary>
public sealed record OnlinePlatformDurumu(
    OnlinePlatform Platform, string Ad, bool Yakinda, bool Entegre, bool? MagazaAcik, bool UrunYonetimiVar);

/// <summary>
/// Trendyol Yemek ve Migros Yemek siparişlerini kasaya alır ve adım adım ilerletir (kabul, hazır, yola çıktı, teslim, iptal,
/// kurye); yazdırma ve iptal işaretlerini tutar; mağazayı ve menüdeki ürünleri satışa açıp kapatır.
/// </summary>
public sealed class OnlineSiparisServisi
{
    // Platformun saati kasanınkinden kayabilir; son sorgunun bu kadar öncesinden yeniden sorulur.
    private static readonly TimeSpan Pay = TimeSpan.FromMinutes(5);

    private readonly IOnlineSiparisDeposu _siparisler;
    private readonly IEnumerable<IOnlinePlatformIstemcisi> _istemciler;
    private readonly IAyarDeposu _ayarlar;
    private readonly IKuryeDeposu _kuryeler;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public OnlineSiparisServisi(IOnlineSiparisDeposu siparisler, IEnumerable<IOnlinePlatformIstemcisi> istemciler,
        IAyarDeposu ayarlar, IKuryeDeposu kuryeler, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _siparisler = siparisler;
        _istemciler = istemciler;
        _ayarlar = ayarlar;
        _kuryeler = kuryeler;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    /// <summary>
    /// Today's local date as yyyy-MM-dd, the day key passed to the order repository queries.
    /// </summary>
    private string Bugun => _zaman.Simdi.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>Açık platformlardan son değişen siparişleri alır; bağlantı hatasını fırlatmaz, özete yazar.</summary>
    public async Task<OnlineOzet> SenkronizeVeOzetAsync(Guid subeId)
    {
        // One timestamp for the whole round, taken before any fetch, so every platform's ":son"
        // marker records the same moment; changes made while fetching are picked up in the next
        // round.
        var simdi = _zaman.Simdi;
        var (aktif, sesli, hatalar) = (false, false, new List<string>());
        foreach (var istemci in _istemciler)
        {
            var ayar = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, istemci.Platform);
            if (!ayar.Aktif) continue;
            (aktif, sesli) = (true, sesli || ayar.SesliUyari);
            var sonAnahtar = OnlineAyarServisi.Anahtar(istemci.Platform) + ":son";
            // With no marker yet, the first pull reaches back one day; later pulls start Pay (5
            // minutes) before the last success, e.g. a success at 10:00 makes the next pull ask
            // from 09:55, so the same order can arrive twice and IsleAsync must cope with repeats.
            var son = await _ayarlar.OkuAsync(sonAnahtar, simdi.AddDays(-1));
            try
            {
                foreach (var gelen in await istemci.SiparisleriGetirAsync(ayar, son - Pay))
                    await IsleAsync(subeId, istemci.Platform, gelen);
                // The marker advances only when fetching and processing all succeeded; after a
                // UygulamaHatasi it stays put, so the next round asks for the same window again.
                // Other exception types are not caught and leave the method.
                await _ayarlar.YazAsync(sonAnahtar, simdi);
            }
            catch (UygulamaHatasi e)
            {
                var ad = OnlineAyarServisi.PlatformAdi(istemci.Platform);
                // Avoids a doubled prefix: a message that already starts with the platform's
                // display name is kept as is, otherwise the name and a colon are put in front.
                hatalar.Add(e.Message.StartsWith(ad) ? e.Message : $"{ad}: {e.Message}");
            }
        }
        // A single commit covers inserted and updated orders and the markers of all platforms,
        // including the ones that failed.
        await _isBirimi.KaydetAsync();
        // Messages of several platforms are joined with spaces into one string; Hata is null only
        // if every enabled platform succeeded, and Aktif is true if at least one platform is
        // enabled.
        return new OnlineOzet(aktif, sesli, hatalar.Count == 0 ? null : string.Join(" ", hatalar));
    }

    private async Task IsleAsync(Guid subeId, OnlinePlatform platform, OnlineGelenSiparis g)
    {
        // Looks up by the platform's external id, so an order fetched again in an overlapping
        // window updates the stored row instead of adding a second one.
        var siparis = await _siparisler.DisKimlikleGetirAsync(platform, g.DisKimlik);
        if (siparis is null)
        {
            siparis = OnlineSiparis.Olustur(subeId, platform, g.DisKimlik, g.SubeKodu, g.Kimlik, g.SiparisNo, g.MusteriAdi,
                g.MusteriTelefon, g.MusteriAdres, g.Notu, g.OdemeYontemi, g.Toplam, teslimatUcreti: g.TeslimatUcreti,
                gelAl: g.GelAl, kendiKurye: g.MigrosGelirGetirir, g.Kalemler, g.OlusturmaUtc, g.PlatformDurumu,
                hazirlamaDk: g.Teslimat);
            await _siparisler.EkleAsync(siparis);
        }
        // Runs for new and existing orders alike, so a freshly created order also has the
        // platform's current status applied at once.
        siparis.PlatformDurumunuIsle(g.Durum, g.PlatformDurumu, g.GuncellemeUtc, g.IptalNedeni);
    }

    public Task<int> YeniSayisiAsync(Guid subeId) => _siparisler.YeniSayisiAsync(subeId);

    /// <summary>
    /// Counts only today's orders, so cancellations from earlier days are never counted.
    /// </summary>
    public async Task<int> GorulmemisIptalSayisiAsync(Guid subeId) => (await GorulmemisIptallerAsync(subeId)).Count;

    /// <summary>
    /// Marks exactly the set the count reports, so right after this call GorulmemisIptalSayisiAsync
    /// returns zero.
    /// </summary>
    public async Task IptalleriGorulduIsaretleAsync(Guid subeId)
    {
        foreach (var siparis in await GorulmemisIptallerAsync(subeId))
            siparis.IptalGorulduIsaretle();
        await _isBirimi.KaydetAsync();
    }

    private async Task<List<OnlineSiparis>> GorulmemisIptallerAsync(Guid subeId)
        => (await _siparisler.GunlukAsync(subeId, Bugun))
            .Where(s => s.Durum == OnlineDurum.Iptal && !s.IptalGoruldu).ToList();

    /// <summary>
    /// Only new orders of enabled platforms with auto-accept on; the time is the order's own
    /// preparation minutes if set, otherwise the platform default, e.g. no time on the order and a
    /// default of 25 gives 25.
    /// </summary>
    public async Task<IReadOnlyList<OtomatikKabulAdayi>> OtomatikKabulAdaylariAsync(Guid subeId)
        => (await AcikSiparislerAsync(subeId))
            .Where(x => x.Siparis.Durum == OnlineDurum.Yeni && x.Ayar.OtomatikKabul)
            .Select(x => new OtomatikKabulAdayi(x.Siparis.Id, x.Siparis.HazirlamaDakika ?? x.Ayar.VarsayilanHazirlikDk))
            .ToList();

    /// <summary>Bitmemiş ve bugünün siparişleri, en yeni önce.</summary>
    public async Task<IReadOnlyList<OnlineSiparisSatiri>> ListeAsync(Guid subeId)
    {
        var simdi = _zaman.Simdi;
        // GecenDakika truncates, so 4 minutes 59 seconds shows as 4. Cancel reasons come from the
        // platform's client for the order's courier mode; a platform without a registered client
        // gets an empty list instead of an error.
        return [.. (await _siparisler.AktifVeGunlukAsync(subeId, Bugun)).OrderByDescending(s => s.OlusturmaZamani)
            .Select(s => new OnlineSiparisSatiri(s.Id, s.Platform, OnlineAyarServisi.PlatformAdi(s.Platform), s.SiparisKodu,
                s.MusteriAdi, s.Telefon, s.Adres, s.MusteriNotu, s.Toplam, s.Durum, DurumAdi(s.Durum), s.KendiKurye, s.GelAl,
                s.HazirlamaDakika, s.KuryeAdi, s.IptalNedeni, s.OlusturmaZamani, (int)(simdi - s.OlusturmaZamani).TotalMinutes,
                [.. s.Kalemler.Select(k => $"{k.Adet} × {k.Ad}")],
                _istemciler.FirstOrDefault(i => i.Platform == s.Platform)?.IptalNedenleri(s.KendiKurye) ?? []))];
    }

    /// <summary>
    /// Any status not listed above is shown as "İptal".
    /// </summary>
    private static string DurumAdi(OnlineDurum durum) => durum switch
    {
        OnlineDurum.Yeni => "Yeni",
        OnlineDurum.Hazirlaniyor => "Hazırlanıyor",
        OnlineDurum.Hazir => "Hazır",
        OnlineDurum.YolaCikti => "Yolda",
        OnlineDurum.Teslim => "Teslim edildi",
        _ => "İptal",
    };

    public Task KabulEtAsync(Guid siparisId, int hazirlamaDk)
        => IlerletAsync(siparisId, (s, simdi) => s.KabulEdildi(hazirlamaDk, simdi), (i, a, s) => i.KabulAsync(a, s, hazirlamaDk));

    public Task HazirAsync(Guid siparisId)
        => IlerletAsync(siparisId, (s, simdi) => s.HazirOldu(simdi), (i, a, s) => i.HazirAsync(a, s));

    public Task YolaCiktiAsync(Guid siparisId)
        => IlerletAsync(siparisId, (s, simdi) => s.YolaCikti(simdi), (i, a, s) => i.YolaCiktiAsync(a, s));

    public Task TeslimEtAsync(Guid siparisId)
        => IlerletAsync(siparisId, (s, simdi) => s.TeslimEdildi(simdi), (i, a, s) => i.TeslimAsync(a, s));

    public Task IptalEtAsync(Guid siparisId, OnlineIptalNedeni neden)
        => IlerletAsync(siparisId, (s, simdi) =>
        {
            s.IptalEdildi(neden.Ad, simdi);
            s.IptalGorulduIsaretle(); // kasanın kendi iptali yeni sayılmaz
        }, (i, a, s) => i.IptalAsync(a, s, neden.Kod));

    // Önce kuralları sınar, sonra platforma bildirir; platform reddederse kasada da değişmez.
    private async Task IlerletAsync(Guid siparisId, Action<OnlineSiparis, DateTimeOffset> adim,
        Func<IOnlinePlatformIstemcisi, PlatformAyari, OnlineSiparis, Task> bildir)
    {
        // The step and the platform call share one current time read here. The stored setting is
        // passed whether or not the platform is enabled; a missing client makes Istemci throw
        // after the local step has run but before anything is committed.
        var siparis = await SiparisAsync(siparisId);
        adim(siparis, _zaman.Simdi);
        var ayar = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, siparis.Platform);
        await bildir(OnlineAyarServisi.Istemci(_istemciler, siparis.Platform), ayar, siparis);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>İşletmenin kendi götürdüğü siparişe kurye seçer (yalnız kasada tutulur).</summary>
    public async Task KuryeAtaAsync(Guid siparisId, Guid kuryeId)
    {
        // Throws if the courier id is unknown; no platform call is made for this step.
        var siparis = await SiparisAsync(siparisId);
        var kurye = await _kuryeler.GetirAsync(kuryeId) ?? throw new UygulamaHatasi("Kurye bulunamadı.");
        siparis.KuryeAta(kurye.Id, kurye.Ad);
        await _isBirimi.KaydetAsync();
    }

    private async Task<OnlineSiparis> SiparisAsync(Guid id)
        => await _siparisler.GetirAsync(id) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");

    /// <summary>
    /// Gives keys like "online:MigrosYemek:magaza", holding the last open or closed value sent to
    /// that platform.
    /// </summary>
    private static string MagazaAnahtari(OnlinePlatform platform) => OnlineAyarServisi.Anahtar(platform) + ":magaza";

    public async Task<IReadOnlyList<OnlinePlatformDurumu>> PlatformlarAsync()
    {
        var liste = new List<OnlinePlatformDurumu>();
        // Walks every enum value rather than only registered clients, so each platform gets
        // exactly one card, in enum order.
        foreach (var platform in Enum.GetValues<OnlinePlatform>())
        {
            var istemci = _istemciler.FirstOrDefault(i => i.Platform == platform);
            var ayar = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, platform);
            liste.Add(new(platform, OnlineAyarServisi.PlatformAdi(platform), istemci is null, istemci is not null && ayar.Aktif,
                await _ayarlar.OkuAsync<bool?>(MagazaAnahtari(platform), null), istemci?.UrunYonetimiVar == true));
        }
        return liste;
    }

    public async Task MagazaDurumuAyarlaAsync(OnlinePlatform platform, bool acik)
    {
        var ayar = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, platform);
        // The platform is told first; if that throws, the stored ":magaza" flag keeps its old
        // value, so the card does not show a state the platform refused.
        await OnlineAyarServisi.Istemci(_istemciler, platform).MagazaDurumuAyarlaAsync(ayar, acik);
        await _ayarlar.YazAsync(MagazaAnahtari(platform), acik);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>
    /// Menu reads and product status changes go straight to the platform; nothing is stored or
    /// committed locally.
    /// </summary>
    public async Task<IReadOnlyList<OnlineMenuKategori>> MenuAsync(OnlinePlatform platform)
        => await OnlineAyarServisi.Istemci(_istemciler, platform)
            .MenuGetirAsync(await OnlineAyarServisi.AyarOkuAsync(_ayarlar, platform));

    public async Task UrunDurumuAyarlaAsync(OnlinePlatform platform, string urunKimligi, bool acik)
        => await OnlineAyarServisi.Istemci(_istemciler, platform)
            .UrunDurumuAyarlaAsync(await OnlineAyarServisi.AyarOkuAsync(_ayarlar, platform), urunKimligi, acik);

    /// <summary>
    /// Unfinished orders of enabled platforms with auto-print on that are not yet printed, oldest
    /// first, so receipts come out in arrival order.
    /// </summary>
    public async Task<IReadOnlyList<YazdirilacakOnlineSiparis>> YazdirilacaklarAsync(Guid subeId)
        => (await AcikSiparislerAsync(subeId))
            .Where(x => !x.Siparis.Yazdirildi && x.Ayar.OtomatikYazdir)
            .Select(x => new YazdirilacakOnlineSiparis(x.Siparis.Id, x.Siparis.SiparisKodu))
            .ToList();

    public async Task YazdirildiIsaretleAsync(IReadOnlyList<Guid> siparisIdleri)
    {
        // An unknown id is skipped instead of failing the whole batch.
        foreach (var id in siparisIdleri)
            (await _siparisler.GetirAsync(id))?.YazdirildiIsaretle();
        await _isBirimi.KaydetAsync();
    }

    // Bitmemiş siparişler, açık platformlarının ayarıyla, geliş sırasıyla.
    private async Task<IEnumerable<(OnlineSiparis Siparis, PlatformAyari Ayar)>> AcikSiparislerAsync(Guid subeId)
    {
        // Settings are read once per registered client rather than once per order. Orders of a
        // platform with no client or a disabled setting are dropped by the Where, so
        // ayarlar[s.Platform] in the final Select always finds its key.
        var ayarlar = new Dictionary<OnlinePlatform, PlatformAyari>();
        foreach (var istemci in _istemciler)
            ayarlar[istemci.Platform] = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, istemci.Platform);
        // The filter, sort and projection are deferred until the caller enumerates, which both
        // callers do at once with ToList.
        return (await _siparisler.AktifVeGunlukAsync(subeId, Bugun))
            .Where(s => !s.Bitti && ayarlar.GetValueOrDefault(s.Platform) is { Aktif: true })
            .OrderBy(s => s.OlusturmaZamani)
            .Select(s => (s, ayarlar[s.Platform]));
    }
}
