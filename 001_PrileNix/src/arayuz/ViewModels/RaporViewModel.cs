using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Ayrıntılı raporlar ve gün sonu arşivi.</summary>
public sealed class RaporViewModel : EkranModeli
{
}
