/*
 * A payment on an order that keeps a running total of what has been refunded from it, so refunds
 * can be split across payments.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Satis;

public sealed class Odeme : Entity
{
    private Odeme() { }
    public OdemeTipi Tip { get; private set; }
    public string? AltTip { get; private set; }
    public Para Tutar { get; private set; }
    public DateTimeOffset Zaman { get; private set; }
    public string? PosReferans { get; private set; }
    public Para IadeEdilen { get; private set; }
    public Para IadeEdilebilir => Tutar - IadeEdilen;

    public string Anahtar => OdemeAnahtari.Olustur(Tip, AltTip);

    internal Odeme(OdemeTipi tip, string? altTip, Para tutar, DateTimeOffset zaman, string? posReferans)
    {
        Tip = tip; AltTip = altTip; Tutar = tutar; Zaman = zaman; PosReferans = posReferans;
    }

    internal void IadeKaydet(Para tutar)
    {
        // This check keeps IadeEdilen from going past Tutar. IadeServisi passes only amounts
        // capped at IadeEdilebilir, so this check does not trip there.
        if (tutar > IadeEdilebilir) throw new DomainException("İade tutarı ödenen tutarı aşamaz.");
        IadeEdilen += tutar;
    }
}

public sealed record OdemeOzeti(OdemeTipi Tip, string? AltTip, Para Tutar)
{
    public string Anahtar => OdemeAnahtari.Olustur(Tip, AltTip);
}
