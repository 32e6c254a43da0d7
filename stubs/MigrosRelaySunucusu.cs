/*
 * Keeps orders, the two menu items and the store's open flag only in memory and changes them only
 * under a lock on the order list, so everything is lost on dispose, unlike the live platform.
 * Tests add orders through SiparisEkle, and the client moves them along through /islem. Tests then
 * read the state back through Durum.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PrileNix.Stubs;

// Migros Yemek aracı sunucusunun (relay, /api/migros/) 127.0.0.1'de çalışan küçük yerine geçeni: istemcinin çağırdığı uçlar;
// Bearer ve x-migros-api-key denetimi, sipariş adımları (yanlış adımda 409, hata {"hata": …}). Testler başlatır; adresi ayarın RelayAdresi'dir.
public sealed class MigrosRelaySunucusu : IPlatformSunucusu
{
    private static readonly Dictionary<string, (string Oncekiler, string Sonraki)> Islemler = new()
    {
        ["Approved"] = ("Yeni", "Hazirlaniyor"), ["Prepared"] = ("Hazirlaniyor", "Hazir"),
        ["Delivery"] = ("Hazir", "YolaCikti"), ["Completed"] = ("YolaCikti", "Teslim"),
        ["Iptal"] = ("Yeni Hazirlaniyor Hazir", "Iptal"),
    };
    private static readonly Dictionary<int, string> IptalNedenleri = new()
    {
        [1] = "Ürün kalmadı", [2] = "Restoran çok yoğun", [3] = "Adres teslimat alanı dışında",
    };

    private readonly List<JsonObject> _siparisler = [];
    private readonly Dictionary<string, (string Ad, bool Acik)> _urunler = new()
    {
        ["m-1"] = ("Türk Kahvesi", true), ["m-2"] = ("Çay", true),
    };
    private WebApplication _uygulama = null!;

    public string Adres { get; private set; } = "";
    public bool MagazaAcik { get; private set; } = true;

    public static async Task<MigrosRelaySunucusu> BaslatAsync(string apiKey, string relayAnahtari)
    {
        var sunucu = new MigrosRelaySunucusu();
        var app = sunucu._uygulama = await YerelSunucu.BaslatAsync(0, app =>
        {
            app.Use((ctx, sonraki) =>
                ctx.Request.Headers.Authorization == "Bearer " + relayAnahtari && ctx.Request.Headers["x-migros-api-key"] == apiKey
                    ? sonraki(ctx) : Hata(401, "Aracı anahtarı ya da Migros API anahtarı geçersiz.").ExecuteAsync(ctx));
            sunucu.YollariEkle(app.MapGroup("/api/migros"));
        });
        sunucu.Adres = app.Urls.First();
        return sunucu;
    }

    private static IResult Hata(int kod, string metin) => Results.Json(new { hata = metin }, statusCode: kod);

    private void YollariEkle(RouteGroupBuilder r)
    {
        // A fixed reply with the same test store, integration always on and always within working
        // hours. Only satisaAcik follows the /magaza calls, unlike a live store whose details and
        // hours come from the platform.
        r.MapPost("/kayit", () => new
        {
            ad = "Deneme Restoran", magazaId = "7001", entegrasyonAktif = true, satisaAcik = MagazaAcik, calismaSaatinde = true,
        });
        r.MapGet("/iptal-nedenleri", () => new { nedenler = IptalNedenleri.Select(n => new { kod = n.Key, ad = n.Value }) });
        r.MapGet("/siparisler", (long since) => Kilitli(() => Results.Json(new
        {
            siparisler = _siparisler.Where(s => (long)s["guncelleme"]! >= since).Select(s => s.DeepClone()).ToList(),
        })));
        r.MapPost("/islem", (JsonObject g) =>
        {
            if (!Islemler.TryGetValue((string?)g["islem"] ?? "", out var islem)) return Hata(400, "Bilinmeyen işlem.");
            var neden = (int?)g["neden"];
            return Adim((string?)g["disKimlik"], islem.Oncekiler, islem.Sonraki, neden is null ? null
                : IptalNedenleri.GetValueOrDefault(neden.Value, "Restoran iptal etti"));
        });
        r.MapPost("/magaza", (JsonObject g) => Kilitli(() =>
        {
            MagazaAcik = (bool)g["acik"]!;
            return Results.Ok();
        }));
        r.MapGet("/menu", () => Kilitli(() => Results.Json(new
        {
            kategoriler = new[] { new { ad = "İçecekler", urunler = _urunler.Select(u => new { kimlik = u.Key, ad = u.Value.Ad, acik = u.Value.Acik }).ToList() } },
        })));
        r.MapPost("/urun-durum", (JsonObject g) => Kilitli(() =>
        {
            var kimlik = (string?)g["kimlik"] ?? "";
            if (!_urunler.TryGetValue(kimlik, out var eski)) return Hata(404, "Ürün bulunamadı.");
            _urunler[kimlik] = (eski.Ad, (bool)g["acik"]!);
            return Results.Ok();
        }));
    }

    private IResult Kilitli(Func<IResult> islem)
    {
        lock (_siparisler) return islem();
    }

    // Siparişi bir durumdan ötekine geçirir; yola çıkış ve teslimi yalnız restoranın kuryesi bildirir.
    private IResult Adim(string? id, string oncekiler, string sonraki, string? iptalNedeni = null) => Kilitli(() =>
    {
        var s = _siparisler.FirstOrDefault(x => (string?)x["id"] == id);
        if (s is null) return Hata(404, "Sipariş bulunamadı.");
        var restoranKuryesi = (string?)s["siparis"]!["deliveryProvider"] == "RESTAURANT";
        if (!oncekiler.Split(' ').Contains((string?)s["durum"]) || sonraki is "YolaCikti" or "Teslim" && !restoranKuryesi)
            return Hata(409, $"Sipariş {s["durum"]} durumunda; bu işlem yapılamaz.");
        s["durum"] = sonraki;
        s["guncelleme"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (sonraki == "Iptal") s["iptalNedeni"] = iptalNedeni ?? "Müşteri vazgeçti";
        return Results.Ok();
    });

    public string SiparisEkle(PlatformSiparisi siparis)
    {
        lock (_siparisler)
        {
            var id = "mg-" + (_siparisler.Count + 1);
            var simdi = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _siparisler.Add(new JsonObject
            {
                ["id"] = id, ["durum"] = "Yeni", ["olusturma"] = simdi, ["guncelleme"] = simdi,
                ["siparis"] = new JsonObject
                {
                    ["customer"] = new JsonObject
                    {
                        ["fullName"] = siparis.MusteriAdi, ["deliveryAddress"] = new JsonObject { ["detail"] = siparis.Adres },
                    },
                    ["deliveryProvider"] = siparis.KendiKurye ? "RESTAURANT" : "MIGROS",
                    // Satırın fiyatı kuruş cinsinden satır toplamıdır.
                    ["items"] = new JsonArray(siparis.Kalemler.Select(k => (JsonNode)new JsonObject
                    {
                        ["amount"] = k.Adet, ["name"] = k.Ad, ["price"] = Kurus(k.Tutar),
                    }).ToArray()),
                    ["prices"] = new JsonObject { ["total"] = new JsonObject { ["amountAsPenny"] = Kurus(siparis.Toplam) } },
                    ["extendedProperties"] = new JsonObject { ["shortCode"] = siparis.Kod, ["orderNote"] = siparis.Not },
                    ["store"] = new JsonObject { ["id"] = "7001" },
                    ["payment"] = new JsonObject { ["type"] = new JsonObject { ["isOnlinePayment"] = true } },
                },
            });
            return id;
        }
    }

    private static long Kurus(decimal tutar) => (long)(tutar * 100);

    public void MusteriIptalEtti(string id)
    {
        if (Adim(id, "Yeni Hazirlaniyor Hazir", "Iptal") is not IStatusCodeHttpResult { StatusCode: 200 })
            throw new InvalidOperationException("Sipariş bu durumda iptal edilemez.");
    }

    public string Durum(string id)
    {
        lock (_siparisler) return _siparisler.Single(s => (string?)s["id"] == id)["durum"]!.ToString();
    }

    public ValueTask DisposeAsync() => _uygulama.DisposeAsync();
}
