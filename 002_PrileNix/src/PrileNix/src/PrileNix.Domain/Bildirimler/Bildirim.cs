/*
 * Represents a branch notification with a type, a severity, a title, a message and a time. Olustur
 * is the only public way to build one. It checks the title with Guard.Dolu but leaves the message
 * unchecked. Okundu starts false and only ever moves to true.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Bildirimler;

public sealed class Bildirim : AggregateRoot
{
    /// <summary>
    /// Sets nothing, so a notification built this way has an empty id, default enums and null
    /// strings.
    /// </summary>
    private Bildirim()
    {
    }

    public Guid SubeId { get; private set; }
    public BildirimTuru Tur { get; private set; }
    public BildirimOnemi Onem { get; private set; }
    public string Baslik { get; private set; }
    public string Mesaj { get; private set; }
    public DateTimeOffset Zaman { get; private set; }
    public bool Okundu { get; private set; }

    private Bildirim(Guid subeId, BildirimTuru tur, BildirimOnemi onem, string baslik, string mesaj, DateTimeOffset zaman)
    {
        SubeId = subeId;
        Tur = tur;
        Onem = onem;
        Baslik = baslik;
        Mesaj = mesaj;
        Zaman = zaman;
    }

    public static Bildirim Olustur(Guid subeId, BildirimTuru tur, BildirimOnemi onem, string baslik, string mesaj, DateTimeOffset simdi)
        => new Bildirim(subeId, tur, onem, Guard.Dolu(baslik, "Başlık"), mesaj, simdi);

    /// <summary>
    /// Calling this again on a notification that is already read changes nothing.
    /// </summary>
    public void OkunduIsaretle() => Okundu = true;
}

public enum BildirimOnemi
{
    Bilgi,
    Uyari,
    Kritik
}

public enum BildirimTuru
{
    KritikStok,
    StokTukendi,
    YeniOnlineSiparis,
    SenkronHatasi,
    YedeklemeHatasi,
    GuncellemeHazir,
    Diger
}
