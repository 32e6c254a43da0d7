/*
 * Application service behind the sales screen basket. Most operations load the order, or open a
 * new ticket for it, then apply one change through the Siparis entity. Each then calls the unit of
 * work's KaydetAsync once and returns a SepetGorunumu rebuilt from the entity. Stock, shift and
 * table effects of paying or cancelling are not done here; the summaries say they are left to the
 * event handlers. A missing order, user or table, or an unsellable product, ends in
 * UygulamaHatasi.
 */
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>Satış ekranının sepeti: adisyon açma, kalemler, indirim, ikram, iptal ve ödeme.</summary>
public sealed class SatisServisi
{
    private readonly ISiparisDeposu _siparisler;
    private readonly IUrunDeposu _urunler;
    private readonly IStokDeposu _stoklar;
    private readonly IVardiyaDeposu _vardiyalar;
    private readonly IMasaDeposu _masalar;
    private readonly IKullaniciDeposu _kullanicilar;
    private readonly IYetkiTablosuDeposu _yetkiler;
    private readonly IAyarDeposu _ayarlar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public SatisServisi(ISiparisDeposu siparisler, IUrunDeposu urunler, IStokDeposu stoklar, IVardiyaDeposu vardiyalar,
        IMasaDeposu masalar, IKullaniciDeposu kullanicilar, IYetkiTablosuDeposu yetkiler, IAyarDeposu ayarlar,
        IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _siparisler = siparisler;
        _urunler = urunler;
        _stoklar = stoklar;
        _vardiyalar = vardiyalar;
        _masalar = masalar;
        _kullanicilar = kullanicilar;
        _yetkiler = yetkiler;
        _ayarlar = ayarlar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    /// <summary>
    /// Sales options are stored per branch, and SatisSecenekleri.Varsayilan is passed to the read
    /// as its fallback value.
    /// </summary>
    public Task<SatisSecenekleri> SatisSecenekleriAsync(Guid subeId)
        => _ayarlar.OkuAsync(SatisSecenekleri.Anahtar(subeId), SatisSecenekleri.Varsayilan);

    public async Task SatisSecenekleriKaydetAsync(Guid subeId, SatisSecenekleri secenekler)
    {
        await _ayarlar.YazAsync(SatisSecenekleri.Anahtar(subeId), secenekler);
        await _isBirimi.KaydetAsync();
    }

    public async Task<SepetGorunumu> SepetAsync(Guid siparisId) => SepetGorunumu.Olustur(await SiparisAsync(siparisId));

    /// <summary>
    /// Ürünü sepete ekler; sipariş yoksa açık vardiyada yeni adisyon açar (masa verildiyse masaya).
    /// Aynı seçimle eklenmiş, dokunulmamış satırın adedi artar.
    /// </summary>
    public async Task<SepetGorunumu> SepeteEkleAsync(
        Guid subeId, Guid kasiyerId, Guid? siparisId, Guid urunId, UrunSecimi secim, int adet, Guid? masaId)
    {
        // Without an order id, a new ticket is opened first. It is only added to the repository,
        // so it is saved by the KaydetAsync below together with its first line.
        var siparis = siparisId is { } id ? await SiparisAsync(id) : await AdisyonAcAsync(subeId, kasiyerId, masaId);
        var urun = await _urunler.GetirAsync(urunId);
        // The product must be active and belong to the order's branch. A null product also fails
        // the property pattern and throws.
        if (urun is not { Aktif: true } || urun.SubeId != siparis.SubeId)
            throw new UygulamaHatasi("Ürün satışta değil.");

        // Unit price and consumption come from the product for the chosen size, option and extras.
        // Consumption here is for the added quantity only.
        var fiyat = urun.BirimFiyatHesapla(secim);
        var sarfiyat = urun.SarfiyatHesapla(secim, adet);
        var ad = await KalemAdiAsync(urun, secim);
        // An existing line is reused only when product id, full display name and unit price all
        // match, and the line is untouched: no treat, zero line discount and not yet sent to the
        // kitchen. The name encodes option, size, swaps and extras, so differently customised
        // items stay on separate lines. For example, a plain latte added twice becomes one line
        // with quantity 2.
        var ayni = siparis.Kalemler.FirstOrDefault(k => k.UrunId == urun.Id && k.UrunAdi == ad && k.BirimFiyat == fiyat
            && k.IkramTuru == IkramTuru.Yok && k.KalemIndirimi.SifirMi && !k.MutfagaGonderildi);
        if (ayni is null)
            siparis.KalemEkle(urun.Id, ad, urun.KategoriId, fiyat, adet, sarfiyat);
        else
            siparis.AdetDegistir(ayni.Id, ayni.Adet + adet, urun.SarfiyatHesapla(secim, ayni.Adet + adet));

        await _isBirimi.KaydetAsync();
        return SepetGorunumu.Olustur(siparis);
    }

    public Task<SepetGorunumu> SepeteMusteriAtaAsync(Guid siparisId, Guid musteriId)
        => DegistirAsync(siparisId, s => s.MusteriAta(musteriId));

    public Task<SepetGorunumu> SepettenMusteriKaldirAsync(Guid siparisId)
        => DegistirAsync(siparisId, s => s.MusteriKaldir());

    public Task<SepetGorunumu> KalemSilSepetAsync(Guid siparisId, Guid kalemId)
        => DegistirAsync(siparisId, s => s.KalemCikar(kalemId));

    public Task<SepetGorunumu> KalemIkramSepetAsync(Guid siparisId, Guid kalemId, string sebep)
        => DegistirAsync(siparisId, s => s.KalemIkramEt(kalemId, sebep));

    public Task<SepetGorunumu> IndirimleriKaldirAsync(Guid siparisId)
        => DegistirAsync(siparisId, s => s.IndirimleriKaldir());

    /// <summary>Siparişi iptal eder; masası varsa olay işleyicisi masayı boşaltır.</summary>
    public Task SiparisIptalAsync(Guid siparisId, string sebep)
        => DegistirAsync(siparisId, s => s.IptalEt(sebep, _zaman.Simdi));

    /// <summary>Yüzde indirim; üst sınır indirimi verenin rolüne göre yetki tablosundan gelir.</summary>
    public async Task<SepetGorunumu> SepetIndirimiSepetAsync(Guid siparisId, decimal yuzde, string sebep, Guid kullaniciId)
    {
        var siparis = await SiparisAsync(siparisId);
        var kullanici = await _kullanicilar.GetirAsync(kullaniciId) ?? throw new UygulamaHatasi("Kullanıcı bulunamadı.");
        // An owner (Patron) gets a ceiling of 100 without reading the permission table. Any other
        // user gets the limit set for their role in the branch's table, and that value is passed
        // to the entity as the ceiling.
        var limit = kullanici.Patron ? 100m : (await _yetkiler.GetirAsync(siparis.SubeId)).IndirimLimiti(kullanici.Rol);
        siparis.SepetIndirimiUygula(IndirimTuru.Yuzde, yuzde, sebep, null, kullaniciId, limit);
        await _isBirimi.KaydetAsync();
        return SepetGorunumu.Olustur(siparis);
    }

    /// <summary>Ödeme ekler; kalan sıfırlanınca adisyon kapanır, stok/vardiya/masa olay işleyicilerinde işlenir.</summary>
    public async Task<SepetGorunumu> OdemeEkleSepetAsync(Guid siparisId, OdemeTipi tip, string? altTip, Para tutar)
    {
        var siparis = await SiparisAsync(siparisId);
        // The open-shift lookup runs before the payment touches the order, and its result is
        // discarded.
        await _vardiyalar.AcikVardiyaGerekliAsync(siparis.SubeId);
        // A null payment sub-type is stored as an empty string.
        siparis.OdemeEkle(tip, altTip ?? "", tutar, _zaman.Simdi);
        await _isBirimi.KaydetAsync();
        return SepetGorunumu.Olustur(siparis);
    }

    /// <summary>
    /// Shared load, apply and save path. If the action throws, KaydetAsync is never reached.
    /// </summary>
    private async Task<SepetGorunumu> DegistirAsync(Guid siparisId, Action<Siparis> islem)
    {
        var siparis = await SiparisAsync(siparisId);
        islem(siparis);
        await _isBirimi.KaydetAsync();
        return SepetGorunumu.Olustur(siparis);
    }

    private async Task<Siparis> SiparisAsync(Guid id)
        => await _siparisler.GetirAsync(id) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");

    private async Task<Siparis> AdisyonAcAsync(Guid subeId, Guid kasiyerId, Guid? masaId)
    {
        var vardiya = await _vardiyalar.AcikVardiyaGerekliAsync(subeId);
        var kanal = masaId is null ? SatisKanali.SelfServis : SatisKanali.Masa;
        // The ticket number is the branch's next number from the repository. The channel is Masa
        // when a table is given and SelfServis otherwise. The id of the open shift is stored on
        // the order.
        var siparis = Siparis.Ac(subeId, await _siparisler.SonrakiNoAsync(subeId), kanal, kasiyerId, vardiya.Id, _zaman.Simdi, masaId);
        if (masaId is { } mid)
        {
            // The table is marked as holding this ticket before the order is added. Both changes
            // are saved by the caller's single KaydetAsync.
            var masa = await _masalar.GetirAsync(mid) ?? throw new UygulamaHatasi("Masa bulunamadı.");
            masa.AdisyonAc(siparis.Id);
        }
        await _siparisler.EkleAsync(siparis);
        return siparis;
    }

    /// <summary>Satır adı seçimi de anlatır: "Latte (Buzlu, Büyük) · Süt yerine Yulaf sütü + Karamel".</summary>
    private async Task<string> KalemAdiAsync(Urun urun, UrunSecimi secim)
    {
        // Collects the names of the selected option and size, in that order. OfType<string> drops
        // any that were not chosen or not found.
        var ayrinti = new[]
        {
            urun.Secenekler.FirstOrDefault(s => s.Id == secim.SecenekId)?.Ad,
            urun.Boylar.FirstOrDefault(b => b.Id == secim.BoyId)?.Ad
        }.OfType<string>().ToList();
        var ad = ayrinti.Count > 0 ? $"{urun.Ad} ({string.Join(", ", ayrinti)})" : urun.Ad;

        // Describes only recipe lines that are valid for the chosen size and option and that have
        // a requested swap. MalzemeDegisimleri maps a recipe line id to the replacement raw
        // material id.
        var degisenler = urun.Recete
            .Where(k => k.Gecerli(secim.BoyId, secim.SecenekId) && secim.MalzemeDegisimleri?.ContainsKey(k.Id) == true)
            .Select(k => (Eski: k.HammaddeId, Yeni: secim.MalzemeDegisimleri![k.Id])).ToList();
        if (degisenler.Count > 0)
        {
            // Names for both sides of every swap are fetched in a single batch.
            var stoklar = await _stoklar.GetirAsync(degisenler.SelectMany(d => new[] { d.Eski, d.Yeni }));
            ad += " · " + string.Join(", ", degisenler.Select(d => $"{stoklar[d.Eski].Ad} yerine {stoklar[d.Yeni].Ad}"));
        }

        // Each extra is appended, and its count is shown only above one. For example, one caramel
        // gives " + Karamel" and two give " + 2× Karamel".
        foreach (var e in secim.Ekstralar ?? [])
            ad += e.Adet > 1 ? $" + {e.Adet}× {e.Ekstra.Ad}" : $" + {e.Ekstra.Ad}";
        return ad;
    }
}
