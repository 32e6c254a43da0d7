using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Satis;

// ── Domain olayı ─────────────────────────────────────────────────────────

/// <summary>Siparişe uygulanan indirim.</summary>
public sealed record SiparisIndirimi(IndirimTuru Tur, decimal Deger, string Sebep, string Aciklama, Guid UygulayanId);

/// <summary>Adisyon kapandı — stok ve maliyet bu olayla düşer.</summary>
public sealed record SiparisKapatildi(Guid SiparisId, Guid SubeId, Guid VardiyaId, SatisKanali Kanal,
    Guid? MasaId, Guid? MusteriId,
    Para GenelToplam, IReadOnlyList<StokDusumu> Sarfiyat,
    IReadOnlyList<OdemeOzeti> Odemeler, DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>Sipariş iptal edildi.</summary>
public sealed record SiparisIptalEdildi(Guid SiparisId, string Sebep, DateTimeOffset OccurredAt) : IDomainEvent;
