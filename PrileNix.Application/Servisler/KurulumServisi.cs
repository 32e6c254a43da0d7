using PrileNix.Application.Depolar;

namespace PrileNix.Application.Servisler;

public sealed class KurulumServisi
{
    private readonly ISubeDeposu _subeler;

    public KurulumServisi(ISubeDeposu subeler) => _subeler = subeler;

    /// <summary>Kurulmuş şubenin kimliği; şube yoksa program kuruluma gider.</summary>
    public async Task<Guid?> KurulduSubeIdAsync() => (await _subeler.IlkAsync())?.Id;
}
