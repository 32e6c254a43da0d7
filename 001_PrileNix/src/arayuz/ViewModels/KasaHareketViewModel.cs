using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Nakit giriş, çıkış ve ara kasa kaydı.</summary>
public sealed class KasaHareketViewModel : EkranModeli
{
}
