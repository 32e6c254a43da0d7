/*
 * Holds packages, the two seeded products and the store's open flag only in memory and changes
 * them only under a lock on the package list, so all of it is lost on dispose, unlike the live
 * API. Tests add packages through SiparisEkle, and the client moves them through the PUT steps.
 * Each step stamps a new modification date, so the next list call made with a start date picks the
 * package up again. Tests read status and preparation time back through copies.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Stubs;

// Trendyol Yemek satıcı API'sinin 127.0.0.1'de çalışan küçük yerine geçeni: istemcinin çağırdığı paket, restoran ve ürün
// uçları; Basic kimlik denetimi, sayfalı liste, paket adımları (yanlış adımda 409). Testler başlatır; adresi ayarın RelayAdresi'dir.
public sealed class TrendyolYemekSunucusu : IPlatformSunucusu
{
    public const string MagazaKimligi = "501";

    private static readonly Dictionary<int, string> IptalNedenleri = new()
    {
        [621] = "Tedarik problemi", [622] = "Mağaza kapalı", [623] = "Mağaza siparişi hazırlayamıyor",
        [624] = "Yüksek yoğunluk / kurye yok", [626] = "Teslimat alanı dışında", [627] = "Sipariş karışıklığı",
    };

    private readonly List<JsonObject> _paketler = [];
    private readonly Dictionary<string, (string Ad, string Durum)> _urunler = new()
    {
        ["1001"] = ("Türk Kahvesi", "ACTIVE"), ["1002"] = ("Çay", "ACTIVE"),
    };
    private WebApplication _uygulama = null!;

    public string Adres { get; private set; } = "";
    public bool MagazaAcik { get; private set; } = true;

    public static async Task<TrendyolYemekSunucusu> BaslatAsync(string saticiId, string apiKey, string apiSecret)
    {
        var sunucu = new TrendyolYemekSunucusu();
        var yetki = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(apiKey + ":" + apiSecret));
        var app = sunucu._uygulama = await YerelSunucu.BaslatAsync(0, app =>
        {
            app.Use((ctx, sonraki) =>
                ctx.Request.Headers.Authorization == yetki && ctx.Request.Path.Value!.Contains($"/suppliers/{saticiId}/")
                    ? sonraki(ctx) : Results.Unauthorized().ExecuteAsync(ctx));
            sunucu.YollariEkle(app);
        });
        sunucu.Adres = app.Urls.First();
        return sunucu;
    }

    private void YollariEkle(WebApplication app)
    {
        var paket = app.MapGroup("/order/meal/suppliers/{s}/packages");
        paket.MapGet("", (long packageModificationStartDate, int page, int size, string? storeId) => Kilitli(() =>
        {
            var uyan = _paketler
                .Where(p => (long)p["packageModificationDate"]! >= packageModificationStartDate
                            && (storeId is null || (string?)p["storeId"] == storeId))
                .OrderBy(p => (long)p["packageModificationDate"]!).ToList();
            return Results.Json(new
            {
                content = uyan.Skip(page * size).Take(size).Select(p => p.DeepClone()).ToList(),
                page, size, totalPages = (uyan.Count + size - 1) / size, totalElements = uyan.Count,
            });
        }));
        paket.MapPut("/picked", (JsonObject g) => Results.StatusCode(Adim((string?)g["packageId"], "Created", "Picking",
            p => p["preparationTime"] = (int?)g["preparationTime"])));
        paket.MapPut("/invoiced", (JsonObject g) => Results.StatusCode(Adim((string?)g["packageId"], "Picking", "Invoiced")));
        paket.MapPut("/{id}/manual-shipped", (string id) => Results.StatusCode(Adim(id, "Invoiced", "Shipped", magazaKuryesi: true)));
        paket.MapPut("/{id}/manual-delivered", (string id) => Results.StatusCode(Adim(id, "Shipped", "Delivered", magazaKuryesi: true)));
        paket.MapPut("/unsupplied", (JsonObject g) => Results.StatusCode(Adim((string?)g["packageId"], "Created Picking Invoiced",
            "UnSupplied", p =>
            {
                var iptaller = g["packageItems"]!.AsArray().Select(x => (string?)x).ToHashSet();
                foreach (var oge in p["lines"]!.AsArray().SelectMany(s => s!["items"]!.AsArray()))
                    if (iptaller.Contains((string?)oge!["packageItemId"])) oge["isCancelled"] = true;
                p["cancelInfo"] = new JsonObject { ["reason"] = IptalNedenleri.GetValueOrDefault((int)g["reasonId"]!, "Restoran iptal etti") };
            })));

        var magaza = app.MapGroup("/store/meal/suppliers/{s}/stores");
        // A fixed list holding only the single test store, where the live API returns the
        // supplier's own restaurants.
        magaza.MapGet("", () => new { restaurants = new[] { new { id = long.Parse(MagazaKimligi), name = "Deneme Restoran" } } });
        magaza.MapPut("/{m}/status", (string m, JsonObject g) => Kilitli(() =>
        {
            if (m != MagazaKimligi) return Results.NotFound();
            MagazaAcik = (string?)g["status"] == "OPEN";
            return Results.Ok();
        }));

        var urun = app.MapGroup("/product/meal/suppliers/{s}/stores/{m}/products");
        // Always the same two seeded products in one fixed section, not a store's real menu; only
        // their status changes through the PUT below.
        urun.MapGet("", (string m) => Kilitli(() => m != MagazaKimligi ? Results.NotFound() : Results.Json(new
        {
            products = _urunler.Select(u => new { id = long.Parse(u.Key), name = u.Value.Ad, status = u.Value.Durum }).ToList(),
            sections = new[] { new { name = "İçecekler", position = 1, products = _urunler.Keys.Select((id, i) => new { id = long.Parse(id), position = i }).ToList() } },
        })));
        urun.MapPut("/{u}/status", (string m, string u, JsonObject g) => Kilitli(() =>
        {
            if (m != MagazaKimligi || !_urunler.TryGetValue(u, out var eski)) return Results.NotFound();
            _urunler[u] = (eski.Ad, (string)g["status"]!);
            return Results.Ok();
        }));
    }

    private IResult Kilitli(Func<IResult> islem)
    {
        lock (_paketler) return islem();
    }

    // Paketi bir durumdan ötekine geçirir ve değişiklik zamanını ilerletir; HTTP durum kodunu döner.
    private int Adim(string? id, string oncekiler, string sonraki, Action<JsonObject>? ek = null, bool magazaKuryesi = false)
    {
        lock (_paketler)
        {
            var p = _paketler.FirstOrDefault(x => (string?)x["id"] == id);
            if (p is null) return 404;
            if (!oncekiler.Split(' ').Contains((string?)p["packageStatus"]) || magazaKuryesi && (string?)p["deliveryType"] != "STORE")
                return 409;
            p["packageStatus"] = sonraki;
            p["packageModificationDate"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ek?.Invoke(p);
            return 200;
        }
    }

    public string SiparisEkle(PlatformSiparisi siparis)
    {
        lock (_paketler)
        {
            var id = (900001 + _paketler.Count).ToString();
            var simdi = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var ad = siparis.MusteriAdi.Split(' ', 2);
            _paketler.Add(new JsonObject
            {
                ["id"] = id, ["storeId"] = MagazaKimligi, ["orderCode"] = siparis.Kod, ["orderNumber"] = "TY" + id,
                ["customer"] = new JsonObject { ["firstName"] = ad[0], ["lastName"] = ad.ElementAtOrDefault(1) },
                ["deliveryType"] = siparis.KendiKurye ? "STORE" : "GO", ["storePickupSelected"] = false,
                ["address"] = new JsonObject { ["address1"] = siparis.Adres }, ["customerNote"] = siparis.Not,
                ["packageStatus"] = "Created", ["packageCreationDate"] = simdi, ["packageModificationDate"] = simdi,
                ["totalPrice"] = siparis.Toplam, ["totalDeliveryPrice"] = siparis.TeslimatUcreti,
                ["payment"] = new JsonObject { ["paymentType"] = "PAY_WITH_CARD" },
                // Her birim ayrı packageItemId taşır; adet birimlerin sayısıdır.
                ["lines"] = new JsonArray(siparis.Kalemler.Select((k, sira) => (JsonNode)new JsonObject
                {
                    ["name"] = k.Ad, ["unitSellingPrice"] = k.BirimFiyat,
                    ["items"] = new JsonArray(Enumerable.Range(1, k.Adet)
                        .Select(birim => (JsonNode)new JsonObject { ["packageItemId"] = $"{id}-{sira + 1}-{birim}", ["isCancelled"] = false }).ToArray()),
                }).ToArray()),
            });
            return id;
        }
    }

    public void MusteriIptalEtti(string id)
    {
        if (Adim(id, "Created Picking Invoiced", "Cancelled", p => p["cancelInfo"] = new JsonObject { ["reason"] = "Müşteri vazgeçti" }) != 200)
            throw new InvalidOperationException("Paket bu durumda iptal edilemez.");
    }

    public string Durum(string id) => Paket(id)["packageStatus"]!.ToString();

    /// <summary>Restoranın kabulde bildirdiği hazırlık süresi.</summary>
    public int? HazirlamaDk(string id) => (int?)Paket(id)["preparationTime"];

    private JsonObject Paket(string id)
    {
        lock (_paketler) return (JsonObject)_paketler.Single(p => (string?)p["id"] == id).DeepClone();
    }

    public ValueTask DisposeAsync() => _uygulama.DisposeAsync();
}
