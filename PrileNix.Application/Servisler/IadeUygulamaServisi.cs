using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>Son satışlar listesinde ödenmiş bir adisyon.</summary>
public sealed record SonSatis(Guid SiparisId, int No, DateTimeOffset Zaman, Para Toplam, IReadOnlyList<SatisKalemiOzeti> Kalemler);

/// <summary>Yapılan iade; PosBekleyen kart iadesinin POS cihazından yapılmayı bekleyen tutarıdır.</summary>
public sealed record IadeSonucu(Para Tutar, Para PosBekleyen);

/// <summary>Satış iadesi: son satışlar ve seçilen kalemlerin iadesi. İşlemci bu servisten sonra ekranları tazeler.</summary>
public sealed class IadeUygulamaServisi
{
    private const int ListelenenSatis = 50;

    private readonly ISiparisDeposu _siparisler;
    private readonly IIadeDeposu _iadeler;
    private readonly IVardiyaDeposu _vardiyalar;
    private readonly IKullaniciDeposu _kullanicilar;
    private readonly IYetkiTablosuDeposu _yetkiler;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public IadeUygulamaServisi(ISiparisDeposu siparisler, IIadeDeposu iadeler, IVardiyaDeposu vardiyalar,
        IKullaniciDeposu kullanicilar, IYetkiTablosuDeposu yetkiler, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _siparisler = siparisler;
        _iadeler = iadeler;
        _vardiyalar = vardiyalar;
        _kullanicilar = kullanicilar;
        _yetkiler = yetkiler;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    public async Task<IReadOnlyList<SonSatis>> SonSatislarAsync(Guid subeId)
        => [.. (await _siparisler.SonSatislarAsync(subeId, ListelenenSatis)).Select(s =>
        {
            var netler = s.KalemNetTutarlari();
            return new SonSatis(s.Id, s.No, s.KapanisZamani ?? s.OlusturmaZamani, s.GenelToplam,
                [.. s.Kalemler.Select(k => new SatisKalemiOzeti(k.Id, k.UrunAdi, k.Adet, k.KalanAdet, netler[k.Id]))]);
        })];

    /// <summary>
    /// Seçilen kalemleri açık vardiyadan iade eder, stok geri eklenir. Kasiyer yalnız yetki tablosundaki süre içinde
    /// iade eder; yönetici iadeyi kendisi onaylar. Elle yapılan iadeler (nakit, yemek kartı) kasada hemen verilir;
    /// kart iadesi POS cihazını bekler.
    /// </summary>
    public async Task<IadeSonucu> IadeEtAsync(Guid siparisId, IReadOnlyList<IadeKalemTalebi> talepler, string sebep, Guid kullaniciId)
    {
        var siparis = await _siparisler.GetirAsync(siparisId) ?? throw new UygulamaHatasi("Satış bulunamadı.");
        var kullanici = await _kullanicilar.GetirAsync(kullaniciId) ?? throw new UygulamaHatasi("Kullanıcı bulunamadı.");
        var yetkiler = await _yetkiler.GetirAsync(siparis.SubeId);
        if (!yetkiler.Var(kullanici.Rol, Yetki.IadeBaslatmak))
            throw new UygulamaHatasi("İade yetkiniz yok.");
        var vardiya = await _vardiyalar.AcikVardiyaGerekliAsync(siparis.SubeId);
        var onaylayan = kullanici.Rol == RolTuru.Yonetici ? kullanici.Id : (Guid?)null;

        var iade = IadeServisi.IadeOlustur(siparis, talepler, sebep, true, kullanici.Id, onaylayan, vardiya, _zaman.Simdi,
            yetkiler.KasiyerIadeSuresi);
        foreach (var satir in iade.OdemeSatirlari.Where(s => s.Kanal == IadeKanali.Elle))
            iade.ElleYapildiOnayla(satir.Id);
        await _iadeler.EkleAsync(iade);
        await _isBirimi.KaydetAsync();
        return new IadeSonucu(iade.Tutar, Para.Topla(iade.OdemeSatirlari.Where(s => !s.Tamamlandi).Select(s => s.Tutar)));
    }
}
