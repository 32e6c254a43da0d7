using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Kasa;

/// <summary>Bir vardiya açıldığında.</summary>
public sealed record VardiyaAcildi(
    Guid VardiyaId,
    Guid KasiyerId,
    Para AcilisNakdi,
    DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>Bir vardiya kapatıldığında; <see cref="ToplamFark"/> o vardiyanın kasa/sayım toplam farkıdır.</summary>
public sealed record VardiyaKapatildi(
    Guid VardiyaId,
    Guid SubeId,
    Para ToplamFark,
    DateTimeOffset OccurredAt) : IDomainEvent;
