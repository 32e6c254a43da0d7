namespace PrileNix.Domain.Ortak;

/// <summary>
/// Aggregate köküdür — dışarıdan tek giriş noktası budur; altındaki entity'lere
/// doğrudan dokunulmaz. Alan olaylarını biriktirebilir.
/// </summary>
public abstract class AggregateRoot : Entity
{
    private readonly List<IDomainEvent> _olaylar = new();

    /// <summary>Aggregate'in biriktirdiği alan olayları (salt-okunur görünüm).</summary>
    public IReadOnlyList<IDomainEvent> DomainEvents => _olaylar;

    /// <summary>Yeni bir alan olayı ekler. Kök aggregate bunu içeriden çağırır.</summary>
    protected void Raise(IDomainEvent olay) => _olaylar.Add(olay);

    /// <summary>Biriken olayları temizler.</summary>
    public void ClearDomainEvents() => _olaylar.Clear();
}
