/*
 * Contract for types that expose one awaitable YukleAsync loading step.
 */
namespace PrileNix.Arayuz.Ortak;

public interface IYuklenebilir
{
    Task YukleAsync();
}
