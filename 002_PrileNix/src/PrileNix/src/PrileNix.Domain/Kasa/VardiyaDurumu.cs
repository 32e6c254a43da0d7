/*
 * Open or closed state of a cash shift.
 */
namespace PrileNix.Domain.Kasa;

public enum VardiyaDurumu
{
    Acik,
    Kapali
}
