using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Ortak;

/// <summary>Stok listesindeki ve malzeme seçicilerindeki satır; Kritik, miktar kritik seviyeye indiyse.</summary>
public sealed record StokOzeti(
    Guid Id, string Ad, Birim Birim, decimal Miktar, string MiktarMetni, decimal KritikSeviye, bool Kritik, Para AlisFiyati)
{
    public static StokOzeti Olustur(StokKalemi s)
        => new(s.Id, s.Ad, s.Birim, s.Miktar, BirimMetni.Yaz(s.Miktar, s.Birim), s.KritikSeviye, s.KritikMi, s.AlisFiyati);
}
