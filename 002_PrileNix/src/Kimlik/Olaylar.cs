namespace PrileNix.Domain.Kimlik;

using PrileNix.Domain.Ortak;

/// <summary>Kullanıcı kilitlendi — hesap KilitBitisi'ne kadar kilitli kalır</summary>
public sealed record KullaniciKilitlendi(Guid KullaniciId, string KullaniciAdi, DateTimeOffset KilitBitisi, DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>Yönetici başka bir kullanıcının PIN'ini değiştirdi</summary>
public sealed record PinSifirlandi(Guid KullaniciId, Guid YoneticiId, DateTimeOffset OccurredAt) : IDomainEvent;
