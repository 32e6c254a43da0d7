/*
 * Keeps a customer card whose phone is stored only in 05XXXXXXXXX form and whose KVKK consent is
 * given at registration or recorded later. Kaydet refuses to register without consent and stamps
 * consent time and source "kasada" from the registration time. OnayBekleyenKaydet stores the
 * customer unconsented until OnayVer is called. Creating and BilgiGuncelle both run the name
 * through Guard.Dolu and the phone through TelefonNormalle.
 */
using System.Linq;
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Sadakat;

/// <summary>
/// Müşteri kartı. Telefon `TelefonNormalle`'da standart
/// 05XXXXXXXXX biçimine çekilir.
/// </summary>
public sealed class Musteri : AggregateRoot
{
    private Musteri() { }

    public string AdSoyad { get; private set; } = default!;
    public string Telefon { get; private set; } = default!;
    public bool KvkkOnayi { get; private set; }
    public DateTimeOffset KayitZamani { get; private set; }
    public DateTimeOffset? KvkkOnayZamani { get; private set; }
    public string? KvkkKaynak { get; private set; }

    private Musteri(string adSoyad, string telefon, DateTimeOffset zaman, bool onayli)
    {
        AdSoyad = adSoyad;
        Telefon = telefon;
        KvkkOnayi = onayli;
        KayitZamani = zaman;
        if (onayli) { KvkkOnayZamani = zaman; KvkkKaynak = "kasada"; }
    }

    /// <summary>
    /// Strips every non-digit, drops a leading 90 only when exactly 12 digits remain, then prefixes
    /// 0 to 10 digits; e.g. "+90 532 123 45 67" becomes 905321234567, then 5321234567, then
    /// 05321234567. Null is treated as empty and fails the final check.
    /// </summary>
    public static string TelefonNormalle(string telefon)
    {
        var d = new string((telefon ?? "").Where(char.IsDigit).ToArray());
        if (d.StartsWith("90") && d.Length == 12) d = d[2..];
        if (d.Length == 10) d = "0" + d;
        if (d.Length != 11 || !d.StartsWith("05"))
            throw new DomainException("Geçerli bir cep telefonu girin (05XX XXX XX XX).");
        return d;
    }

    public static Musteri Kaydet(string adSoyad, string telefon, bool kvkkOnayi, DateTimeOffset simdi)
    {
        if (!kvkkOnayi) throw new DomainException("KVKK onayı olmadan müşteri kaydedilemez.");
        return new Musteri(Guard.Dolu(adSoyad, "Ad soyad"), TelefonNormalle(telefon), simdi, true);
    }

    public static Musteri OnayBekleyenKaydet(string adSoyad, string telefon, DateTimeOffset simdi)
        => new(Guard.Dolu(adSoyad, "Ad soyad"), TelefonNormalle(telefon), simdi, false);

    public void OnayVer(DateTimeOffset zaman, string kaynak)
    {
        // Repeat calls are ignored, so the first consent time and source are kept.
        if (KvkkOnayi) return;
        KvkkOnayi = true;
        KvkkOnayZamani = zaman;
        KvkkKaynak = kaynak;
    }

    public void BilgiGuncelle(string adSoyad, string telefon)
    {
        AdSoyad = Guard.Dolu(adSoyad, "Ad soyad");
        Telefon = TelefonNormalle(telefon);
    }
}
