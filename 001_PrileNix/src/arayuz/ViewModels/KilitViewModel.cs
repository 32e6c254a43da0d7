using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kilit ekranı: kilitleyenin PIN'i ile açılır.</summary>
public sealed class KilitViewModel : EkranModeli
{
}
