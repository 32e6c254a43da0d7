using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Personel, roller ve PIN'ler.</summary>
public sealed class KullaniciViewModel : EkranModeli
{
}
