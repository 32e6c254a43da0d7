using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace PrileNix.Stubs;

/// <summary>Yerine geçen sunucuların ortak başlangıcı: 127.0.0.1'de (port 0 boş bir port seçer), günlük yazmadan.</summary>
internal static class YerelSunucu
{
    public static async Task<WebApplication> BaslatAsync(int port, Action<WebApplication> yollar)
    {
        var kurucu = WebApplication.CreateSlimBuilder();
        kurucu.Logging.ClearProviders();
        kurucu.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = kurucu.Build();
        yollar(app);
        await app.StartAsync();
        return app;
    }
}
