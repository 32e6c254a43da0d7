/*
 * Application service for loyalty customers: listing and cards, registration, per-branch rule
 * settings, a 30-day report, and choosing and applying a reward on a basket. MusterilerAsync
 * leaves out customers whose phone belongs to staff, for the list and the report. Rules are read
 * per branch through SadakatKurallari. Kart shows a customer without an account as if a fresh one
 * had been opened with those rules.
 */
using System.Globalization;
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Sadakat;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>Sadakat müşterileri, kartları, kuralları, raporu ve sepetteki ödül adayları.</summary>
public sealed class SadakatServisi
{
    /// <summary>
    /// Turkish culture, so the case-insensitive name search and sorting treat dotted and dotless i
    /// correctly.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly IMusteriDeposu _musteriler;
    private readonly ISadakatHesabiDeposu _hesaplar;
    private readonly IKategoriDeposu _kategoriler;
    private readonly ISiparisDeposu _siparisler;
    private readonly IAyarDeposu _ayarlar;
    private readonly AyarServisi _ayar;
    private readonly PersonelNumaralariServisi _personel;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public SadakatServisi(IMusteriDeposu musteriler, ISadakatHesabiDeposu hesaplar, IKategoriDeposu kategoriler,
        ISiparisDeposu siparisler, IAyarDeposu ayarlar, AyarServisi ayar, PersonelNumaralariServisi personel,
        IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _musteriler = musteriler;
        _hesaplar = hesaplar;
        _kategoriler = kategoriler;
        _siparisler = siparisler;
        _ayarlar = ayarlar;
        _ayar = ayar;
        _personel = personel;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    /// <summary>Adında ya da telefonunda aranan geçen müşteriler (ara boşsa hepsi), ada göre; personel numaraları listelenmez.</summary>
    public async Task<IReadOnlyList<MusteriKarti>> ListeAsync(Guid subeId, string ara)
    {
        ara = ara.Trim();
        // Only the digits of the search text are used for phone matching, so "12 34" searches
        // "1234".
        var rakamlar = new string(ara.Where(char.IsDigit).ToArray());
        var kurallar = await SadakatKurallari.OkuAsync(_ayarlar, subeId);
        var hesaplar = (await _hesaplar.TumuAsync()).ToDictionary(h => h.MusteriId);
        // An empty search text is found at index 0 of every name, so all customers match.
        return [.. (await MusterilerAsync())
            .Where(m => Tr.CompareInfo.IndexOf(m.AdSoyad, ara, CompareOptions.IgnoreCase) >= 0
                        || rakamlar.Length > 0 && m.Telefon.Contains(rakamlar))
            .OrderBy(m => m.AdSoyad, StringComparer.Create(Tr, true))
            .Select(m => Kart(m, hesaplar.GetValueOrDefault(m.Id), kurallar))];
    }

    public async Task<MusteriKarti> KartAsync(Guid subeId, Guid musteriId)
    {
        // A missing customer throws; a missing account is filled in by Kart.
        var musteri = await _musteriler.GetirAsync(musteriId) ?? throw new UygulamaHatasi("Müşteri bulunamadı.");
        return Kart(musteri, await _hesaplar.MusteriIdyleGetirAsync(musteriId), await SadakatKurallari.OkuAsync(_ayarlar, subeId));
    }

    /// <summary>
    /// KVKK onayıyla yeni müşteri ve şubenin kuralıyla sadakat hesabı açar; aynı telefon ikinci kez kaydedilmez.
    /// Kasada onay alınmadıysa ve onay müşteri sayfasından gelecekse müşteri onay bekleyerek kaydedilir.
    /// </summary>
    public async Task<MusteriKarti> KayitAsync(Guid subeId, string adSoyad, string telefon, bool kvkkOnayi, bool onayBuluttan = false)
    {
        // Duplicates are checked on the normalised phone number.
        if (await _musteriler.TelefonlaGetirAsync(Musteri.TelefonNormalle(telefon)) is { } kayitli)
            throw new UygulamaHatasi($"Bu telefon {kayitli.AdSoyad} adına kayıtlı.");
        // The pending-consent path is taken only when consent was not given at the till and will
        // come from the cloud; otherwise kvkkOnayi is stored as given.
        var musteri = !kvkkOnayi && onayBuluttan
            ? Musteri.OnayBekleyenKaydet(adSoyad, telefon, _zaman.Simdi)
            : Musteri.Kaydet(adSoyad, telefon, kvkkOnayi, _zaman.Simdi);
        var kurallar = await SadakatKurallari.OkuAsync(_ayarlar, subeId);
        var hesap = SadakatHesabi.Ac(musteri.Id, kurallar.Kural);
        await _musteriler.EkleAsync(musteri);
        await _hesaplar.EkleAsync(hesap);
        // The customer and the account are committed together.
        await _isBirimi.KaydetAsync();
        return Kart(musteri, hesap, kurallar);
    }

    public async Task<SadakatAyarEkrani> AyarlariGetirAsync(Guid subeId)
    {
        var k = await SadakatKurallari.OkuAsync(_ayarlar, subeId);
        var moduller = await _ayar.ModulleriGetirAsync(subeId);
        // Every category is listed with its effective values, including the defaults for
        // categories with no rule.
        return new(moduller.Sadakat, k.OdulIcinDamga, k.GecerlilikAy, k.OdulUrunuDamga,
            [.. (await _kategoriler.TumuAsync(subeId)).Select(x => new SadakatKategoriSatiri(x.Id, x.Ad, k.Damga(x.Id), k.OdulVerilir(x.Id)))]);
    }

    /// <summary>Kuralları kaydeder, bütün hesaplara uygular ve şubenin sadakat modülünü ekrandaki Aktif'e getirir.</summary>
    public async Task AyarlariKaydetAsync(Guid subeId, SadakatAyarEkrani ekran)
    {
        // Negative stamps are rejected before anything is changed.
        if (ekran.Kategoriler.Any(k => k.Damga < 0))
            throw new UygulamaHatasi("Kategori damgası eksi olamaz.");
        var kurallar = new SadakatKurallari(ekran.OdulIcinDamga, ekran.GecerlilikAy, ekran.OdulUrunuDamga, ekran.Kategoriler);
        // Hiç hesap olmasa da kural alanın denetiminden geçer.
        SadakatHesabi.Ac(Guid.Empty).KuralGuncelle(kurallar.Kural);
        // The rule goes to every account the repository returns, with no branch filter.
        foreach (var hesap in await _hesaplar.TumuAsync())
            hesap.KuralGuncelle(kurallar.Kural);
        await _ayarlar.YazAsync(SadakatKurallari.Anahtar(subeId), kurallar);
        var moduller = await _ayar.ModulleriGetirAsync(subeId);
        // Modüllerle birlikte kurallar ve hesaplar da aynı iş biriminde kaydedilir.
        await _ayar.ModulleriKaydetAsync(subeId, moduller with { Sadakat = ekran.Aktif });
    }

    public async Task<SadakatRaporu> RaporAsync(Guid subeId)
    {
        // The report window is the 30 days up to now.
        var simdi = _zaman.Simdi;
        var musteriler = (await MusterilerAsync()).ToDictionary(m => m.Id);
        // Accounts of staff numbers are excluded along with the staff themselves.
        var hesaplar = (await _hesaplar.TumuAsync()).Where(h => musteriler.ContainsKey(h.MusteriId)).ToList();
        var siparisler = await _siparisler.OdenmisSiparislerAsync(subeId, simdi.AddDays(-30), simdi);
        // Visits are the count of paid orders per customer and spending is the sum of their grand
        // totals, largest first.
        var harcayanlar = siparisler.Where(s => s.MusteriId is { } id && musteriler.ContainsKey(id))
            .GroupBy(s => s.MusteriId!.Value)
            .Select(g => new EnCokHarcayan(musteriler[g.Key].AdSoyad, g.Count(), Para.Topla(g.Select(s => s.GenelToplam))))
            .OrderByDescending(h => h.Harcama).ToList();
        // Revenue covers all paid orders in the window, with or without a customer.
        var ciro = Para.Topla(siparisler.Select(s => s.GenelToplam));
        var verilen = hesaplar.Sum(h => h.ToplamKazanilanOdul);
        var bekleyen = hesaplar.Sum(h => h.KullanilabilirOdul);
        // The share is customer spending over all revenue, e.g. 2500 of 10000 gives 25; zero
        // revenue gives 0. Used rewards are earned minus still available. Active customers are
        // those with at least one order in the window.
        return new(harcayanlar.Count, musteriler.Count,
            ciro.SifirMi ? 0 : Para.Topla(harcayanlar.Select(h => h.Harcama)).Tutar * 100 / ciro.Tutar,
            verilen, verilen - bekleyen, bekleyen,
            Para.Topla(siparisler.SelectMany(s => s.Kalemler).Where(k => k.IkramTuru == IkramTuru.SadakatOdulu).Select(k => k.Brut)),
            [.. harcayanlar.Take(5)]);
    }

    /// <summary>Ödülün bedava yapabileceği sepet satırları: ödül verilen kategoride, ikramsız; sepette ödül varken boş.</summary>
    public async Task<IReadOnlyList<SepetKalemiGorunumu>> OdulAdaylariAsync(Guid siparisId)
    {
        // A basket that already has a reward offers no candidates.
        var siparis = await SiparisAsync(siparisId);
        if (siparis.Kalemler.Any(k => k.IkramTuru == IkramTuru.SadakatOdulu)) return [];
        var kurallar = await SadakatKurallari.OkuAsync(_ayarlar, siparis.SubeId);
        // A line qualifies if it has no ikram, its category allows rewards, and it is either a
        // single item or carries no line discount.
        var adaylar = siparis.Kalemler.Where(k => k.IkramTuru == IkramTuru.Yok && kurallar.OdulVerilir(k.KategoriId)
            && (k.Adet == 1 || k.KalemIndirimi.SifirMi)).Select(k => k.Id).ToHashSet();
        return [.. SepetGorunumu.Olustur(siparis).Kalemler.Where(k => adaylar.Contains(k.Id))];
    }

    /// <summary>Sepetin müşterisinin kullanılabilir ödülüyle seçilen satırın bir adedini bedava yapar.</summary>
    public async Task<SepetGorunumu> OdulUygulaAsync(Guid siparisId, Guid kalemId)
    {
        var siparis = await SiparisAsync(siparisId);
        // Müşterisiz sepeti alan reddeder.
        if (siparis.MusteriId is { } musteriId && (await _hesaplar.MusteriIdyleGetirAsync(musteriId))?.KullanilabilirOdul is not > 0)
            throw new UygulamaHatasi("Müşterinin kullanılabilir ödülü yok.");
        // The domain marks the chosen line as free; the change is then committed.
        siparis.SadakatOdulunuUygula(kalemId);
        await _isBirimi.KaydetAsync();
        return SepetGorunumu.Olustur(siparis);
    }

    private async Task<Siparis> SiparisAsync(Guid id)
        => await _siparisler.GetirAsync(id) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");

    private async Task<IEnumerable<Musteri>> MusterilerAsync()
    {
        // Staff are matched by exact phone string.
        var personel = (await _personel.ListeAsync()).Select(p => p.Telefon).ToHashSet();
        return (await _musteriler.TumuAsync()).Where(m => !personel.Contains(m.Telefon));
    }

    private MusteriKarti Kart(Musteri m, SadakatHesabi? h, SadakatKurallari kurallar)
    {
        h ??= SadakatHesabi.Ac(m.Id, kurallar.Kural);
        // OnayBekliyor is simply the lack of KVKK consent; stamps are counted as valid at the
        // current time.
        return new(m.Id, m.AdSoyad, m.Telefon, h.GecerliDamga(_zaman.Simdi), h.Kural.OdulIcinDamga, h.KullanilabilirOdul, !m.KvkkOnayi);
    }
}
