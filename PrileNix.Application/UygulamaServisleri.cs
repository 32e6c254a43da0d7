using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Ortak;

namespace PrileNix.Application;

public static class UygulamaServisleri
{
    /// <summary>
    /// Uygulama katmanını kaydeder: olay yayıncısı, olay işleyicileri ve her servis kendi
    /// sınıfıyla (ekranlar servisleri somut türüyle ister).
    /// </summary>
    public static IServiceCollection UygulamaEkle(this IServiceCollection servisler)
    {
        servisler.AddScoped<IOlayYayincisi, OlayYayincisi>();
        foreach (var tur in typeof(UygulamaServisleri).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }))
        {
            if (tur.Namespace == "PrileNix.Application.Servisler" && tur.Name.EndsWith("Servisi"))
                servisler.AddScoped(tur);
            foreach (var arayuz in tur.GetInterfaces().Where(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(IOlayIsleyici<>)))
                servisler.AddScoped(arayuz, tur);
        }
        return servisler;
    }
}
