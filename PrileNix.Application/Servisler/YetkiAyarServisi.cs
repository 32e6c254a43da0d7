using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;

namespace PrileNix.Application.Servisler;

public sealed record YetkiAyarlari(decimal KasiyerIndirimLimitiYuzde, int KasiyerIadeDakika);

/// <summary>Kasiyerin indirim limiti ve iade süresi (şubenin yetki tablosunda).</summary>
public sealed class YetkiAyarServisi
{
    private readonly IYetkiTablosuDeposu _tablolar;
    private readonly IIsBirimi _isBirimi;

    public YetkiAyarServisi(IYetkiTablosuDeposu tablolar, IIsBirimi isBirimi)
    {
        _tablolar = tablolar;
        _isBirimi = isBirimi;
    }

    public async Task<YetkiAyarlari> GetirAsync(Guid subeId)
    {
        var tablo = await _tablolar.GetirAsync(subeId);
        return new YetkiAyarlari(tablo.KasiyerIndirimLimitiYuzde, (int)tablo.KasiyerIadeSuresi.TotalMinutes);
    }

    public async Task KaydetAsync(Guid subeId, YetkiAyarlari ayar)
    {
        var tablo = await _tablolar.GetirAsync(subeId);
        tablo.KasiyerIndirimLimitiniAyarla(ayar.KasiyerIndirimLimitiYuzde);
        tablo.KasiyerIadeSuresiniAyarla(TimeSpan.FromMinutes(ayar.KasiyerIadeDakika));
        await _tablolar.KaydetAsync(subeId, tablo);
        await _isBirimi.KaydetAsync();
    }
}
