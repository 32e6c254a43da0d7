/*
 * Keeps customers' loyalty cards in step with a cloud customer page. The settings (active flag,
 * address, API key) and the send record (last sent card fingerprint per customer, last success
 * time, last error) are stored under two separate keys. Sending builds cards in MusterilerAsync,
 * keeps those whose SHA-256 fingerprint differs from the stored one in Bekleyenler, pushes them
 * one by one in GonderAsync and records the new fingerprints, so any change to a card makes it
 * pending again. Consents travel the other way: fetched by token, matched to customers by
 * recomputing each customer's HMAC token, saved, then acknowledged to the cloud.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Sadakat;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Bekleyen is 0 whenever the service is inactive.
/// </summary>
public sealed record BulutDurumu(bool Aktif, string Adres, string ApiAnahtari, int Bekleyen, DateTimeOffset? SonBasari, string? SonHata);

/// <summary>
/// Gonderilen plus Kalan equals the pending count at the start of the send; Hata is the first error
/// message, or null.
/// </summary>
public sealed record BulutGonderimSonucu(int Gonderilen, int Kalan, string? Hata);

/// <summary>
/// Müşteri sayfası (sadakat bulutu): her müşterinin damga kartı bulutta kendi sayfasındadır, KVKK onayı oradan gelir.
/// Bekleyen müşteri, buluttaki kartı son gönderilenden farklı olandır; bu yüzden damga, ödül, onay ya da kural
/// değişikliği müşteriyi kendiliğinden bekleyenlere katar.
/// </summary>
public sealed class SadakatBulutServisi
{
    /// <summary>
    /// Settings key; the send record lives under GonderimAnahtari, which TumunuIsaretleAsync
    /// clears.
    /// </summary>
    private const string AyarAnahtari = "sadakat-bulut";
    private const string GonderimAnahtari = "sadakat-bulut:gonderim";

    private readonly IBulutIstemcisi _istemci;
    private readonly IAyarDeposu _ayarlar;
    private readonly IMusteriDeposu _musteriler;
    private readonly ISadakatHesabiDeposu _hesaplar;
    private readonly ISubeDeposu _subeler;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public SadakatBulutServisi(IBulutIstemcisi istemci, IAyarDeposu ayarlar, IMusteriDeposu musteriler,
        ISadakatHesabiDeposu hesaplar, ISubeDeposu subeler, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _istemci = istemci;
        _ayarlar = ayarlar;
        _musteriler = musteriler;
        _hesaplar = hesaplar;
        _subeler = subeler;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    public async Task<BulutDurumu> DurumAsync(CancellationToken ct = default)
    {
        var ayar = await AyarAsync(ct);
        var gonderim = await GonderimAsync(ct);
        // Counting pending customers builds every card, so this is only done when the service is
        // active.
        var bekleyen = ayar.Aktif ? Bekleyenler(await MusterilerAsync(ayar, null, ct), gonderim).Count : 0;
        return new(ayar.Aktif, ayar.Adres, ayar.ApiAnahtari, bekleyen, gonderim.SonBasari, gonderim.SonHata);
    }

    public async Task KaydetAsync(bool aktif, string adres, string apiAnahtari, CancellationToken ct = default)
    {
        // The address may be left empty only when disabling; otherwise it must be an absolute http
        // or https address.
        adres = Adres(adres, bosOlabilir: !aktif);
        apiAnahtari = apiAnahtari.Trim();
        await _ayarlar.YazAsync(AyarAnahtari, new BulutAyari(aktif, adres, apiAnahtari), ct);
        // Writes are committed together in this unit of work.
        await _isBirimi.KaydetAsync(ct);
    }

    public Task BaglantiyiDeneAsync(string adres, string apiAnahtari, CancellationToken ct = default)
    {
        adres = Adres(adres, bosOlabilir: false);
        // Uses the given values, not the saved ones, and writes nothing.
        return _istemci.KontrolEtAsync(adres, apiAnahtari.Trim(), ct);
    }

    /// <summary>Bütün müşterileri yeniden gönderilecek sayar; müşteri sayısını döner.</summary>
    public async Task<int> TumunuIsaretleAsync(CancellationToken ct = default)
    {
        // Emptying Gonderilen makes every fingerprint mismatch, so all customers become pending;
        // `with` keeps SonBasari and SonHata.
        await _ayarlar.YazAsync(GonderimAnahtari, await GonderimAsync(ct) with { Gonderilen = new Dictionary<Guid, string>() }, ct);
        await _isBirimi.KaydetAsync(ct);
        return (await _musteriler.TumuAsync(ct)).Count;
    }

    /// <summary>Bekleyen müşterileri gönderir; ilk hatada durur, hata sonuçta döner ve durum olarak saklanır. Kapalıyken bir şey yapmaz.</summary>
    public async Task<BulutGonderimSonucu> BekleyenleriGonderAsync(Guid subeId, CancellationToken ct = default)
    {
        var ayar = await AyarAsync(ct);
        // When inactive, nothing is read or sent and an empty result (0, 0, null) comes back.
        return ayar.Aktif ? await GonderAsync(ayar, await MusterilerAsync(ayar, null, ct), ct) : new(0, 0, null);
    }

    /// <summary>Buluttaki onayları müşterilere işler, alındıklarını buluta bildirir; işlenen onay sayısını döner.</summary>
    public async Task<int> OnaylariAlAsync(CancellationToken ct = default)
    {
        var ayar = await AyarAsync(ct);
        if (!ayar.Aktif) return 0;
        var onaylar = await _istemci.OnaylariGetirAsync(ayar.Adres, ayar.ApiAnahtari, ct);
        if (onaylar.Count == 0) return 0;
        // Tokens are keyed by recomputing each customer's HMAC, so a changed API key yields
        // different tokens.
        var musteriler = (await _musteriler.TumuAsync(ct)).ToDictionary(m => Jeton(ayar, m.Id));
        var islenen = 0;
        foreach (var onay in onaylar)
        {
            // Unknown tokens and customers who already consented are skipped and not counted.
            if (musteriler.TryGetValue(onay.Token, out var m) && !m.KvkkOnayi)
            {
                m.OnayVer(onay.Zaman, "bulut");
                islenen++;
            }
        }
        // Consents are saved before they are acknowledged; if acknowledging fails they are fetched
        // again later and skipped, since those customers now have KvkkOnayi set.
        await _isBirimi.KaydetAsync(ct);
        // Every fetched token is acknowledged, including the skipped ones.
        await _istemci.OnaylariBildirAsync(ayar.Adres, ayar.ApiAnahtari, [.. onaylar.Select(o => o.Token)], ct);
        return islenen;
    }

    public async Task<bool> AktifMiAsync() => (await AyarAsync()).Aktif;

    /// <summary>Müşterinin sayfasının adresi (QR); müşteri okuttuğunda sayfası hazır olsun diye kartı önce gönderilir.</summary>
    public async Task<string> QrAdresiAsync(Guid musteriId, Guid subeId)
    {
        var ayar = await AyarAsync();
        // Three failures throw: inactive service, unknown customer, or a send error; an unchanged
        // card sends nothing and passes.
        if (!ayar.Aktif) throw new UygulamaHatasi("Müşteri sayfası kapalı. Sadakat bulutu ayarından açın.");
        var musteri = await MusterilerAsync(ayar, musteriId);
        if (musteri.Count == 0) throw new UygulamaHatasi("Müşteri bulunamadı.");
        if ((await GonderAsync(ayar, musteri)).Hata is { } hata) throw new UygulamaHatasi(hata);
        // The trailing slash trimmed in Adres keeps this join to a single "/m/".
        return ayar.Adres + "/m/" + musteri[0].Token;
    }

    /// <summary>
    /// A customer that cannot be found counts as not consenting.
    /// </summary>
    public async Task<bool> OnayliMiAsync(Guid musteriId) => (await _musteriler.GetirAsync(musteriId))?.KvkkOnayi ?? false;

    private async Task<BulutGonderimSonucu> GonderAsync(BulutAyari ayar, IReadOnlyList<BulutMusteri> musteriler, CancellationToken ct = default)
    {
        var gonderim = await GonderimAsync(ct);
        var bekleyenler = Bekleyenler(musteriler, gonderim);
        // With nothing pending, the send record is left untouched, including SonBasari and
        // SonHata.
        if (bekleyenler.Count == 0) return new(0, 0, null);

        // The business name shown on cards comes from the first branch, or is empty.
        var isletme = (await _subeler.IlkAsync(ct))?.Ad ?? "";
        // A copy of the stored fingerprints, so customers outside this batch keep their entries.
        var gonderilen = new Dictionary<Guid, string>(gonderim.Gonderilen);
        string? hata = null;
        var sayi = 0;
        foreach (var m in bekleyenler)
        {
            try
            {
                await _istemci.GonderAsync(ayar.Adres, ayar.ApiAnahtari, isletme, m, ct);
                // A fingerprint is recorded only after its card was sent successfully.
                gonderilen[m.Id] = Iz(m);
                sayi++;
            }
            catch (UygulamaHatasi ex)
            {
                hata = ex.Message;
                break;
            }
        }
        // Progress made before an error is still saved. SonBasari moves to now only when no error
        // occurred, and a successful run resets SonHata to null.
        await _ayarlar.YazAsync(GonderimAnahtari, new Gonderim(gonderilen, hata is null ? _zaman.Simdi : gonderim.SonBasari, hata), ct);
        await _isBirimi.KaydetAsync(ct);
        // E.g. 5 pending with the third failing gives (2, 3, message): the failed card and those
        // after it stay pending.
        return new(sayi, bekleyenler.Count - sayi, hata);
    }

    private static List<BulutMusteri> Bekleyenler(IEnumerable<BulutMusteri> musteriler, Gonderim gonderim)
        => [.. musteriler.Where(m => gonderim.Gonderilen.GetValueOrDefault(m.Id) != Iz(m))];

    /// <summary>Bulutta gösterilecek kartlar: hepsi ya da tek müşteri (hesabı yoksa boş kartla).</summary>
    private async Task<IReadOnlyList<BulutMusteri>> MusterilerAsync(BulutAyari ayar, Guid? musteriId, CancellationToken ct = default)
    {
        // One timestamp for every card, so stamp expiry is judged consistently across the batch.
        var simdi = _zaman.Simdi;
        BulutMusteri Kart(Musteri m, SadakatHesabi? h)
        {
            // A customer without an account is shown with a freshly opened, empty account.
            h ??= SadakatHesabi.Ac(m.Id);
            // Stamps older than GecerlilikAy months before simdi are dropped; the rest are sorted
            // ascending, so the last one is the newest.
            var damgalar = h.Damgalar.Where(d => d > simdi.AddMonths(-h.Kural.GecerlilikAy)).Order().ToList();
            return new(m.Id, Jeton(ayar, m.Id), m.AdSoyad, damgalar.Count, h.Kural.OdulIcinDamga, h.KullanilabilirOdul,
                h.ToplamKazanilanOdul, damgalar.Count > 0 ? damgalar[^1] : null, damgalar, m.KvkkOnayi);
        }

        // For a single customer, one that cannot be found gives an empty list.
        if (musteriId is { } id)
            return await _musteriler.GetirAsync(id, ct) is { } tek ? [Kart(tek, await _hesaplar.MusteriIdyleGetirAsync(id, ct))] : [];
        var hesaplar = (await _hesaplar.TumuAsync(ct)).ToDictionary(h => h.MusteriId);
        return [.. (await _musteriler.TumuAsync(ct)).Select(m => Kart(m, hesaplar.GetValueOrDefault(m.Id)))];
    }

    /// <summary>Sayfa adresindeki jeton: müşteri kimliğinin API anahtarıyla imzası; kimliği açık etmez, saklanması gerekmez.</summary>
    private static string Jeton(BulutAyari ayar, Guid musteriId)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(ayar.ApiAnahtari), musteriId.ToByteArray()))[..24];

    /// <summary>Gönderilen kartın özeti; kart değişince müşteri yeniden bekleyenlere girer.</summary>
    private static string Iz(BulutMusteri m)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(m)))[..16];

    private static string Adres(string adres, bool bosOlabilir)
    {
        // Surrounding spaces and trailing slashes are removed before validation.
        adres = adres.Trim().TrimEnd('/');
        if (adres.Length == 0 && bosOlabilir) return adres;
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new UygulamaHatasi("Müşteri sayfası adresi geçersiz. http:// ya da https:// ile başlayan tam adresi yazın.");
        return adres;
    }

    /// <summary>
    /// With nothing stored, the service is inactive with an empty address and key.
    /// </summary>
    private Task<BulutAyari> AyarAsync(CancellationToken ct = default)
        => _ayarlar.OkuAsync(AyarAnahtari, new BulutAyari(false, "", ""), ct);

    /// <summary>
    /// With nothing stored, no card has been sent and there is no success time or error.
    /// </summary>
    private Task<Gonderim> GonderimAsync(CancellationToken ct = default)
        => _ayarlar.OkuAsync(GonderimAnahtari, new Gonderim(new Dictionary<Guid, string>(), null, null), ct);

    private sealed record BulutAyari(bool Aktif, string Adres, string ApiAnahtari);

    // Arka plandaki gönderim ayarı ezmesin diye ayrı anahtarda durur; Gonderilen müşteri başına son gönderilen kartın izidir.
    private sealed record Gonderim(IReadOnlyDictionary<Guid, string> Gonderilen, DateTimeOffset? SonBasari, string? SonHata);
}
