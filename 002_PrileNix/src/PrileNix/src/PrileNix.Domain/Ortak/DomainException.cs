/*
 * Contract for domain events, each of which carries the time it occurred.
 */
namespace PrileNix.Domain.Ortak;

public interface IDomainEvent
{
    DateTimeOffset OccurredAt { get; }
}
