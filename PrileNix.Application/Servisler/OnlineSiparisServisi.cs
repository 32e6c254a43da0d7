using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Online;

namespace PrileNix.Application.Servisler;

/// <summary>Senkron turunun özeti: açık platform var mı, sesli uyarı istenir mi, bağlantı hatası.</summary>
public sealed record OnlineOzet(bool Aktif, bool SesliUyari, string? Hata);

/// <summary>Kendiliğinden kabul edilecek sipariş ve hazırlık süresi (dakika).</summary>
public sealed record OtomatikKabulAdayi(Guid Id, int Dakika);

/// <summary>Fişi basılacak online sipariş.</summary>
public sealed record YazdirilacakOnlineSiparis(Guid Id, string Kod);

/// <summary>Trendyol Yemek ve Migros Yemek siparişlerini kasaya alır, kabul eder; yazdırma ve iptal işaretlerini tutar.</summary>
public sealed class OnlineSiparisServisi
{
    // Platformun saati kasanınkinden kayabilir; son sorgunun bu kadar öncesinden yeniden sorulur.
    private static readonly TimeSpan Pay = TimeSpan.FromMinutes(5);

    private readonly IOnlineSiparisDeposu _siparisler;
    private readonly IEnumerable<IOnlinePlatformIstemcisi> _istemciler;
    private readonly IAyarDeposu _ayarlar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public OnlineSiparisServisi(IOnlineSiparisDeposu siparisler, IEnumerable<IOnlinePlatformIstemcisi> istemciler,
        IAyarDeposu ayarlar, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _siparisler = siparisler;
        _istemciler = istemciler;
        _ayarlar = ayarlar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    private string Bugun => _zaman.Simdi.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>Açık platformlardan son değişen siparişleri alır; bağlantı hatasını fırlatmaz, özete yazar.</summary>
    public async Task<OnlineOzet> SenkronizeVeOzetAsync(Guid subeId)
    {
        var simdi = _zaman.Simdi;
        var (aktif, sesli, hatalar) = (false, false, new List<string>());
        foreach (var istemci in _istemciler)
        {
            var ayar = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, istemci.Platform);
            if (!ayar.Aktif) continue;
            (aktif, sesli) = (true, sesli || ayar.SesliUyari);
            var sonAnahtar = OnlineAyarServisi.Anahtar(istemci.Platform) + ":son";
            var son = await _ayarlar.OkuAsync(sonAnahtar, simdi.AddDays(-1));
            try
            {
                foreach (var gelen in await istemci.SiparisleriGetirAsync(ayar, son - Pay))
                    await IsleAsync(subeId, istemci.Platform, gelen);
                await _ayarlar.YazAsync(sonAnahtar, simdi);
            }
            catch (UygulamaHatasi e)
            {
                var ad = OnlineAyarServisi.PlatformAdi(istemci.Platform);
                hatalar.Add(e.Message.StartsWith(ad) ? e.Message : $"{ad}: {e.Message}");
            }
        }
        await _isBirimi.KaydetAsync();
        return new OnlineOzet(aktif, sesli, hatalar.Count == 0 ? null : string.Join(" ", hatalar));
    }

    private async Task IsleAsync(Guid subeId, OnlinePlatform platform, OnlineGelenSiparis g)
    {
        var siparis = await _siparisler.DisKimlikleGetirAsync(platform, g.DisKimlik);
        if (siparis is null)
        {
            siparis = OnlineSiparis.Olustur(subeId, platform, g.DisKimlik, g.SubeKodu, g.Kimlik, g.SiparisNo, g.MusteriAdi,
                g.MusteriTelefon, g.MusteriAdres, g.Notu, g.OdemeYontemi, g.Toplam, teslimatUcreti: g.Indirim,
                gelAl: g.KartOdemesi, kendiKurye: g.MigrosGelirGetirir, g.Kalemler, g.OlusturmaUtc, g.PlatformDurumu,
                hazirlamaDk: g.Teslimat);
            await _siparisler.EkleAsync(siparis);
        }
        siparis.PlatformDurumunuIsle(g.Durum, g.PlatformDurumu, g.GuncellemeUtc, g.IptalNedeni);
    }

    public Task<int> YeniSayisiAsync(Guid subeId) => _siparisler.YeniSayisiAsync(subeId);

    public async Task<int> GorulmemisIptalSayisiAsync(Guid subeId) => (await GorulmemisIptallerAsync(subeId)).Count;

    public async Task IptalleriGorulduIsaretleAsync(Guid subeId)
    {
        foreach (var siparis in await GorulmemisIptallerAsync(subeId))
            siparis.IptalGorulduIsaretle();
        await _isBirimi.KaydetAsync();
    }

    private async Task<List<OnlineSiparis>> GorulmemisIptallerAsync(Guid subeId)
        => (await _siparisler.GunlukAsync(subeId, Bugun))
            .Where(s => s.Durum == OnlineDurum.Iptal && !s.IptalGoruldu).ToList();

    public async Task<IReadOnlyList<OtomatikKabulAdayi>> OtomatikKabulAdaylariAsync(Guid subeId)
        => (await AcikSiparislerAsync(subeId))
            .Where(x => x.Siparis.Durum == OnlineDurum.Yeni && x.Ayar.OtomatikKabul)
            .Select(x => new OtomatikKabulAdayi(x.Siparis.Id, x.Siparis.HazirlamaDakika ?? x.Ayar.VarsayilanHazirlikDk))
            .ToList();

    /// <summary>Önce kuralları sınar, sonra platforma bildirir; platform reddederse kasada da kabul edilmez.</summary>
    public async Task KabulEtAsync(Guid siparisId, int hazirlamaDk)
    {
        var siparis = await _siparisler.GetirAsync(siparisId) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");
        siparis.KabulEdildi(hazirlamaDk, _zaman.Simdi);
        var ayar = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, siparis.Platform);
        await OnlineAyarServisi.Istemci(_istemciler, siparis.Platform).KabulAsync(ayar, siparis, hazirlamaDk);
        await _isBirimi.KaydetAsync();
    }

    public async Task<IReadOnlyList<YazdirilacakOnlineSiparis>> YazdirilacaklarAsync(Guid subeId)
        => (await AcikSiparislerAsync(subeId))
            .Where(x => !x.Siparis.Yazdirildi && x.Ayar.OtomatikYazdir)
            .Select(x => new YazdirilacakOnlineSiparis(x.Siparis.Id, x.Siparis.SiparisKodu))
            .ToList();

    public async Task YazdirildiIsaretleAsync(IReadOnlyList<Guid> siparisIdleri)
    {
        foreach (var id in siparisIdleri)
            (await _siparisler.GetirAsync(id))?.YazdirildiIsaretle();
        await _isBirimi.KaydetAsync();
    }

    // Bitmemiş siparişler, açık platformlarının ayarıyla, geliş sırasıyla.
    private async Task<IEnumerable<(OnlineSiparis Siparis, PlatformAyari Ayar)>> AcikSiparislerAsync(Guid subeId)
    {
        var ayarlar = new Dictionary<OnlinePlatform, PlatformAyari>();
        foreach (var istemci in _istemciler)
            ayarlar[istemci.Platform] = await OnlineAyarServisi.AyarOkuAsync(_ayarlar, istemci.Platform);
        return (await _siparisler.AktifVeGunlukAsync(subeId, Bugun))
            .Where(s => !s.Bitti && ayarlar.GetValueOrDefault(s.Platform) is { Aktif: true })
            .OrderBy(s => s.OlusturmaZamani)
            .Select(s => (s, ayarlar[s.Platform]));
    }
}
