/*
 * Table states: empty, occupied, or bill requested.
 */
namespace PrileNix.Domain.Salonlar;

public enum MasaDurumu { Bos, Dolu, HesapIstendi }
