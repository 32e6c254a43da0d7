using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kurye listesi: ekleme, düzenleme, etkinleştirme.</summary>
public sealed class KuryeViewModel : EkranModeli
{
}
