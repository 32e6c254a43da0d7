/*
 * Measurement units: gram, millilitre or piece.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

public enum Birim
{
    Gram,
    Mililitre,
    Adet
}
