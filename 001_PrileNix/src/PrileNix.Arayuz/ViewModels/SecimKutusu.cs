namespace PrileNix.Arayuz.ViewModels;

/// <summary>Hızlı sipariş / menü karşılama kartları için boy veya opsiyon satırı.</summary>
public sealed record SecimKutusu(string Ad, string Alt, bool BoyMu, Guid Id);
