using Microsoft.Extensions.DependencyInjection;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Ortak;

/// <summary>Alan olaylarını uygulamanın işleyicilerine dağıtır.</summary>
public interface IOlayYayincisi
{
    Task YayinlaAsync(IDomainEvent olay, CancellationToken ct = default);
}

/// <summary>Bir alan olayı türünün uygulama tarafındaki işleyicisi.</summary>
public interface IOlayIsleyici<in TOlay> where TOlay : IDomainEvent
{
    Task IsleAsync(TOlay olay, CancellationToken ct = default);
}

/// <summary>Olayı, aynı kapsamdaki o türün bütün işleyicilerine sırayla verir.</summary>
public sealed class OlayYayincisi : IOlayYayincisi
{
    private readonly IServiceProvider _saglayici;

    public OlayYayincisi(IServiceProvider saglayici) => _saglayici = saglayici;

    public async Task YayinlaAsync(IDomainEvent olay, CancellationToken ct = default)
    {
        var tur = typeof(IOlayIsleyici<>).MakeGenericType(olay.GetType());
        foreach (var isleyici in _saglayici.GetServices(tur))
            await (Task)tur.GetMethod(nameof(IOlayIsleyici<IDomainEvent>.IsleAsync))!.Invoke(isleyici, [olay, ct])!;
    }
}
