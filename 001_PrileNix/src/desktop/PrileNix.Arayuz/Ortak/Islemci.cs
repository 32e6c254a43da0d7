using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Servisler;

namespace PrileNix.Arayuz.Ortak;

// İşlemler DI kapsamında yürür. Her işlem bittiğinde ilgili servisin türü
// üzerinden "veri değişti" olayı fırlar; diğer ekranlar yenilenir.
public sealed class Islemci : IIslemci
{
    private readonly IServiceScopeFactory _fabrika;
    public static event Action? VeriDegisti;

    public Islemci(IServiceScopeFactory fabrika) => _fabrika = fabrika;

    private static readonly HashSet<Type> Degistirenler =
    [
        typeof(SatisServisi),
        typeof(IadeUygulamaServisi),
        typeof(StokServisi),
    ];

    public async Task<T> Calistir<TServis, T>(Func<TServis, Task<T>> islem)
    {
        T sonuc;
        using (var kapsam = _fabrika.CreateScope())
            sonuc = await islem(kapsam.ServiceProvider.GetRequiredService<TServis>());

        if (Degistirenler.Contains(typeof(TServis))) VeriDegisti?.Invoke();
        return sonuc;
    }

    public async Task Yurut<TServis>(Func<TServis, Task> islem)
    {
        using (var kapsam = _fabrika.CreateScope())
            await islem(kapsam.ServiceProvider.GetRequiredService<TServis>());

        // Vardiya ve web siparişi servisleri de "veri değişti" olayını fırlatır.
        if (Degistirenler.Contains(typeof(TServis)) ||
            typeof(TServis) == typeof(VardiyaServisi) ||
            typeof(TServis) == typeof(OnlineSiparisServisi))
            VeriDegisti?.Invoke();
    }
}
