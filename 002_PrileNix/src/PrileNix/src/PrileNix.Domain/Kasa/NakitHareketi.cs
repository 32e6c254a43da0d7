/*
 * Lists the three kinds of manual cash movement in a shift.
 */
namespace PrileNix.Domain.Kasa;

public enum NakitHareketTuru
{
    Giris,
    Cikis,
    AraKasa
}
