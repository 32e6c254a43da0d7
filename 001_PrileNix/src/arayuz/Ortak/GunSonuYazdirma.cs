/*
 * Prints a closed day's report to the receipt printer. AcAsync reads the branch's receipt settings
 * through the processor and throws before any layout if no printer name is set. It then builds the
 * document with Belge at the configured paper width and hands it to a new WpfFisYazicisi. Belge
 * lays out rows in this order: header, shift times, sales and returns totals, each count line's
 * system, counted and difference amounts, the overall result, and any cash movements.
 */
using System.Globalization;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Kasa;

namespace PrileNix.Arayuz.Ortak;

/// <summary>Kapanmış günün raporunu fiş yazıcısından basar (fiş ayarlarındaki yazıcı ve kağıt genişliği).</summary>
public static class GunSonuYazdirma
{
    /// <summary>
    /// Turkish culture used for dates and the sale count; money values are formatted by their own
    /// ToString.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static async Task AcAsync(IIslemci islemci, Guid subeId, GunSonuDetayi detay)
    {
        var ayar = await islemci.Calistir((FisServisi s) => s.AyarlariOkuAsync(subeId));
        // A whitespace-only name counts as not chosen, so nothing is laid out or sent to the
        // printer.
        if (string.IsNullOrWhiteSpace(ayar.YaziciAdi))
            throw new UygulamaHatasi("Fiş yazıcısı seçilmemiş. Ayarlar › Fiş ve yazıcı sayfasından yazıcıyı seçin.");
        // The paper width from the same settings sets the width of the printed document.
        await new WpfFisYazicisi().YazdirAsync(ayar.YaziciAdi, Belge(ayar.KagitMm, detay));
    }

    private static FisBelgesi Belge(int kagitMm, GunSonuDetayi d)
    {
        List<FisSatiri> satirlar =
        [
            new("GÜN SONU RAPORU", Kalin: true, Ortali: true),
            new(d.SubeAdi, Ortali: true),
            FisSatiri.Ayrac,
            new("Kasiyer", d.KasiyerAdi),
            new("Açılış", Tarih(d.AcilisZamani)),
            new("Kapanış", Tarih(d.KapanisZamani)),
            FisSatiri.Ayrac,
            new("Açılış nakdi", d.AcilisNakdi.ToString()),
            new("Satış adedi", d.SatisAdedi.ToString(Tr)),
            new("Toplam satış", d.ToplamSatis.ToString()),
            new("Toplam iade", d.ToplamIade.ToString()),
            FisSatiri.Ayrac,
        ];
        // Each count line produces four rows: its name in bold, then indented system, counted and
        // difference amounts.
        foreach (var s in d.Sonuc.Satirlar)
        {
            satirlar.Add(new(s.Ad, Kalin: true));
            satirlar.Add(new("  Sistem", s.Sistem.ToString()));
            satirlar.Add(new("  Sayılan", s.Sayilan.ToString()));
            satirlar.Add(new("  Fark", s.Fark.ToString()));
        }
        satirlar.Add(FisSatiri.Ayrac);
        satirlar.Add(new("Toplam fark", d.Sonuc.ToplamFark.ToString(), Kalin: true));
        satirlar.Add(new("Hesaba aktarılan", d.Sonuc.HesabaAktarilan.ToString()));
        satirlar.Add(new("Devir", d.Sonuc.Devir.ToString()));
        // The movements section, with its separator and header, appears only when at least one
        // movement exists.
        if (d.NakitHareketleri.Count > 0)
        {
            satirlar.Add(FisSatiri.Ayrac);
            satirlar.Add(new("Nakit hareketleri", Kalin: true));
            foreach (var h in d.NakitHareketleri)
                satirlar.Add(new($"{h.Zaman.ToLocalTime():HH:mm} {TurAdi(h.Tur)} {h.Sebep}".TrimEnd(), h.Tutar.ToString()));
        }
        return new FisBelgesi(kagitMm, satirlar);
    }

    /// <summary>
    /// Any value other than Giris or Cikis, including AraKasa, is printed as "Ara kasa".
    /// </summary>
    private static string TurAdi(NakitHareketTuru tur) => tur switch
    {
        NakitHareketTuru.Giris => "Giriş",
        NakitHareketTuru.Cikis => "Çıkış",
        _ => "Ara kasa",
    };

    /// <summary>
    /// Converts to local time and formats it with a 24-hour clock, for example "… 09:30".
    /// </summary>
    private static string Tarih(DateTimeOffset zaman) => zaman.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);
}
