namespace PrileNix.Domain.Satis;

public static class OdemeTipiExtensions
{
    /// <summary>
    /// POS terminalinden geçmiş ödeme tipi; terminalden de iade gerekir.
    /// </summary>
    public static bool PosIadesiGerekir(this OdemeTipi tip) =>
        tip is OdemeTipi.KrediKarti;
}
