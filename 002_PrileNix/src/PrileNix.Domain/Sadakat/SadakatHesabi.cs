using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Sadakat;

/// <summary>
/// Müşteri başına tek sadakat hesabı; küçük bir aggregate.
/// Her satın alımda damga eklenir; eşiğe ulaşınca kullanılabilir ödül artar.
/// </summary>
public sealed class SadakatHesabi : AggregateRoot
{
    private readonly List<DateTimeOffset> _damgalar = new();

    public Guid MusteriId { get; private set; }

    public int KullanilabilirOdul { get; private set; }

    public int ToplamKazanilanOdul { get; private set; }

    public SadakatKurali Kural { get; private set; } = null!;

    public IReadOnlyList<DateTimeOffset> Damgalar => _damgalar;

    // EF Core için boş ctor
    private SadakatHesabi() { }

    private SadakatHesabi(Guid musteriId, SadakatKurali kural)
    {
        MusteriId = musteriId;
        Kural = kural;
    }

    public static SadakatHesabi Ac(Guid musteriId, SadakatKurali? kural = null)
        => new(musteriId, kural ?? SadakatKurali.Varsayilan);

    /// <summary>Kuralı doğrular ve farklıysa günceller.</summary>
    public void KuralGuncelle(SadakatKurali kural)
    {
        if (kural.OdulIcinDamga <= 0)
            throw new DomainException("Ödül için damga sayısı sıfırdan büyük olmalı.");
        if (kural.GecerlilikAy <= 0)
            throw new DomainException("Geçerlilik süresi sıfırdan büyük olmalı.");
        if (Kural != kural)
            Kural = kural;
    }

    /// <summary>Bugün itibarıyla kaç damga geçerli (süresi dolanlar sayılmaz).</summary>
    public int GecerliDamga(DateTimeOffset simdi)
    {
        var sinir = simdi.AddMonths(-Kural.GecerlilikAy);
        return _damgalar.Count(d => d > sinir);
    }

    /// <summary>Adet damga ekler; eşiğe ulaşılırsa ödül hakkı artar, eşik kadar damga düşülür.</summary>
    public void DamgaEkle(int adet, DateTimeOffset simdi)
    {
        if (adet <= 0) return;

        SuresiDolanlariTemizle(simdi);

        for (var i = 0; i < adet; i++)
            _damgalar.Add(simdi);

        Raise(new DamgaKazanildi(MusteriId, adet, simdi));

        while (_damgalar.Count >= Kural.OdulIcinDamga)
        {
            _damgalar.RemoveRange(0, Kural.OdulIcinDamga);
            KullanilabilirOdul++;
            ToplamKazanilanOdul++;
            Raise(new OdulHakkiKazanildi(MusteriId, simdi));
        }
    }

    /// <summary>Kullanılabilir bir ödülü tüketir.</summary>
    public void OdulKullan(DateTimeOffset simdi)
    {
        if (KullanilabilirOdul <= 0)
            throw new DomainException("Kullanılabilir ödül yok.");
        KullanilabilirOdul--;
        Raise(new OdulKullanildi(MusteriId, simdi));
    }

    private void SuresiDolanlariTemizle(DateTimeOffset simdi)
    {
        var sinir = simdi.AddMonths(-Kural.GecerlilikAy);
        _damgalar.RemoveAll(d => d <= sinir);
    }
}
