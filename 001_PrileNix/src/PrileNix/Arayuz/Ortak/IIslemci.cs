/*
 * Contract for running async work against a TServis, with or without a result.
 */
namespace PrileNix.Arayuz.Ortak;

public interface IIslemci
{
    Task<T> Calistir<TServis, T>(Func<TServis, Task<T>> islem);
    Task Yurut<TServis>(Func<TServis, Task> islem);
}
