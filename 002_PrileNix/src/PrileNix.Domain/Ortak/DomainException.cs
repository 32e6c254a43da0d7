namespace PrileNix.Domain.Ortak;

/// <summary>
/// İş kurallarının ihlaline işaret eden domain-özel istisna.
/// </summary>
public sealed class DomainException : Exception
{
    public DomainException(string message) : base(message) { }
}
