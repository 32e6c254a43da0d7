using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Salon ve masa planı; masa seçilince satış ekranı masa bağlamıyla açılır.</summary>
public sealed class MasalarViewModel : EkranModeli
{
}
