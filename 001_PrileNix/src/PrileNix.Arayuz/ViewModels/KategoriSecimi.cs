namespace PrileNix.Arayuz.ViewModels;

/// <summary>Hızlı sipariş ve menü rafı kategori seçici satırı (<c>Id</c> null = tüm kategoriler).</summary>
public sealed record KategoriSecimi(Guid? Id, string Ad);
