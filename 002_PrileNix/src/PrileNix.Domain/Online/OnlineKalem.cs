using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Online;

/// <summary>
/// Online siparişin satırı: ürün adı (<see cref="Ad"/>), adet, birim fiyat, tutar,
/// ekstra detayı (<see cref="Detay"/>) ve dış sistemdeki eşleşen satırların
/// kimlikleri (<see cref="DisKimlikler"/>).
/// </summary>
public sealed record OnlineKalem(
    string Ad,
    int Adet,
    Para BirimFiyat,
    Para Tutar,
    string? Detay,
    List<string> DisKimlikler);
