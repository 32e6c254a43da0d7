/*
 * Supplies the current time through an interface; SistemZamani returns the machine's local clock.
 */
namespace PrileNix.Application.Ortak;

public interface IZamanSaglayici
{
    DateTimeOffset Simdi { get; }
}

public sealed class SistemZamani : IZamanSaglayici
{
    public DateTimeOffset Simdi => DateTimeOffset.Now;
}
