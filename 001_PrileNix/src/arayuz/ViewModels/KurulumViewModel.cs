using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>İlk kurulum: işletme, şube ve ilk kullanıcı.</summary>
public sealed class KurulumViewModel : EkranModeli
{
}
