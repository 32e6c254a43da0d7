/*
 * Reacts to a closed order that has a customer: it loads the customer's loyalty account or opens
 * one with the branch rules, uses one reward if any line is a loyalty reward, and then, only when
 * the loyalty module is on, adds stamps per category rule. This handler makes no save call of its
 * own.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Sadakat;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Müşterili ödenen adisyon: kullanılan ödül hesaptan düşer; sadakat modülü açıksa kategorilerin kuralına göre
/// adet başına damga eklenir (ikram satırı damga vermez, ödül satırı ayara göre verir).
/// </summary>
public sealed class SadakatDamgaIsleyicisi : IOlayIsleyici<SiparisKapatildi>
{
    private readonly ISiparisDeposu _siparisler;
    private readonly ISadakatHesabiDeposu _hesaplar;
    private readonly IAyarDeposu _ayarlar;
    private readonly AyarServisi _ayar;

    public SadakatDamgaIsleyicisi(ISiparisDeposu siparisler, ISadakatHesabiDeposu hesaplar, IAyarDeposu ayarlar, AyarServisi ayar)
    {
        _siparisler = siparisler;
        _hesaplar = hesaplar;
        _ayarlar = ayarlar;
        _ayar = ayar;
    }

    public async Task IsleAsync(SiparisKapatildi olay, CancellationToken ct = default)
    {
        // Orders without a customer, or that cannot be found, are ignored.
        if (olay.MusteriId is not { } musteriId || await _siparisler.GetirAsync(olay.SiparisId, ct) is not { } siparis)
            return;
        var kurallar = await SadakatKurallari.OkuAsync(_ayarlar, olay.SubeId, ct);
        var hesap = await _hesaplar.MusteriIdyleGetirAsync(musteriId, ct);
        if (hesap is null)
        {
            hesap = SadakatHesabi.Ac(musteriId, kurallar.Kural);
            await _hesaplar.EkleAsync(hesap, ct);
        }

        // One reward is used per order however many reward lines it has, and even when the module
        // is off.
        if (siparis.Kalemler.Any(k => k.IkramTuru == IkramTuru.SadakatOdulu))
            hesap.OdulKullan(olay.OccurredAt);
        if (!(await _ayar.ModulleriGetirAsync(olay.SubeId)).Sadakat)
            return;
        // && binds tighter than ||, so reward lines earn stamps only with OdulUrunuDamga. E.g. two
        // normal items in a category worth 2 plus one reward item worth 1, with OdulUrunuDamga
        // set: 2*2 + 1 = 5.
        hesap.DamgaEkle(siparis.Kalemler
            .Where(k => k.IkramTuru == IkramTuru.Yok || k.IkramTuru == IkramTuru.SadakatOdulu && kurallar.OdulUrunuDamga)
            .Sum(k => kurallar.Damga(k.KategoriId) * k.Adet), olay.OccurredAt);
    }
}
