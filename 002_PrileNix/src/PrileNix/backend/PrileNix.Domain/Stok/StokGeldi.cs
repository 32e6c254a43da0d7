namespace PrileNix.Domain.Stok;

/// <summary>Sıfır/eksiden tekrar sıfırın üstüne çıktı — bildirim edilebilir.</summary>
public sealed record StokGeldi(
    Guid StokKalemiId,
    string Ad,
    DateTimeOffset OccurredAt) : Ortak.IDomainEvent;

/// <summary>Stok sıfıra veya altına indi. "Azaldı" değil, eşik geçildi.</summary>
public sealed record StokTukendi(
    Guid StokKalemiId,
    string Ad,
    DateTimeOffset OccurredAt) : Ortak.IDomainEvent;
