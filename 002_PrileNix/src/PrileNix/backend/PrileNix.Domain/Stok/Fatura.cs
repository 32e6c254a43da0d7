/*
 * Holds a purchase invoice and its lines as it moves from draft to approved to cancelled. Adding a
 * line, removing a line and approving all call TaslakSart first, so they work only while the
 * invoice is a draft. Cancelling works only from the approved state, so it can happen at most
 * once. The approve and cancel methods are internal and change only the state.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Stok;

/// <summary>
/// Mal alım faturası. Stok yalnızca onay anında artar.
/// Taslakken düzenlenebilir. Onaylanınca donar; geri almak
/// iptal ederek olur.
///
/// Durum değişimleri bu agregada durur. Stoğa yazan kısım
/// <see cref="FaturaServisi"/> içindedir.
/// </summary>
public sealed class Fatura : AggregateRoot
{
    private readonly List<FaturaKalemi> _kalemler = new();

    private Fatura() { }

    public Guid SubeId { get; private set; }
    public string FaturaNo { get; private set; }
    public string Tedarikci { get; private set; }
    public DateOnly Tarih { get; private set; }
    public FaturaDurumu Durum { get; private set; }

    public IReadOnlyList<FaturaKalemi> Kalemler => _kalemler;

    /// <summary>
    /// Recomputed on every read from the line amounts; lines of 2×10 and 1×5 give amounts 20 and 5,
    /// which Para.Topla adds together.
    /// </summary>
    public Para Toplam => Para.Topla(_kalemler.Select(k => k.Tutar));

    private Fatura(Guid subeId, string faturaNo, string tedarikci, DateOnly tarih)
    {
        SubeId = subeId;
        FaturaNo = faturaNo;
        Tedarikci = tedarikci;
        Tarih = tarih;
    }

    public static Fatura Olustur(Guid subeId, string faturaNo, string tedarikci, DateOnly tarih)
        => new(subeId, Guard.Dolu(faturaNo, "Fatura no"), Guard.Dolu(tedarikci, "Tedarikçi"), tarih);

    public FaturaKalemi KalemEkle(Guid stokKalemiId, decimal miktar, Para birimFiyat)
    {
        TaslakSart();
        Guard.Pozitif(miktar, "Miktar");
        // A zero unit price passes; only a negative one is rejected.
        if (birimFiyat.NegatifMi) throw new DomainException("Birim fiyat negatif olamaz.");

        var kalem = new FaturaKalemi(stokKalemiId, miktar, birimFiyat);
        _kalemler.Add(kalem);
        return kalem;
    }

    public void KalemSil(Guid kalemId)
    {
        TaslakSart();
        var k = _kalemler.FirstOrDefault(k => k.Id == kalemId)
            ?? throw new DomainException("Fatura kalemi bulunamadı.");
        _kalemler.Remove(k);
    }

    /// <summary>Durum değişimi. Stoğa yazan taraf <see cref="FaturaServisi"/>.</summary>
    internal void OnaylaDurumu()
    {
        TaslakSart();
        // Because removing lines also needs a draft, an approved invoice keeps at least one line.
        if (_kalemler.Count == 0) throw new DomainException("Kalemi olmayan fatura onaylanamaz.");
        Durum = FaturaDurumu.Onaylandi;
    }

    internal void IptalDurumu()
    {
        // A draft or an already cancelled invoice throws here.
        if (Durum != FaturaDurumu.Onaylandi)
            throw new DomainException("Yalnızca onaylanmış fatura iptal edilebilir.");
        Durum = FaturaDurumu.IptalEdildi;
    }

    private void TaslakSart()
    {
        if (Durum != FaturaDurumu.Taslak)
            throw new DomainException("Onaylanan fatura düzenlenemez. Gerekirse iptal edilir.");
    }
}
