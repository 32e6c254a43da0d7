// Boss paneli sunucusunun yerine geçen küçük sunucu (127.0.0.1). Lisansı kapatılmış bir işletmeye
// gerçek sunucunun verdiği yanıtı verir: aktivasyon dahil her isteği 403 ile reddeder.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Stubs;

public sealed class PanelSunucusu : IAsyncDisposable
{
    private readonly WebApplication _uygulama;

    /// <summary>Sunucunun dinlediği adres, ör. http://127.0.0.1:5123.</summary>
    public string Adres { get; }

    private PanelSunucusu(WebApplication uygulama)
    {
        _uygulama = uygulama;
        Adres = uygulama.Urls.First();
    }

    /// <summary>Sunucuyu başlatır; port 0 boş bir port seçer.</summary>
    public static async Task<PanelSunucusu> BaslatAsync(int port = 0)
    {
        return new PanelSunucusu(await YerelSunucu.BaslatAsync(port, uygulama => uygulama.Run(baglam =>
        {
            baglam.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        })));
    }

    public async ValueTask DisposeAsync()
    {
        await _uygulama.StopAsync();
        await _uygulama.DisposeAsync();
    }
}
