namespace PrileNix.Domain.Ortak;

/// <summary>
/// Kimlik taşıyan temel varlık.
/// </summary>
public abstract class Entity
{
    /// <summary>
    /// Varlığın tekil kimliği (GUID). Zamana göre sıralıdır: kimliğe göre okunan alt kayıtlar
    /// (sepet satırları, boylar) eklendikleri sırayla gelir.
    /// </summary>
    public Guid Id { get; protected set; } = Guid.CreateVersion7();
}
