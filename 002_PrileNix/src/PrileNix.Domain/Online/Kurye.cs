// Faz 7: kurye entity'si — şube-kapsamlı teslimatçı kaydı.
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Online;

/// <summary>
/// Teslimatı yapan kurye. Şubeye özel bir kayıt; silinmez, pasife alınır.
/// </summary>
public sealed class Kurye : AggregateRoot
{
    public Guid SubeId { get; private set; }
    public string Ad { get; private set; } = null!;
    public string? Telefon { get; private set; }
    public bool Aktif { get; private set; } = true;

    private Kurye() { }

    /// <summary>
    /// Creates a courier that starts active; the name passes through Guard.Dolu, and a null or
    /// whitespace phone is stored as null, otherwise trimmed.
    /// </summary>
    public static Kurye Olustur(Guid subeId, string ad, string? telefon)
        => new()
        {
            SubeId = subeId,
            Ad = Guard.Dolu(ad, "Kurye adı"),
            Telefon = string.IsNullOrWhiteSpace(telefon) ? null : telefon.Trim(),
        };

    /// <summary>
    /// Repeats the creation rules, so a phone of " 555 " is stored as "555" and "  " as null.
    /// </summary>
    public void Guncelle(string ad, string? telefon)
    {
        Ad = Guard.Dolu(ad, "Kurye adı");
        Telefon = string.IsNullOrWhiteSpace(telefon) ? null : telefon.Trim();
    }

    /// <summary>
    /// Sets the flag either way, which is how a courier is deactivated or reactivated.
    /// </summary>
    public void AktifYap(bool aktif) => Aktif = aktif;
}
