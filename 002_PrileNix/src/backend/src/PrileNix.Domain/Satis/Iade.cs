using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Satis;

/// <summary>İade edilecek bir sipariş kalem satırı — iadeden önceki açık referans.</summary>
public sealed record IadeKalemTalebi(
    Guid KalemId,
    int  Adet);

/// <summary>İade belgesine işlenmiş kalem — tutar ve geri eklenecek stok dökümleriyle birlikte.</summary>
public sealed record IadeKalemi(
    Guid                                     KalemId,
    string                                   UrunAdi,
    int                                      Adet,
    Para                                     Tutar,
    IReadOnlyList<StokDusumu>                GeriEklenecek);

/// <summary>
/// İade edilecek bir ödeme satırının izlemesi.
/// <see cref="Iade.PosOnayiAlindi"/> ve <see cref="Iade.ElleYapildiOnayla"/> ile tamamlanır.
/// </summary>
public sealed class IadeOdemeSatiri : Entity
{
    private IadeOdemeSatiri() { }

    public Guid         OdemeId { get; private set; }
    public OdemeTipi    Tip     { get; private set; }
    public string?      AltTip  { get; private set; }
    public Para         Tutar   { get; private set; }
    public IadeKanali   Kanal   { get; private set; }
    public bool         Tamamlandi { get; internal set; }
    public string?      Referans { get; internal set; }

    internal IadeOdemeSatiri(Guid odemeId, OdemeTipi tip, string? altTip, Para tutar)
    {
        OdemeId = odemeId;
        Tip     = tip;
        AltTip  = altTip;
        Tutar   = tutar;
        Kanal   = tip.PosIadesiGerekir() ? IadeKanali.Pos : IadeKanali.Elle;
    }
}

/// <summary>Bir iade başarıyla tamamlandı — projeksiyonlar ve raporlar bu olaya abone olur.</summary>
public sealed record IadeYapildi(
    Guid                                   IadeId,
    Guid                                   SiparisId,
    Guid                                   SubeId,
    Guid?                                  MusteriId,
    Guid                                   VardiyaId,
    Para                                   Tutar,
    bool                                   StokaGeriEkle,
    IReadOnlyList<IadeKalemi>              Kalemler,
    DateTimeOffset                         OccurredAt) : IDomainEvent;

/// <summary>
/// Tek-kaynak iade belgesi. Hangi ürünün geri alındığı, kasa-geldi/kasa-gitti/
/// stok-geri-ekle/cari-düş gibi tüm yan etkilerin zemini.
/// </summary>
public sealed class Iade : AggregateRoot
{
    private readonly List<IadeKalemi>        _kalemler;
    private readonly List<IadeOdemeSatiri>   _odemeSatirlari;

    public Guid      SiparisId    { get; private set; }
    public Guid      SubeId       { get; private set; }
    public Guid      VardiyaId    { get; private set; }
    public Guid      IadeEdenId   { get; private set; }
    public Guid?     OnaylayanId  { get; private set; }
    public string?   Sebep        { get; private set; }
    public bool      StokaGeriEkle { get; private set; }
    public Para      Tutar        { get; private set; }
    public DateTimeOffset Zaman   { get; private set; }

    public IReadOnlyList<IadeKalemi>      Kalemler       => _kalemler;
    public IReadOnlyList<IadeOdemeSatiri> OdemeSatirlari => _odemeSatirlari;

    public IadeDurumu Durum
    {
        get
        {
            if (_odemeSatirlari.All(s => s.Tamamlandi))
                return IadeDurumu.Tamamlandi;
            if (_odemeSatirlari.Any(s => s.Kanal == IadeKanali.Pos && !s.Tamamlandi))
                return IadeDurumu.PosBekliyor;
            return IadeDurumu.ElleBekliyor;
        }
    }

    /// <summary>EF materializasyonu — invariantlar atlanır.</summary>
    private Iade()
    {
        _kalemler = [];
        _odemeSatirlari = [];
        Sebep = null!;
    }

    internal Iade(
        Siparis siparis,
        Guid vardiyaId,
        Guid iadeEdenId,
        Guid? onaylayanId,
        string? sebep,
        bool stokaGeriEkle,
        List<IadeKalemi> kalemler,
        List<IadeOdemeSatiri> odemeSatirlari,
        Para tutar,
        DateTimeOffset zaman)
    {
        SiparisId     = siparis.Id;
        SubeId        = siparis.SubeId;
        VardiyaId     = vardiyaId;
        IadeEdenId    = iadeEdenId;
        OnaylayanId   = onaylayanId;
        Sebep         = sebep;
        StokaGeriEkle = stokaGeriEkle;
        _kalemler     = kalemler;
        _odemeSatirlari = odemeSatirlari;
        Tutar         = tutar;
        Zaman         = zaman;

        Raise(new IadeYapildi(Id, siparis.Id, siparis.SubeId, siparis.MusteriId, vardiyaId, tutar,
                              stokaGeriEkle, kalemler, zaman));
    }

    /// <summary>
    /// Stoğa geri eklenecek miktarları stok kalemi başına birleştirerek verir —
    /// flag kapalıysa boş liste döner (hiçbiri eklenmez).
    /// </summary>
    public IReadOnlyList<StokDusumu> GeriEklenecekStok()
    {
        if (!StokaGeriEkle)
            return [];

        var birlesik = new Dictionary<Guid, StokDusumu>();
        foreach (var kalem in _kalemler)
        {
            foreach (var d in kalem.GeriEklenecek)
            {
                if (birlesik.TryGetValue(d.StokKalemiId, out var mevcut))
                    birlesik[d.StokKalemiId] = mevcut with { Miktar = mevcut.Miktar + d.Miktar };
                else
                    birlesik[d.StokKalemiId] = d;
            }
        }
        return birlesik.Values.ToList();
    }

    /// <summary>POS-tetikleyen bir satırın gerçekleşen ödemesi — POS ödeme sonucu geldiğinde çağrılır.</summary>
    public void PosOnayiAlindi(Guid satirId, string referans)
    {
        var satir = SatirBul(satirId);
        if (satir.Kanal != IadeKanali.Pos)
            throw new DomainException("Bu satır POS ile iade edilmez.");
        satir.Tamamlandi = true;
        satir.Referans   = referans;
    }

    /// <summary>Kullanıcı fiziksel olarak iadeyi kasadan/hesaptan yaptığını onayladıktan sonra çağrılır.</summary>
    public void ElleYapildiOnayla(Guid satirId)
    {
        var satir = SatirBul(satirId);
        if (satir.Kanal != IadeKanali.Elle)
            throw new DomainException("Bu satır elle iade edilmez.");
        satir.Tamamlandi = true;
    }

    private IadeOdemeSatiri SatirBul(Guid id) =>
        _odemeSatirlari.FirstOrDefault(s => s.Id == id)
        ?? throw new DomainException("İade satırı bulunamadı.");
}

/// <summary>
/// İade yönetici onayı gerektirir mi? Sipariş henüz kapanmamışsa ya da kapanıştan bu yana
/// geçen süre sınırı aşmışsa evet — aksi halde onay gerekmez.
/// </summary>
public static class IadePolitikasi
{
    public static readonly TimeSpan VarsayilanSure = TimeSpan.FromMinutes(30);

    public static bool YoneticiOnayiGerekliMi(Siparis siparis, DateTimeOffset simdi, TimeSpan? sure = null)
    {
        if (siparis.KapanisZamani == null)
            return true;
        return (simdi - siparis.KapanisZamani.Value) > (sure ?? VarsayilanSure);
    }
}
