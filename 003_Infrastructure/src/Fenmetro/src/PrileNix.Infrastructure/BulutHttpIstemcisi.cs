/*
 * Talks to the remote loyalty page over HTTP: it pushes one customer's data, checks that the page
 * is reachable, pulls pending consents and reports which ones were handled. Every public method
 * builds a request carrying the X-Api-Key header and passes it to the private GonderAsync. That
 * method applies a 10-second timeout linked to the caller's token and returns the body on success.
 * It turns error status codes, timeouts and network failures into UygulamaHatasi with a
 * user-facing message. A single static HttpClient is shared by all instances, and only
 * OnaylariGetirAsync reads the returned body.
 */
using System.Net.Http.Json;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;

namespace PrileNix.Infrastructure;

/// <summary>
/// Bulut sadakat sayfasına müşteri bilgisini HTTP ile iletir ve oradaki onayları alır.
/// </summary>
public sealed class BulutHttpIstemcisi : IBulutIstemcisi
{
    // Zaman aşımı istemcide değil, her istekte ayrı olarak uygulanıyor.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Used as the per-request limit inside GonderAsync; the shared client's own timeout is
    /// disabled.
    /// </summary>
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(10);

    public async Task GonderAsync(string adres, string apiAnahtari, string isletmeAdi, BulutMusteri m, CancellationToken ct = default)
    {
        // Timestamps are sent as UTC in round-trip "o" format; a missing SonZiyaret is sent as
        // null, and the id is sent as a string.
        var govde = new
        {
            isletmeAdi,
            musteri = new
            {
                id = m.Id.ToString(),
                token = m.Token,
                ad = m.Ad,
                damga = m.Damga,
                hedef = m.Hedef,
                odul = m.Odul,
                toplamOdul = m.ToplamOdul,
                sonZiyaret = m.SonZiyaret?.UtcDateTime.ToString("o"),
                damgaTarihleri = m.DamgaTarihleri.Select(d => d.UtcDateTime.ToString("o")).ToList(),
                onay = m.Onay,
            },
        };

        // Paths are appended by plain concatenation, so an adres ending in "/" produces a double
        // slash.
        using var istek = new HttpRequestMessage(HttpMethod.Post, adres + "/api/esitle")
        {
            Content = JsonContent.Create(govde),
        };
        istek.Headers.Add("X-Api-Key", apiAnahtari);
        await GonderAsync(istek, ct);
    }

    public async Task KontrolEtAsync(string adres, string apiAnahtari, CancellationToken ct = default)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Get, adres + "/api/saglik");
        istek.Headers.Add("X-Api-Key", apiAnahtari);
        await GonderAsync(istek, ct);
    }

    /// <summary>
    /// Bulutta bekleyen onayları getirir; jetonu boş ya da zamanı okunamayan kayıtlar atlanır.
    /// </summary>
    public async Task<IReadOnlyList<BulutOnayi>> OnaylariGetirAsync(string adres, string apiAnahtari, CancellationToken ct = default)
    {
        using var istek = new HttpRequestMessage(HttpMethod.Get, adres + "/api/onaylar");
        istek.Headers.Add("X-Api-Key", apiAnahtari);
        // The body is returned only for success status codes; anything else has already thrown.
        var govde = await GonderAsync(istek, ct);

        // Sayfa JSON yerine HTML/hata sayfası dönerse ham JsonException yerine
        // kullanıcıya anlamlı bir uygulama hatası veriliyor.
        OnayYaniti? cevap;
        try
        {
            cevap = System.Text.Json.JsonSerializer.Deserialize<OnayYaniti>(govde, JsonSecenekleri);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new UygulamaHatasi("Müşteri sayfası beklenmeyen bir yanıt verdi. Cloudflare'deki kodu güncelleyin.");
        }

        List<BulutOnayi> sonuc = [];
        // A null response or a null Onaylar list is treated as no consents.
        foreach (var k in cevap?.Onaylar ?? [])
        {
            // The time string is parsed with the current culture's rules; a record failing either
            // check is dropped silently.
            if (string.IsNullOrWhiteSpace(k.Token) || !DateTimeOffset.TryParse(k.Zaman, out var zaman))
            {
                continue;
            }
            // A missing Metin becomes an empty string, so callers never see null text.
            sonuc.Add(new BulutOnayi(k.Token, zaman, k.Metin ?? ""));
        }
        return sonuc;
    }

    public async Task OnaylariBildirAsync(string adres, string apiAnahtari, IReadOnlyList<string> tokenlar, CancellationToken ct = default)
    {
        // With nothing to report, no request is sent at all.
        if (tokenlar.Count == 0)
        {
            return;
        }
        // The body is serialized as an object with a single tokenlar array.
        using var istek = new HttpRequestMessage(HttpMethod.Post, adres + "/api/onaylar/bildir")
        {
            Content = JsonContent.Create(new { tokenlar }),
        };
        istek.Headers.Add("X-Api-Key", apiAnahtari);
        await GonderAsync(istek, ct);
    }

    /// <summary>
    /// These records are filled case-insensitively, so "onaylar" and "Onaylar" both match.
    /// </summary>
    private sealed record OnayYaniti(List<OnayKaydi> Onaylar);
    private sealed record OnayKaydi(string Token, string Zaman, string Metin);

    private static readonly System.Text.Json.JsonSerializerOptions JsonSecenekleri = new() { PropertyNameCaseInsensitive = true };

    private static async Task<string> GonderAsync(HttpRequestMessage istek, CancellationToken ct)
    {
        // 10 sn açık zaman aşımı; kullanıcının kendi iptali ayırt edilsin.
        try
        {
            // The linked source cancels when either the caller cancels or the 10 seconds elapse.
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(ct);
            zaman.CancelAfter(ZamanAsimi);
            using var cevap = await Http.SendAsync(istek, zaman.Token);
            if (cevap.IsSuccessStatusCode)
            {
                // Reading the body is also bounded by the same timeout.
                return await cevap.Content.ReadAsStringAsync(zaman.Token);
            }
            // For example, a 500 response yields the generic message ending in "(500)".
            string mesaj = cevap.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "API anahtarı hatalı. Cloudflare'deki API_ANAHTARI ile aynı olmalı.",
                System.Net.HttpStatusCode.NotFound => "Adres bulunamadı. Adresi kontrol edin; KVKK onayı için Cloudflare'deki kod da güncel olmalı.",
                _ => $"Müşteri sayfası hata döndürdü ({(int)cevap.StatusCode}).",
            };
            throw new UygulamaHatasi(mesaj);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UygulamaHatasi("Müşteri sayfasına ulaşılamadı (zaman aşımı). İnternet bağlantısını kontrol edin.");
        }
        catch (HttpRequestException)
        {
            // Covers DNS, connection and similar transport failures that occur before a status
            // code is received.
            throw new UygulamaHatasi("Müşteri sayfasına ulaşılamadı. İnternet bağlantısını ve adresi kontrol edin.");
        }
    }
}
