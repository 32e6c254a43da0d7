/*
 * Enum with three values, where Gizli is zero and so the default.
 */
namespace PrileNix.Arayuz.Ortak;

public enum UstMod { Gizli, Ana, Satis }
