/*
 * Keeps the boss panel connection setting under the "panel" key and the last send result under
 * "panel:gonderim" in the settings store, and passes calls on to the panel client. User, session
 * and pairing calls all go through BaglantiAsync, which refuses to go on unless the panel is
 * enabled and has a key. GonderAsync builds a JSON summary and a product detail from today's data,
 * sends the detail only when the summary changed or when forced, and records success or error
 * instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Online;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Screen model: the stored connection setting together with the last send outcome.
/// </summary>
public sealed record PanelDurumu(bool Aktif, string Adres, string Anahtar, DateTimeOffset? SonBasari, string? SonHata);

/// <summary>
/// Gonderildi is false both when sending is switched off and when it failed; Hata is set only in
/// the second case.
/// </summary>
public sealed record PanelGonderimSonucu(bool Gonderildi, string? Hata);

/// <summary>
/// Boss paneli: aktivasyon, bağlantı ayarı, özetin gönderimi, telefon eşleştirme ve panel kullanıcıları.
/// Panel kapalıyken ya da aktivasyon yokken dışarıya hiçbir şey gönderilmez.
/// </summary>
public sealed class PanelServisi
{
    private const string AyarAnahtari = "panel";
    private const string GonderimAnahtari = "panel:gonderim";
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads); the anonymous property names in
    /// VeriAsync are already camelCase, so they go out unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IPanelIstemcisi _istemci;
    private readonly IAyarDeposu _ayarlar;
    private readonly ISiparisDeposu _siparisler;
    private readonly IVardiyaDeposu _vardiyalar;
    private readonly IOnlineSiparisDeposu _online;
    private readonly IStokDeposu _stok;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public PanelServisi(IPanelIstemcisi istemci, IAyarDeposu ayarlar, ISiparisDeposu siparisler, IVardiyaDeposu vardiyalar,
        IOnlineSiparisDeposu online, IStokDeposu stok, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _istemci = istemci;
        _ayarlar = ayarlar;
        _siparisler = siparisler;
        _vardiyalar = vardiyalar;
        _online = online;
        _stok = stok;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    public Task<PanelDurumu> AyarlariOkuAsync() => DurumAsync();

    public async Task<PanelDurumu> DurumAsync()
    {
        var ayar = await AyarAsync();
        var gonderim = await GonderimAsync();
        return new(ayar.Aktif, ayar.Adres, ayar.Anahtar, gonderim.SonBasari, gonderim.SonHata);
    }

    public async Task KaydetAsync(bool aktif, string adres, string anahtar)
    {
        adres = adres.Trim();
        anahtar = anahtar.Trim();
        // An address is required when enabling and checked whenever one is typed; turning the
        // panel off with an empty address is allowed.
        if (aktif || adres.Length > 0) AdresDenetle(adres);
        // Yeni anahtar ancak panel sunucusu kabul ederse saklanır.
        if (anahtar.Length > 0 && anahtar != (await AyarAsync()).Anahtar) await BaglantiyiDeneAsync(adres, anahtar);
        // The whole setting is replaced, so saving with a blank key stores a blank key and
        // BaglantiAsync then refuses later calls.
        await _ayarlar.YazAsync(AyarAnahtari, new PanelAyari(aktif, adres, anahtar));
        await _isBirimi.KaydetAsync();
    }

    /// <summary>
    /// Uses the stored address, not one typed on screen, so the address must be saved first. The
    /// machine name is sent with the code; the returned key is stored, the panel is switched on,
    /// and the name from the response is returned for display.
    /// </summary>
    public async Task<string> AktiveEtAsync(string kod)
    {
        kod = kod.Trim();
        if (kod.Length == 0) throw new UygulamaHatasi("Aktivasyon kodunu yazın.");
        var ayar = await AyarAsync();
        if (ayar.Adres.Length == 0) throw new UygulamaHatasi("Önce panel adresini yazıp kaydedin, sonra kodu kullanın.");
        var aktivasyon = await _istemci.AktiveEtAsync(ayar.Adres, kod, Environment.MachineName);
        await _ayarlar.YazAsync(AyarAnahtari, ayar with { Aktif = true, Anahtar = aktivasyon.Anahtar });
        await _isBirimi.KaydetAsync();
        return aktivasyon.Ad;
    }

    public async Task<PanelKontrolu> BaglantiyiDeneAsync(string adres, string anahtar)
    {
        adres = adres.Trim();
        AdresDenetle(adres);
        // Trims and checks the address but not the key; called from the settings screen and from
        // KaydetAsync.
        return await _istemci.KontrolEtAsync(adres, anahtar);
    }

    public async Task<IReadOnlyList<PanelKullanicisi>> KullanicilarAsync()
    {
        var a = await BaglantiAsync();
        return await _istemci.KullanicilariListeleAsync(a.Adres, a.Anahtar);
    }

    public async Task<PanelKullaniciSonucu> KullaniciEkleAsync(string eposta, string ad)
    {
        eposta = eposta.Trim();
        // Only checks for an "@"; the name is trimmed but may be empty.
        if (!eposta.Contains('@')) throw new UygulamaHatasi("Geçerli bir e-posta adresi yazın.");
        var a = await BaglantiAsync();
        return await _istemci.KullaniciEkleAsync(a.Adres, a.Anahtar, eposta, ad.Trim());
    }

    public async Task<PanelKullaniciSonucu> DavetiYenileAsync(string kullaniciId)
    {
        var a = await BaglantiAsync();
        return await _istemci.DavetiYenileAsync(a.Adres, a.Anahtar, kullaniciId);
    }

    public async Task KullaniciSilAsync(string kullaniciId)
    {
        var a = await BaglantiAsync();
        await _istemci.KullaniciSilAsync(a.Adres, a.Anahtar, kullaniciId);
    }

    public async Task OturumlariKapatAsync()
    {
        var a = await BaglantiAsync();
        await _istemci.OturumlariKapatAsync(a.Adres, a.Anahtar);
    }

    /// <summary>Telefonun okuyacağı tek kullanımlık eşleştirme bağlantısı ve geçerlilik süresi (saniye).</summary>
    public async Task<(string Adres, int Saniye)> EslestirmeAdresiAsync()
    {
        var a = await BaglantiAsync();
        var eslestirme = await _istemci.EslestirmeKoduAsync(a.Adres, a.Anahtar);
        // Trailing slashes are removed so the path is not doubled, e.g. an address ending in "/"
        // with code "a b" gives the address plus "/eslestir/a%20b".
        return (a.Adres.TrimEnd('/') + "/eslestir/" + Uri.EscapeDataString(eslestirme.Kod), eslestirme.Saniye);
    }

    /// <summary>
    /// Özeti gönderir; detay, özet son gönderilenden farklıysa ya da istenirse gider.
    /// Hata fırlatılmaz, sonuçta döner ve durum olarak saklanır.
    /// </summary>
    public async Task<PanelGonderimSonucu> GonderAsync(Guid subeId, bool detayiZorla)
    {
        var ayar = await AyarAsync();
        // Disabled or not yet activated: returns without touching the stored send state, so the
        // last success time and error stay as they were.
        if (!ayar.Aktif || ayar.Anahtar.Length == 0) return new(false, null);

        var gonderim = await GonderimAsync();
        // The data is built before the try, so a failure while reading local data is not caught
        // and is not recorded as a send error.
        var (ozet, detay) = await VeriAsync(subeId);
        try
        {
            await _istemci.GonderAsync(ayar.Adres, ayar.Anahtar, ozet);
            // SonOzet is compared as the exact JSON string; since the summary holds the day and
            // the totals, a new day or any new sale changes it. A failed send leaves SonOzet
            // unchanged, so the next successful send still includes the detail.
            if (detayiZorla || ozet != gonderim.SonOzet)
                await _istemci.DetayGonderAsync(ayar.Adres, ayar.Anahtar, detay);
            // Success replaces the whole record, clearing any old error; on failure SonBasari and
            // SonOzet are kept and only the message is set.
            gonderim = new(_zaman.Simdi, null, ozet);
        }
        catch (UygulamaHatasi ex)
        {
            gonderim = gonderim with { SonHata = ex.Message };
        }
        await _ayarlar.YazAsync(GonderimAnahtari, gonderim);
        await _isBirimi.KaydetAsync();
        return new(gonderim.SonHata is null, gonderim.SonHata);
    }

    /// <summary>Bugünün ödenmiş adisyonlarından, açık vardiyadan, online siparişlerden ve stoktan özet ile detay.</summary>
    private async Task<(string Ozet, string Detay)> VeriAsync(Guid subeId)
    {
        var simdi = _zaman.Simdi;
        // Start of the day in the clock's own offset, e.g. 14:30 +03:00 gives 00:00 +03:00; paid
        // orders are taken from then up to the next midnight, and the same date string is the day
        // key for online orders.
        var gunBasi = new DateTimeOffset(simdi.Date, simdi.Offset);
        var gun = gunBasi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var siparisler = await _siparisler.OdenmisSiparislerAsync(subeId, gunBasi, gunBasi.AddDays(1));
        var vardiya = await _vardiyalar.AcikVardiyaAsync(subeId);
        // Cancelled online orders are left out of both the count and the online turnover.
        var online = (await _online.GunlukAsync(subeId, gun)).Where(o => o.Durum != OnlineDurum.Iptal).ToList();
        var kritik = (await _stok.TumuAsync(subeId)).Where(k => k.Aktif && k.KritikMi).ToList();

        // Payments are grouped by their Anahtar and summed into a map; kritikStok counts only
        // active items flagged as critical.
        var ozet = JsonSerializer.Serialize(new
        {
            gun,
            ciro = siparisler.Sum(s => s.GenelToplam.Tutar),
            adisyon = siparisler.Count,
            odemeler = siparisler.SelectMany(s => s.Odemeler).GroupBy(o => o.Anahtar)
                .ToDictionary(g => g.Key, g => g.Sum(o => o.Tutar.Tutar)),
            vardiyaAcilis = vardiya?.AcilisZamani,
            online = online.Count,
            onlineCiro = online.Sum(o => o.Toplam.Tutar),
            kritikStok = kritik.Count,
        }, Json);
        // Lines are grouped by product name, so different products with the same name merge;
        // quantity sums KalanAdet and amount sums the net line total, highest amount first.
        var detay = JsonSerializer.Serialize(new
        {
            gun,
            urunler = siparisler.SelectMany(s => s.Kalemler).GroupBy(k => k.UrunAdi)
                .Select(g => new { ad = g.Key, adet = g.Sum(k => k.KalanAdet), tutar = g.Sum(k => k.Net.Tutar) })
                .OrderByDescending(u => u.tutar),
            kritikStoklar = kritik.Select(k => new { ad = k.Ad, miktar = k.Miktar }),
        }, Json);
        return (ozet, detay);
    }

    private static void AdresDenetle(string adres)
    {
        // Only absolute http or https addresses pass; a relative path, or text like "host:port"
        // that parses with the host as its scheme, is rejected.
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new UygulamaHatasi("Panel adresi geçersiz. http:// ya da https:// ile başlayan tam adresi yazın.");
    }

    private async Task<PanelAyari> BaglantiAsync()
    {
        var ayar = await AyarAsync();
        if (!ayar.Aktif || ayar.Anahtar.Length == 0)
            throw new UygulamaHatasi("Boss paneli kapalı ya da henüz aktivasyon yapılmadı.");
        return ayar;
    }

    /// <summary>
    /// Fallback when nothing is stored: disabled with an empty address and key, which BaglantiAsync
    /// rejects.
    /// </summary>
    private Task<PanelAyari> AyarAsync() => _ayarlar.OkuAsync(AyarAnahtari, new PanelAyari(false, "", ""));

    private Task<Gonderim> GonderimAsync() => _ayarlar.OkuAsync(GonderimAnahtari, new Gonderim(null, null, null));

    private sealed record PanelAyari(bool Aktif, string Adres, string Anahtar);

    // Arka plandaki gönderim ayarı ezmesin diye ayrı anahtarda durur.
    private sealed record Gonderim(DateTimeOffset? SonBasari, string? SonHata, string? SonOzet);
}
