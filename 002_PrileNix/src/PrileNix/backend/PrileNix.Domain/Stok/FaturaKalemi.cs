/*
 * Holds one invoice line: a stock item, a quantity and a unit price. Tutar is computed from these
 * on each read. The constructor is internal, so code outside the assembly adds lines through
 * Fatura.KalemEkle, which checks the quantity and price first.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Stok;

/// <summary>Fatura satırı. Hangisine ait olduğunu Fatura aggregate'i belirler.</summary>
public sealed class FaturaKalemi : Entity
{
    private FaturaKalemi() { }

    public Guid StokKalemiId { get; private set; }
    public decimal Miktar { get; private set; }
    public Para BirimFiyat { get; private set; }

    public Para Tutar => BirimFiyat * Miktar;

    internal FaturaKalemi(Guid stokKalemiId, decimal miktar, Para birimFiyat)
    {
        StokKalemiId = stokKalemiId;
        Miktar = miktar;
        BirimFiyat = birimFiyat;
    }
}
