/*
 * Contract that exposes one read-only string key, YonetimAnahtari.
 */
namespace PrileNix.Arayuz.Ortak;

public interface IYonetimEkrani
{
    string YonetimAnahtari { get; }
}
