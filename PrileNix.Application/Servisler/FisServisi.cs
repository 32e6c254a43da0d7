using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Şubenin fiş yazıcısı ayarları; KagitMm kağıt genişliğidir.</summary>
public sealed record FisAyarlari(
    bool Aktif, string YaziciAdi, int KagitMm, bool OtomatikYazdir, string UstMetin, string AltMetin, bool MaliDegeriYokNotu)
{
    public static IReadOnlyList<int> KagitGenislikleri { get; } = [58, 80];

    internal static FisAyarlari Varsayilan { get; } = new(false, "", 80, true, "", "", true);
}

/// <summary>Fiş ayarları ("fis:&lt;şube&gt;" anahtarında) ve satış, online sipariş ve deneme fişlerinin yazdırılması.</summary>
public sealed class FisServisi
{
    private readonly IAyarDeposu _ayarlar;
    private readonly ISubeDeposu _subeler;
    private readonly IOnlineSiparisDeposu _onlineSiparisler;
    private readonly IFisYazicisi _yazici;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public FisServisi(IAyarDeposu ayarlar, ISubeDeposu subeler, IOnlineSiparisDeposu onlineSiparisler,
        IFisYazicisi yazici, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _ayarlar = ayarlar;
        _subeler = subeler;
        _onlineSiparisler = onlineSiparisler;
        _yazici = yazici;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    private static string Anahtar(Guid subeId) => "fis:" + subeId;

    public Task<FisAyarlari> AyarlariOkuAsync(Guid subeId) => _ayarlar.OkuAsync(Anahtar(subeId), FisAyarlari.Varsayilan);

    public async Task<string> IsletmeAdiOkuAsync() => (await _subeler.IlkAsync())?.Ad ?? "İşletme";

    public IReadOnlyList<string> YaziciAdlari() => _yazici.YaziciAdlari();

    public async Task KaydetAsync(Guid subeId, FisAyarlari ayar)
    {
        await _ayarlar.YazAsync(Anahtar(subeId), ayar);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>Ekrandaki (kaydedilmemiş olabilecek) ayarlarla örnek fiş basar; fiş yazdırma kapalı olsa da.</summary>
    public async Task DenemeYazdirAsync(FisAyarlari ayar)
    {
        await _yazici.YazdirAsync(ayar.YaziciAdi, FisOlusturucu.Deneme(await IsletmeAdiOkuAsync(), ayar, _zaman.Simdi));
    }

    /// <summary>
    /// Satış fişini basar. Yazıcı kapalı ya da seçilmemişse false döner; otomatik yazdırma kapalıyken
    /// yalnız elle istenen (zorla) fiş basılır.
    /// </summary>
    public Task<bool> SatisFisiYazdirAsync(Guid subeId, SepetGorunumu sepet, string? kasiyer, string? musteri, string paraUstu, bool zorla)
        => YazdirAsync(subeId, zorla, (isletme, ayar) => FisOlusturucu.Satis(isletme, ayar, sepet, kasiyer, musteri, paraUstu, _zaman.Simdi));

    /// <summary>Online siparişin fişini basar (ne zaman basılacağına platform ayarı karar verir); yazıcı ayarlı değilse false.</summary>
    public async Task<bool> OnlineSiparisFisiYazdirAsync(Guid subeId, YazdirilacakOnlineSiparis siparis)
    {
        var kayit = await _onlineSiparisler.GetirAsync(siparis.Id) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");
        return await YazdirAsync(subeId, true, (isletme, ayar) => FisOlusturucu.Online(isletme, ayar, kayit));
    }

    private async Task<bool> YazdirAsync(Guid subeId, bool zorla, Func<string, FisAyarlari, FisBelgesi> olustur)
    {
        var ayar = await AyarlariOkuAsync(subeId);
        if (!ayar.Aktif || string.IsNullOrWhiteSpace(ayar.YaziciAdi) || !(zorla || ayar.OtomatikYazdir)) return false;
        await _yazici.YazdirAsync(ayar.YaziciAdi, olustur(await IsletmeAdiOkuAsync(), ayar));
        return true;
    }
}
