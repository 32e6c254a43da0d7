using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Servisler;

namespace PrileNix.Arayuz.Ortak;

public static class ArayuzServisleri
{
    /// <summary>
    /// Arayüzü kaydeder: oturum, işlemci ve ekran yöneticisi tek örnek; her ekran modeli her gidişte yeni;
    /// fiş yazıcısı Windows yazıcılarına basan WPF yazıcısı.
    /// </summary>
    public static IServiceCollection ArayuzEkle(this IServiceCollection servisler)
    {
        servisler.AddSingleton<Oturum>();
        servisler.AddSingleton<IIslemci, Islemci>();
        servisler.AddSingleton<EkranYoneticisi>();
        servisler.AddSingleton<IFisYazicisi, WpfFisYazicisi>();
        foreach (var tur in typeof(ArayuzServisleri).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(EkranModeli))))
            servisler.AddTransient(tur);
        return servisler;
    }
}
