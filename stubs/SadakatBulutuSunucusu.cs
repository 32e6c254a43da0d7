// Sadakat bulutunun (işletmenin müşteri sayfası servisi) 127.0.0.1'de çalışan küçük yerine geçeni: BulutHttpIstemcisi'nin
// uçları (/api/saglik, /api/esitle, /api/onaylar, /api/onaylar/bildir; X-Api-Key denetimi) ve müşterinin /m/{jeton}
// sayfası (damgalar, KVKK onay düğmesi). Sayfada verilen onay bekleyenlere girer, bildirilince silinir.
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Stubs;

public sealed class SadakatBulutuSunucusu : IAsyncDisposable
{
    private readonly Dictionary<string, JsonObject> _musteriler = [];
    private readonly List<JsonObject> _onaylar = [];
    private string _isletme = "";
    private WebApplication _uygulama = null!;

    /// <summary>http://127.0.0.1:port</summary>
    public string Adres { get; private set; } = "";

    /// <summary>Sunucuyu başlatır; port 0 boş bir port seçer. /api istekleri X-Api-Key olarak apiAnahtari ister.</summary>
    public static async Task<SadakatBulutuSunucusu> BaslatAsync(string apiAnahtari, int port = 0)
    {
        var sunucu = new SadakatBulutuSunucusu();
        var app = sunucu._uygulama = await YerelSunucu.BaslatAsync(port, app =>
        {
            app.Use((ctx, sonraki) => !ctx.Request.Path.StartsWithSegments("/api") || ctx.Request.Headers["X-Api-Key"] == apiAnahtari
                ? sonraki(ctx) : Results.Unauthorized().ExecuteAsync(ctx));
            sunucu.YollariEkle(app);
        });
        sunucu.Adres = app.Urls.First();
        return sunucu;
    }

    private void YollariEkle(WebApplication app)
    {
        app.MapGet("/api/saglik", () => Results.Json(new { ok = true }));
        app.MapPost("/api/esitle", (JsonObject g) => Kilitli(() =>
        {
            var musteri = g["musteri"]!.AsObject();
            var id = (string?)musteri["id"];
            foreach (var eski in _musteriler.Where(m => (string?)m.Value["id"] == id).Select(m => m.Key).ToList())
                _musteriler.Remove(eski);
            _musteriler[(string)musteri["token"]!] = (JsonObject)musteri.DeepClone();
            _isletme = (string?)g["isletmeAdi"] ?? "";
            return Results.Json(new { });
        }));
        app.MapGet("/api/onaylar", () => Kilitli(() => Results.Json(new { onaylar = _onaylar.Select(o => o.DeepClone()).ToList() })));
        app.MapPost("/api/onaylar/bildir", (JsonObject g) => Kilitli(() =>
        {
            var tokenlar = g["tokenlar"]!.AsArray().Select(t => (string?)t).ToHashSet();
            _onaylar.RemoveAll(o => tokenlar.Contains((string?)o["token"]));
            return Results.Json(new { });
        }));
        app.MapGet("/m/{jeton}", (string jeton) => Kilitli(() => Sayfa(jeton)));
        // Sayfadaki onay formu buraya gönderilir.
        app.MapPost("/m/{jeton}", (string jeton) => Kilitli(() =>
        {
            if (_musteriler.TryGetValue(jeton, out var m) && m["onay"]?.GetValue<bool>() != true)
            {
                m["onay"] = true;
                _onaylar.Add(new JsonObject
                {
                    ["token"] = jeton, ["zaman"] = DateTimeOffset.UtcNow.ToString("o"),
                    ["metin"] = "KVKK aydınlatma metnini okudum, sadakat programı için onay veriyorum.",
                });
            }
            return Sayfa(jeton);
        }));
    }

    private IResult Sayfa(string jeton)
    {
        if (!_musteriler.TryGetValue(jeton, out var m)) return Results.NotFound();
        string Yaz(string ad) => WebUtility.HtmlEncode(m[ad]?.ToString() ?? "");
        var onay = m["onay"]?.GetValue<bool>() == true
            ? "<p>KVKK onayınız alındı. Teşekkürler!</p>"
            : "<form method=\"post\"><p>Kişisel verilerimin sadakat programı için işlenmesine onay veriyorum.</p>"
              + "<button type=\"submit\">Onaylıyorum</button></form>";
        return Results.Content($"""
            <!doctype html><html lang="tr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
            <title>{WebUtility.HtmlEncode(_isletme)}</title></head><body><h1>{WebUtility.HtmlEncode(_isletme)}</h1>
            <p>Merhaba {Yaz("ad")}</p><p>Damga: {Yaz("damga")} / {Yaz("hedef")}</p><p>Kullanılabilir ödül: {Yaz("odul")}</p>
            {onay}</body></html>
            """, "text/html; charset=utf-8");
    }

    private IResult Kilitli(Func<IResult> islem)
    {
        lock (_musteriler) return islem();
    }

    public async ValueTask DisposeAsync()
    {
        await _uygulama.StopAsync();
        await _uygulama.DisposeAsync();
    }
}
