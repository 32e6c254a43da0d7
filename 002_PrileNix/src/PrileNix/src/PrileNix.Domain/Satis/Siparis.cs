/*
 * Order-related enums: refund state and channel, complimentary kind, discount kind, payment type,
 * sales channel and order state. IndirimTuru tells apart a percentage discount and a fixed-amount
 * discount.
 */
namespace PrileNix.Domain.Satis;

public enum IadeDurumu
{
    PosBekliyor,
    ElleBekliyor,
    Tamamlandi
}

public enum IadeKanali
{
    Pos,
    Elle
}

public enum IkramTuru { Yok, Ikram, SadakatOdulu }

public enum IndirimTuru
{
    Yuzde,
    Tutar
}

public enum OdemeTipi
{
    Nakit,
    KrediKarti,
    YemekKarti,
    YemekPlatformu,
}

public enum SatisKanali
{
    SelfServis,
    Masa,
    Online
}

public enum SiparisDurumu
{
    Acik,
    Odendi,
    IptalEdildi,
    Birlestirildi,
    IadeEdildi
}
