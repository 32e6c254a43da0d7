using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Online siparişler: kabul, hazır, iptal.</summary>
public sealed class OnlineSiparislerViewModel : EkranModeli, IYuklenebilir
{
    public Task YukleAsync() => Task.CompletedTask;
}
