using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kart ve yemek kartı ödeme tiplerini açıp kapatma.</summary>
public sealed class OdemeTipleriViewModel : EkranModeli
{
}
