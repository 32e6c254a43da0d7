using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Rol ve kullanıcı başına ekran yetkileri.</summary>
public sealed class YetkilerViewModel : EkranModeli
{
}
