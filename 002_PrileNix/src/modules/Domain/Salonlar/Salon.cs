/*
 * Defines halls that group tables, tables that track occupancy and the order open on them, and a
 * service that moves an order between tables. A table goes from Bos to Dolu when AdisyonAc records
 * an order, to HesapIstendi on HesapIste, and back to Bos with no active order on Bosalt.
 * MasaServisi.Tasi updates the Siparis and both tables together in one call.
 */
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Domain.Salonlar;

/// <summary>
/// Masaların gruplandığı salon.
/// <c>Ad</c> serbest metindir — "Akvaryum", "Teras",
/// "Lounge", "Oda 1", "Bahçe" gibi.
/// </summary>
public sealed class Salon : AggregateRoot
{
    private Salon() { }

    public Guid SubeId { get; private set; }
    public string Ad { get; private set; } = default!;
    public int Sira { get; private set; }

    private Salon(Guid subeId, string ad, int sira)
    {
        SubeId = subeId;
        Ad = ad;
        Sira = sira;
    }

    public static Salon Olustur(Guid subeId, string ad, int sira = 0)
        => new(subeId, Guard.Dolu(ad, "Salon adı"), sira);

    public void Yenile(string ad, int sira)
    {
        Ad = Guard.Dolu(ad, "Salon adı");
        Sira = sira;
    }
}

/// <summary>Masa durumu — sipariş masaya açılınca <c>Dolu</c>'ya döner, adisyon kapanınca <c>Bos</c>.</summary>
public sealed class Masa : AggregateRoot
{
    private Masa() { }

    public Guid SalonId { get; private set; }
    public string Ad { get; private set; } = default!;
    public int Kapasite { get; private set; }
    public MasaDurumu Durum { get; private set; }
    public Guid? AktifSiparisId { get; private set; }

    private Masa(Guid salonId, string ad, int kapasite)
    {
        SalonId = salonId;
        Ad = ad;
        Kapasite = kapasite;
    }

    public static Masa Olustur(Guid salonId, string ad, int kapasite = 4)
    {
        Guard.Pozitif(kapasite, "Kapasite");
        return new Masa(salonId, Guard.Dolu(ad, "Masa adı"), kapasite);
    }

    public void Yenile(string ad, int kapasite)
    {
        Guard.Pozitif(kapasite, "Kapasite");
        Ad = Guard.Dolu(ad, "Masa adı");
        Kapasite = kapasite;
    }

    public void AdisyonAc(Guid siparisId)
    {
        // Any state other than Bos, including HesapIstendi, blocks opening a second order.
        if (Durum != MasaDurumu.Bos)
            throw new DomainException("Masa dolu.");
        AktifSiparisId = siparisId;
        Durum = MasaDurumu.Dolu;
    }

    public void HesapIste()
    {
        // Allowed from Dolu and again from HesapIstendi, so a repeated request keeps that state.
        if (Durum == MasaDurumu.Bos) throw new DomainException("Boş masa için hesap istenemez.");
        Durum = MasaDurumu.HesapIstendi;
    }

    public void Bosalt()
    {
        // No state check: emptying an already empty table just leaves it Bos.
        AktifSiparisId = null;
        Durum = MasaDurumu.Bos;
    }
}

/// <summary>Masa taşıma servisi — adisyonu kaynak masadan hedef masaya taşır, ikisinin de durumunu günceller.</summary>
public static class MasaServisi
{
    public static void Tasi(Masa kaynak, Masa hedef, Siparis siparis)
    {
        // Both checks run before anything changes, so a mismatched order or a busy target leaves
        // the order and both tables untouched.
        if (kaynak.AktifSiparisId != siparis.Id)
            throw new DomainException("Adisyon bu masaya ait değil.");
        if (hedef.Durum != MasaDurumu.Bos)
            throw new DomainException("Hedef masa boş değil.");
        siparis.MasayaTasi(hedef.Id);
        // The target is opened before the source is emptied; the check above means AdisyonAc finds
        // the target Bos and does not throw.
        hedef.AdisyonAc(siparis.Id);
        kaynak.Bosalt();
    }
}
