/*
 * Represents a branch with a name that must be filled in and an active flag that can be switched
 * either way.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Isletme;

public sealed class Sube : AggregateRoot
{
    /// <summary>
    /// New branches start active.
    /// </summary>
    public bool Aktif { get; private set; } = true;

    private Sube()
    {
    }

    public string Ad { get; private set; }

    public Sube(string ad)
    {
        Ad = Guard.Dolu(ad, "Şube adı");
    }

    public void AdiDegistir(string ad) => Ad = Guard.Dolu(ad, "Şube adı");

    public void PasifYap() => Aktif = false;

    public void AktifYap() => Aktif = true;
}
