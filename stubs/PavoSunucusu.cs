using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Stubs;

/// <summary>Cihaza gelen satış: ödeme tipinin cihazdaki kodu (payloadId) ve satırlar.</summary>
public sealed record PavoSatisi(int? OdemeKodu, IReadOnlyList<PavoKalemi> Kalemler);

public sealed record PavoKalemi(string Id, string Ad, decimal Fiyat, decimal Adet, int Kdv);

// Pavo PosWindowsService'in (ÖKC / mali POS cihazının önünde çalışan yerel servis) 127.0.0.1'deki küçük yerine geçeni.
// PavoHttpIstemcisi'nin iki çağrısını yanıtlar: servis denetimi (swagger belgesi) ve satış (complete-sale). Satırsız ya da
// cihazda tanımlı olmayan KDV oranlı satışı cihaz gibi reddeder, gerisini onaylar; gelen satışları saklar.
// Testler başlatır; POS ayarlarındaki servis adresi (ServisUrl) bunun adresidir.
public sealed class PavoSunucusu : IAsyncDisposable
{
    private static readonly int[] KdvOranlari = [0, 1, 10, 20];

    private readonly List<PavoSatisi> _satislar = [];
    private WebApplication _uygulama = null!;

    /// <summary>http://127.0.0.1:port</summary>
    public string Adres { get; private set; } = "";

    public IReadOnlyList<PavoSatisi> Satislar { get { lock (_satislar) return [.. _satislar]; } }

    /// <summary>Sunucuyu başlatır; port 0 boş bir port seçer.</summary>
    public static async Task<PavoSunucusu> BaslatAsync(int port = 0)
    {
        var sunucu = new PavoSunucusu();
        var app = sunucu._uygulama = await YerelSunucu.BaslatAsync(port, app =>
        {
            app.MapGet("/swagger/v1/swagger.json", () => Results.Json(new { openapi = "3.0.1", info = new { title = "PosWindowsService" } }));
            app.MapPost("/complete-sale", (JsonObject g) => sunucu.Sat(g));
        });
        sunucu.Adres = app.Urls.First();
        return sunucu;
    }

    private IResult Sat(JsonObject g)
    {
        var kalemler = (g["items"] as JsonArray ?? new JsonArray()).Select(k => new PavoKalemi(
            (string)k!["id"]!, (string)k["name"]!, (decimal)k["price"]!, (decimal)k["amount"]!, (int)k["vatRate"]!)).ToList();
        lock (_satislar) _satislar.Add(new((int?)g["payloadId"], kalemler));
        var hata = kalemler.Count == 0 ? "Satışta ürün yok."
            : kalemler.FirstOrDefault(k => !KdvOranlari.Contains(k.Kdv)) is { } yanlis
                ? $"%{yanlis.Kdv} KDV oranı cihazda tanımlı değil ({yanlis.Ad})."
                : null;
        return Results.Json(new { hasError = hata is not null, message = hata ?? "Satış tamamlandı." });
    }

    public async ValueTask DisposeAsync()
    {
        await _uygulama.StopAsync();
        await _uygulama.DisposeAsync();
    }
}
