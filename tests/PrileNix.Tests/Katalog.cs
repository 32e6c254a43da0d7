/*
 * Builds shared integration-test data through the application's repositories and services: a
 * branch catalog, an open shift and a one-step sale. KatalogKurAsync writes stock items,
 * categories, an extra and products inside one Kaydet callback and returns their ids in
 * KatalogVerisi, so tests refer to them by id. SatAsync uses those products and needs a shift
 * opened with VardiyaAcAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using PrileNix.Domain.Stok;

namespace PrileNix.Tests;

/// <summary>
/// Kurulan kataloğun kimlikleri. Latte: boy Orta 80 / Büyük 95 (ikisi her seçenekte), Dev 110 (yalnız Buzlu);
/// seçenek Sıcak / Buzlu (+100 g buz); reçete kahve 18 g, süt 200 ml (Orta) / 300 ml (Büyük; ikisinin de
/// alternatifi yulaf sütü), bardak 1 adet; ekstrası yalnız Karamel (10 ₺, 20 ml şurup).
/// Cheesecake 120 ₺, reçetesiz ve ekstrasız. "Eski kek" pasif, "Mevsim" kategorisi pasif (içinde "Kestane" ürünü).
/// Stok: kahve 1000 g (kritik 100), süt 5000 ml (500), yulaf 1000 ml (100), şurup 500 ml (50), buz 5000 g, bardak 11 (kritik 10).
/// </summary>
public sealed record KatalogVerisi(
    Guid SicakIceceklerId, Guid TatlilarId, Guid LatteId, Guid CheesecakeId,
    Guid OrtaId, Guid BuyukId, Guid DevId, Guid SicakId, Guid BuzluId, Guid SutOrtaKalemId, Guid SutBuyukKalemId,
    Guid KaramelId, Guid KahveId, Guid SutId, Guid YulafId, Guid SurupId, Guid BuzId, Guid BardakId);

public static class Veri
{
    public static async Task<KatalogVerisi> KatalogKurAsync(Ortam o)
    {
        // Assigned inside the callback, so the returned value relies on Kaydet having run it
        // before it completes.
        KatalogVerisi? veri = null;
        await o.Kaydet(async s =>
        {
            var stok = s.GetRequiredService<IStokDeposu>();
            // Creates each stock item for the test branch and adds it through the stock
            // repository. Every item gets the same Para.TL(1) as its last argument.
            async Task<StokKalemi> Stok(string ad, Birim birim, decimal miktar, decimal kritik)
            {
                var k = new StokKalemi(o.SubeId, ad, birim, miktar, kritik, Para.TL(1));
                await stok.EkleAsync(k);
                return k;
            }
            var kahve = await Stok("Kahve", Birim.Gram, 1000, 100);
            var sut = await Stok("Süt", Birim.Mililitre, 5000, 500);
            var yulaf = await Stok("Yulaf sütü", Birim.Mililitre, 1000, 100);
            var surup = await Stok("Karamel şurubu", Birim.Mililitre, 500, 50);
            var buz = await Stok("Buz", Birim.Gram, 5000, 0);
            // Cups start at 11 with critical level 10, so one deducted cup reaches the critical
            // level.
            var bardak = await Stok("Bardak", Birim.Adet, 11, 10);

            var kategoriler = s.GetRequiredService<IKategoriDeposu>();
            var sicakIcecekler = new Kategori(o.SubeId, "Sıcak içecekler", 1);
            var tatlilar = new Kategori(o.SubeId, "Tatlılar", 2);
            var mevsim = new Kategori(o.SubeId, "Mevsim", 3);
            // Created active, then made inactive through Yenile with the same name and order.
            mevsim.Yenile("Mevsim", 3, aktif: false);
            foreach (var k in new[] { sicakIcecekler, tatlilar, mevsim }) await kategoriler.EkleAsync(k);

            // Each Karamel uses 20 ml of the syrup stock and adds 10 TL.
            var karamel = new Ekstra("Karamel", "Şurup", surup.Id, 20, Birim.Mililitre, Para.TL(10));
            await s.GetRequiredService<IEkstraDeposu>().EkleAsync(karamel);

            var sicak = new UrunSecenegi("Sıcak");
            // Buzlu adds 100 g of ice on top of the recipe.
            var buzlu = new UrunSecenegi("Buzlu").EkMalzemeEkle(new ReceteKalemi(buz.Id, 100, Birim.Gram));
            // Dev is restricted to Buzlu. Orta and Büyük have no option restriction.
            Boy orta = new("Orta", Para.TL(80)), buyuk = new("Büyük", Para.TL(95)), dev = new("Dev", Para.TL(110), buzlu.Id);
            // Milk lines are tied to a size: Orta uses 200 ml and Büyük 300 ml, each replaceable
            // by oat milk. No milk line is tied to Dev.
            var sutOrta = new ReceteKalemi(sut.Id, 200, Birim.Mililitre, orta.Id, alternatifler: [yulaf.Id]);
            var sutBuyuk = new ReceteKalemi(sut.Id, 300, Birim.Mililitre, buyuk.Id, alternatifler: [yulaf.Id]);
            var latte = new Urun(o.SubeId, "Latte", sicakIcecekler.Id, Para.TL(80))
                .BoyEkle(orta).BoyEkle(buyuk).BoyEkle(dev).SecenekEkle(sicak).SecenekEkle(buzlu)
                .ReceteKalemiEkle(new ReceteKalemi(kahve.Id, 18, Birim.Gram)).ReceteKalemiEkle(sutOrta).ReceteKalemiEkle(sutBuyuk)
                .ReceteKalemiEkle(new ReceteKalemi(bardak.Id, 1, Birim.Adet));
            latte.EkstralariAyarla([karamel.Id]);
            var cheesecake = new Urun(o.SubeId, "Cheesecake", tatlilar.Id, Para.TL(120));
            // Cheesecake gets an explicitly empty extras list.
            cheesecake.EkstralariAyarla([]);
            var eskiKek = new Urun(o.SubeId, "Eski kek", tatlilar.Id, Para.TL(50));
            eskiKek.PasifYap();
            var urunler = s.GetRequiredService<IUrunDeposu>();
            // Kestane is itself active but sits in the inactive Mevsim category.
            foreach (var u in new[] { latte, cheesecake, eskiKek, new Urun(o.SubeId, "Kestane", mevsim.Id, Para.TL(40)) })
                await urunler.EkleAsync(u);

            // The arguments are positional and all Guids, so they must follow KatalogVerisi's
            // parameter order exactly.
            veri = new KatalogVerisi(sicakIcecekler.Id, tatlilar.Id, latte.Id, cheesecake.Id, orta.Id, buyuk.Id, dev.Id,
                sicak.Id, buzlu.Id, sutOrta.Id, sutBuyuk.Id, karamel.Id, kahve.Id, sut.Id, yulaf.Id, surup.Id, buz.Id, bardak.Id);
        });
        return veri!;
    }

    /// <summary>Patronun açtığı bir vardiya (açılış nakdi verilen tutar); vardiyanın kimliğini döner.</summary>
    public static async Task<Guid> VardiyaAcAsync(Ortam o, decimal acilisNakdi = 0)
    {
        // Opened for the branch by the patron user, on the real clock rather than a fixed time.
        var vardiya = Vardiya.Ac(o.SubeId, o.PatronId, Para.TL(acilisNakdi), DateTimeOffset.Now);
        await o.Kaydet(s => s.GetRequiredService<IVardiyaDeposu>().EkleAsync(vardiya));
        return vardiya.Id;
    }

    /// <summary>Ürünü yeni bir siparişle satar ve tamamını tek ödemeyle alır (açık vardiya gerekir).</summary>
    public static async Task<SepetGorunumu> SatAsync(Ortam o, Guid urunId, UrunSecimi? secim = null, int adet = 1,
        OdemeTipi tip = OdemeTipi.Nakit, string? altTip = null)
    {
        // The first call adds the product and returns the basket view. Its SiparisId and Kalan
        // feed the second call, which pays the whole remaining amount with the chosen type.
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, urunId, secim ?? UrunSecimi.Yok, adet, null));
        return await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, tip, altTip, sepet.Kalan));
    }
}
