using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Sadakat;

/// <summary>Sadakat hesabına damga eklendi.</summary>
public sealed record DamgaKazanildi(Guid MusteriId, int Adet, DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>Müşteri bir ödül hakkı kazandı.</summary>
public sealed record OdulHakkiKazanildi(Guid MusteriId, DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>Müşteri bir ödül hakkını kullandı.</summary>
public sealed record OdulKullanildi(Guid MusteriId, DateTimeOffset OccurredAt) : IDomainEvent;
