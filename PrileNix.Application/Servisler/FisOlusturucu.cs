/*
 * Turns a paid basket, an online order or a fixed sample basket into a FisBelgesi, a list of
 * receipt lines for the printer. Satis and Online share one frame. Baslik starts the list with the
 * business name, the header text and a separator; each method adds its own body; and Bitir appends
 * the footer text and the optional notice, then wraps the lines with the paper width. Amounts are
 * printed with Para's own ToString.
 */
using System.Globalization;
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>Yazıcıya giden fiş: kağıt genişliği (mm) ve yukarıdan aşağı satırlar.</summary>
public sealed record FisBelgesi(int KagitMm, IReadOnlyList<FisSatiri> Satirlar);

/// <summary>Fiş satırı: solda metin, sağda (varsa) tutar. Cizgi, satırlar arasındaki ayraçtır.</summary>
public sealed record FisSatiri(string Sol, string Sag = "", bool Kalin = false, bool Ortali = false, bool Cizgi = false)
{
    /// <summary>
    /// One shared separator line: empty text with Cizgi set.
    /// </summary>
    public static FisSatiri Ayrac { get; } = new("", Cizgi: true);
}

/// <summary>Satış, online sipariş ve deneme fişini ayarlara göre dizer: başlık, kalemler, toplam, alt metin.</summary>
public static class FisOlusturucu
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The sample basket behind Deneme's test prints. Its line amounts 160 + 120 + 0 add up to 280,
    /// and the third line has a zero amount with one of its flags set.
    /// </summary>
    private static readonly SepetGorunumu OrnekSepet = new(Guid.Empty, 1, SiparisDurumu.Odendi,
        [
            new(Guid.Empty, "Latte", 2, Para.TL(80), Para.TL(160), false, false),
            new(Guid.Empty, "Cheesecake", 1, Para.TL(120), Para.TL(120), false, false),
            new(Guid.Empty, "Su", 1, Para.TL(15), Para.Sifir, true, false),
        ],
        Para.TL(295), Para.TL(28), Para.TL(252), Para.TL(252), Para.Sifir);

    /// <summary>Örnek bir satışın fişi; önizleme ve deneme baskısı ekrandaki ayarlarla yapılır.</summary>
    public static FisBelgesi Deneme(string isletmeAdi, FisAyarlari ayar, DateTimeOffset zaman)
        => Satis(isletmeAdi, ayar, OrnekSepet, "Deniz", null, $"Para üstü: {Para.TL(48)}", zaman);

    internal static FisBelgesi Satis(string isletmeAdi, FisAyarlari ayar, SepetGorunumu sepet,
        string? kasiyer, string? musteri, string paraUstu, DateTimeOffset zaman)
    {
        var satirlar = Baslik(isletmeAdi, ayar);
        // The adisyon number goes on the left and the local date and time on the right.
        satirlar.Add(new($"Adisyon #{sepet.No}", Tarih(zaman)));
        // The cashier and customer lines are left out when the name is null or blank.
        if (!string.IsNullOrWhiteSpace(kasiyer)) satirlar.Add(new("Kasiyer: " + kasiyer));
        if (!string.IsNullOrWhiteSpace(musteri)) satirlar.Add(new("Müşteri: " + musteri));
        satirlar.Add(FisSatiri.Ayrac);
        // A reward line prints "Ödül" and a treat prints "İkram" in place of the amount. If both
        // flags are set, "Ödül" wins.
        satirlar.AddRange(sepet.Kalemler.Select(k =>
            new FisSatiri($"{k.Adet} x {k.Ad}", k.SadakatOdulu ? "Ödül" : k.Ikram ? "İkram" : k.Tutar.ToString())));
        satirlar.Add(FisSatiri.Ayrac);
        // The discount prints only when it is non-zero, and it is negated so it reads as a
        // deduction.
        if (!sepet.Indirim.SifirMi) satirlar.Add(new("İndirim", (-sepet.Indirim).ToString()));
        satirlar.Add(new("TOPLAM", sepet.GenelToplam.ToString(), Kalin: true));
        // paraUstu arrives as ready-made text and is skipped when blank.
        if (!string.IsNullOrWhiteSpace(paraUstu)) satirlar.Add(new(paraUstu));
        return Bitir(ayar, satirlar);
    }

    internal static FisBelgesi Online(string isletmeAdi, FisAyarlari ayar, OnlineSiparis s)
    {
        var satirlar = Baslik(isletmeAdi, ayar);
        // The platform name, with " · GEL-AL" appended for pickup orders, printed as a bold
        // centred line.
        satirlar.Add(new(OnlineAyarServisi.PlatformAdi(s.Platform) + (s.GelAl ? " · GEL-AL" : ""), Kalin: true, Ortali: true));
        satirlar.Add(new($"Sipariş #{s.SiparisKodu}", Tarih(s.OlusturmaZamani)));
        satirlar.Add(new("Müşteri: " + s.MusteriAdi));
        // The phone, address, note and payment lines are each skipped when blank.
        foreach (var (etiket, deger) in new[] { ("Telefon", s.Telefon), ("Adres", s.Adres), ("Not", s.MusteriNotu), ("Ödeme", s.OdemeMetni) })
            if (!string.IsNullOrWhiteSpace(deger)) satirlar.Add(new($"{etiket}: {deger}"));
        satirlar.Add(FisSatiri.Ayrac);
        foreach (var k in s.Kalemler)
        {
            satirlar.Add(new($"{k.Adet} x {k.Ad}", k.Tutar.ToString()));
            // An item's detail goes on an indented line under that item.
            if (!string.IsNullOrWhiteSpace(k.Detay)) satirlar.Add(new("  " + k.Detay));
        }
        satirlar.Add(FisSatiri.Ayrac);
        // The delivery fee prints only when it is non-zero.
        if (!s.TeslimatUcreti.SifirMi) satirlar.Add(new("Teslimat", s.TeslimatUcreti.ToString()));
        satirlar.Add(new("TOPLAM", s.Toplam.ToString(), Kalin: true));
        return Bitir(ayar, satirlar);
    }

    private static List<FisSatiri> Baslik(string isletmeAdi, FisAyarlari ayar)
    {
        List<FisSatiri> satirlar = [new(isletmeAdi, Kalin: true, Ortali: true)];
        satirlar.AddRange(Satirlar(ayar.UstMetin));
        satirlar.Add(FisSatiri.Ayrac);
        return satirlar;
    }

    private static FisBelgesi Bitir(FisAyarlari ayar, List<FisSatiri> satirlar)
    {
        satirlar.AddRange(Satirlar(ayar.AltMetin));
        // MaliDegeriYokNotu adds a centred notice as the very last line.
        if (ayar.MaliDegeriYokNotu) satirlar.Add(new("MALİ DEĞERİ YOKTUR", Ortali: true));
        return new FisBelgesi(ayar.KagitMm, satirlar);
    }

    /// <summary>
    /// Multi-line header or footer text becomes one centred line per non-empty line. For example,
    /// "Hoş geldiniz\n\n  İyi günler " gives two lines, and TrimEntries also strips a trailing
    /// '\r'.
    /// </summary>
    private static IEnumerable<FisSatiri> Satirlar(string metin)
        => metin.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(s => new FisSatiri(s, Ortali: true));

    /// <summary>
    /// Converts to the machine's local time first, then prints two-digit day, month, hour and
    /// minute with a four-digit year.
    /// </summary>
    private static string Tarih(DateTimeOffset zaman) => zaman.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);
}
