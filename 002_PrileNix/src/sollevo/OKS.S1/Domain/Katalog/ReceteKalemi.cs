using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

/// <summary>
/// Bir ürünün reçetesindeki bir satır. <see cref="BoyId"/> ve <see cref="SecenekId"/>
/// null ise kalem her seçimde geçerlidir; dolu ise yalnız o boy/seçenek seçildiğinde.
/// </summary>
public sealed class ReceteKalemi : Entity
{
    private ReceteKalemi() { }

    public Guid HammaddeId { get; private set; }
    public decimal Miktar { get; private set; }
    public Birim Birim { get; private set; }
    public Guid? BoyId { get; private set; }
    public Guid? SecenekId { get; private set; }

    /// <summary>
    /// Bu kalemin yerini alabilecek hammaddeler.
    /// Boş liste = o kalem sabit, ikame edilemez.
    /// </summary>
    public IReadOnlyList<Guid> Alternatifler { get; private set; }

    public ReceteKalemi(
        Guid hammaddeId,
        decimal miktar,
        Birim birim,
        Guid? boyId = null,
        Guid? secenekId = null,
        IEnumerable<Guid>? alternatifler = null)
    {
        Guard.Pozitif(miktar, "Reçete miktarı");
        HammaddeId = hammaddeId;
        Miktar = miktar;
        Birim = birim;
        BoyId = boyId;
        SecenekId = secenekId;
        Alternatifler = (alternatifler ?? Enumerable.Empty<Guid>()).ToList();
    }

    /// <summary>
    /// Bu kalem seçilen boy/seçenek ile uyumlu mu? Boş (null) alan "fark etmez" demektir;
    /// dolu alan yalnız tam o seçim geldiğinde devreye girer.
    /// </summary>
    public bool Gecerli(Guid? boyId, Guid? secenekId)
    {
        if (BoyId is not null && BoyId != boyId)
            return false;
        if (SecenekId is not null && SecenekId != secenekId)
            return false;
        return true;
    }
}
