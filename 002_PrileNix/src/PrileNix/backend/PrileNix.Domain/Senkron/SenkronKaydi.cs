/*
 * Holds one offline change waiting to be sent, made of an entity type, an entity id and a payload,
 * plus its send state. Gonderildi marks it sent and clears the last error. HataOlustu counts a
 * failed attempt, keeps the message and sets the error state. TekrarDene returns only errored
 * records to waiting.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Senkron;

/// <summary>
/// Çevrimdışı yapılan bir değişikliğin gönderim kaydı. Durum
/// <see cref="SenkronDurumu"/> ile izlenir; hata olursa deneme sayısı artar
/// ve kayıt yeniden denenebilir.
/// </summary>
public sealed class SenkronKaydi : Entity
{
    private SenkronKaydi() { }

    public string VarlikTuru { get; private set; }
    public Guid VarlikId { get; private set; }
    public string Yuk { get; private set; }

    public DateTimeOffset OlusturmaZamani { get; private set; }
    public SenkronDurumu Durum { get; private set; }
    /// <summary>
    /// Counts failures only; neither Gonderildi nor TekrarDene resets it.
    /// </summary>
    public int DenemeSayisi { get; private set; }
    public string? SonHata { get; private set; }

    private SenkronKaydi(string varlikTuru, Guid varlikId, string yuk, DateTimeOffset zaman)
    {
        VarlikTuru = varlikTuru;
        VarlikId = varlikId;
        Yuk = yuk;
        OlusturmaZamani = zaman;
    }

    public static SenkronKaydi Olustur(string varlikTuru, Guid varlikId, string yuk, DateTimeOffset simdi)
        => new(Guard.Dolu(varlikTuru, "Varlık türü"), varlikId, yuk ?? "", simdi);

    public void Gonderildi()
    {
        Durum = SenkronDurumu.Gonderildi;
        SonHata = null;
    }

    public void HataOlustu(string hata)
    {
        DenemeSayisi++;
        SonHata = hata;
        Durum = SenkronDurumu.Hata;
    }

    public void TekrarDene()
    {
        // Any other state is left unchanged, so calling this on a sent record does nothing.
        if (Durum == SenkronDurumu.Hata) Durum = SenkronDurumu.Bekliyor;
    }
}
