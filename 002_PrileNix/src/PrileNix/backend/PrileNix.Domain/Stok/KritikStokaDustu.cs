namespace PrileNix.Domain.Stok;

/// <summary>Stoğu kritik seviyenin altına inen kalem.</summary>
public sealed record KritikStokaDustu(
    Guid StokKalemiId,
    string Ad,
    decimal Miktar,
    decimal KritikSeviye,
    DateTimeOffset OccurredAt) : Ortak.IDomainEvent;
