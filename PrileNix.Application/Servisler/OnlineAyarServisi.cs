/*
 * Stores each online platform's settings in the settings store under a key built from the
 * platform's enum name, and tries a connection with a given setting. The static helpers for the
 * key, the stored setting, the display name and client lookup are also called by
 * OnlineSiparisServisi, so both services share one key format and one fallback setting. Saving
 * checks the preparation time first, then writes the setting and commits the unit of work.
 */
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Online;

namespace PrileNix.Application.Servisler;

/// <summary>Online platformların ayarları ("online:&lt;platform&gt;" anahtarında) ve bağlantı denemesi.</summary>
public sealed class OnlineAyarServisi
{
    /// <summary>
    /// Fallback passed to every read of a platform's settings when nothing is stored under its key.
    /// </summary>
    private static readonly PlatformAyari Varsayilan = new(false, "", "", "", false, "", "", 20, true, true, true, "");

    private readonly IAyarDeposu _ayarlar;
    private readonly IEnumerable<IOnlinePlatformIstemcisi> _istemciler;
    private readonly IIsBirimi _isBirimi;

    public OnlineAyarServisi(IAyarDeposu ayarlar, IEnumerable<IOnlinePlatformIstemcisi> istemciler, IIsBirimi isBirimi)
    {
        _ayarlar = ayarlar;
        _istemciler = istemciler;
        _isBirimi = isBirimi;
    }

    /// <summary>
    /// Appends the enum member name, so TrendyolYemek gives "online:TrendyolYemek"; the ":son" and
    /// ":magaza" keys in OnlineSiparisServisi are built on this prefix too.
    /// </summary>
    internal static string Anahtar(OnlinePlatform platform) => "online:" + platform;

    internal static Task<PlatformAyari> AyarOkuAsync(IAyarDeposu ayarlar, OnlinePlatform platform)
        => ayarlar.OkuAsync(Anahtar(platform), Varsayilan);

    /// <summary>
    /// Any platform not matched above, including enum members added later, is shown as Yemeksepeti.
    /// </summary>
    internal static string PlatformAdi(OnlinePlatform platform) => platform switch
    {
        OnlinePlatform.TrendyolYemek => "Trendyol Yemek",
        OnlinePlatform.MigrosYemek => "Migros Yemek",
        _ => "Yemeksepeti",
    };

    /// <summary>
    /// Takes the first registered client for the platform; if none is registered it throws instead
    /// of returning null, so callers need no null check.
    /// </summary>
    internal static IOnlinePlatformIstemcisi Istemci(IEnumerable<IOnlinePlatformIstemcisi> istemciler, OnlinePlatform platform)
        => istemciler.FirstOrDefault(i => i.Platform == platform)
           ?? throw new UygulamaHatasi("Bu platform desteklenmiyor.");

    public Task<PlatformAyari> OkuAsync(OnlinePlatform platform) => AyarOkuAsync(_ayarlar, platform);

    public async Task KaydetAsync(OnlinePlatform platform, PlatformAyari ayar)
    {
        // Otomatik kabul bu süreyle yapılır; sipariş 1-180 dakika dışını kabul etmez.
        if (ayar.VarsayilanHazirlikDk is < 1 or > 180)
            throw new UygulamaHatasi("Varsayılan hazırlık süresi 1 ile 180 dakika arasında olmalı.");
        // Reached only after the range check passes, so an out-of-range value is never stored.
        await _ayarlar.YazAsync(Anahtar(platform), ayar);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>
    /// Tests the setting passed in, not the stored one, so a connection can be checked before it is
    /// saved.
    /// </summary>
    public Task<string> TestEtAsync(OnlinePlatform platform, PlatformAyari ayar)
        => Istemci(_istemciler, platform).BaglantiyiDenetleAsync(ayar);
}
