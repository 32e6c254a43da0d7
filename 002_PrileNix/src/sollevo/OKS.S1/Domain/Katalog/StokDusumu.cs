namespace PrileNix.Domain.Katalog;

/// <summary>
/// Bir ürün satıldığında stoktan düşülecek tek bir kalem: stok kalemi, miktar ve birim.
/// </summary>
public sealed record StokDusumu(Guid StokKalemiId, decimal Miktar, Birim Birim);
