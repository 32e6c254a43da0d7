using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Son satışlar ve seçilen kalemlerin iadesi.</summary>
public sealed class IadeViewModel : EkranModeli
{
}
