namespace PrileNix.Domain.Ortak;

/// <summary>
/// Kimlik taşıyan temel varlık.
/// </summary>
public abstract class Entity
{
    /// <summary>Varlığın tekil kimliği (GUID).</summary>
    public Guid Id { get; protected set; } = Guid.NewGuid();
}
