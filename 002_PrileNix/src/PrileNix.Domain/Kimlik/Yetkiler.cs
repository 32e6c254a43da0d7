namespace PrileNix.Domain.Kimlik;

/// <summary>
/// Rol başına yetkiler. Yönetici rolü her zaman tüm yetkilere sahiptir ve değiştirilemez.
/// </summary>
public sealed class YetkiTablosu
{
    private readonly Dictionary<RolTuru, HashSet<Yetki>> _yetkiler = new();

    /// <summary>Kasiyerin kendi başına verebileceği indirimin yüzde olarak üst sınırı (0–100).</summary>
    public decimal KasiyerIndirimLimitiYuzde { get; private set; } = 100m;

    /// <summary>Kasiyerin kendi başına başlatabildiği iade süresi.</summary>
    public TimeSpan KasiyerIadeSuresi { get; private set; } = TimeSpan.FromMinutes(30);

    private YetkiTablosu() { }

    public static YetkiTablosu Varsayilan()
    {
        var t = new YetkiTablosu();
        t._yetkiler[RolTuru.Yonetici] = new HashSet<Yetki>(Enum.GetValues<Yetki>());
        t._yetkiler[RolTuru.Kasiyer] = new HashSet<Yetki>
        {
            Yetki.SatisYapmak, Yetki.IndirimVermek, Yetki.IkramVermek, Yetki.IadeBaslatmak,
            Yetki.ZaiyatGirmek, Yetki.NakitGirisiCikisi, Yetki.AraKasa, Yetki.GunSonuYapmak,
            Yetki.OnlineSiparisYonetmek, Yetki.MusteriKaydiAcmak
        };
        t._yetkiler[RolTuru.Garson] = new HashSet<Yetki> { Yetki.MasaSiparisiAlmak };
        return t;
    }

    /// <summary>Rol → yetki listesi özeti (değiştirilemez).</summary>
    public IReadOnlyDictionary<RolTuru, IReadOnlyList<Yetki>> Ozet()
        => _yetkiler.ToDictionary(k => k.Key, k => (IReadOnlyList<Yetki>)k.Value.OrderBy(y => y).ToList());

    /// <summary>Depolanmış yetkilerden (+ varsayılan fallback) tablo kurar. Yönetici rolünün
    /// yetkileri DEĞİŞTİRİLEMEZ — Yönetici için gelen kayıtlar yok sayılır.</summary>
    public static YetkiTablosu Yukle(IReadOnlyDictionary<RolTuru, IReadOnlyList<Yetki>> yetkiler,
        decimal kasiyerIndirimLimiti, TimeSpan kasiyerIadeSuresi)
    {
        var t = Varsayilan();
        foreach (var (rol, liste) in yetkiler)
            if (rol != RolTuru.Yonetici)
                t._yetkiler[rol] = new HashSet<Yetki>(liste);
        t.KasiyerIndirimLimitiniAyarla(kasiyerIndirimLimiti);
        t.KasiyerIadeSuresiniAyarla(kasiyerIadeSuresi);
        return t;
    }

    public bool Var(RolTuru rol, Yetki yetki) => _yetkiler.TryGetValue(rol, out var s) && s.Contains(yetki);
    public void Ver(RolTuru rol, Yetki yetki) { if (rol != RolTuru.Yonetici) _yetkiler[rol].Add(yetki); }
    public void Al(RolTuru rol, Yetki yetki)
    {
        if (rol == RolTuru.Yonetici)
            throw new Ortak.DomainException("Yönetici yetkileri değiştirilemez.");
        _yetkiler[rol].Remove(yetki);
    }

    public void KasiyerIndirimLimitiniAyarla(decimal yuzde)
    {
        if (yuzde is < 0 or > 100)
            throw new Ortak.DomainException("İndirim limiti 0 ile 100 arasında olmalı.");
        KasiyerIndirimLimitiYuzde = yuzde;
    }

    public void KasiyerIadeSuresiniAyarla(TimeSpan sure)
    {
        if (sure < TimeSpan.Zero)
            throw new Ortak.DomainException("Süre negatif olamaz.");
        KasiyerIadeSuresi = sure;
    }

    /// <summary>Rolün kendi başına verebileceği en yüksek indirim yüzdesi: Yönetici'de 100,
    /// yetkili Kasiyer'de KasiyerIndirimLimitiYuzde, diğer durumlarda 0.</summary>
    public decimal IndirimLimiti(RolTuru rol)
    {
        if (rol == RolTuru.Yonetici) return 100m;
        if (!Var(rol, Yetki.IndirimVermek)) return 0m;
        return rol == RolTuru.Kasiyer ? KasiyerIndirimLimitiYuzde : 0m;
    }
}
