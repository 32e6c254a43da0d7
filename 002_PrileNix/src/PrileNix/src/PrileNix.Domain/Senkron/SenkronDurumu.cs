/*
 * Sync state of a record: pending, sent, or failed.
 */
namespace PrileNix.Domain.Senkron;

public enum SenkronDurumu
{
    Bekliyor,
    Gonderildi,
    Hata
}
