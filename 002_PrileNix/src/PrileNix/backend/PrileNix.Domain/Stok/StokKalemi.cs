using PrileNix.Domain.Ortak;
using PrileNix.Domain.Katalog;

namespace PrileNix.Domain.Stok;

/// <summary>
/// Stok ve hammadde tek bir kavram — ikisi arasında çeviri yoktur.
///
/// Miktar eksiye düşebilir. Bilerek: açık satmak iş kuralı değil, fiziksel
/// bir gerçek. Eksi stok satışı reddettirmez; düzeltme sayımla yapılır.
/// </summary>
public sealed class StokKalemi : AggregateRoot
{
    private StokKalemi() { }

    public Guid SubeId { get; private set; }
    public string Ad { get; private set; }
    public Birim Birim { get; private set; }

    public decimal Miktar { get; private set; }
    public decimal KritikSeviye { get; private set; }

    /// <summary>
    /// Son alış fiyatı — maliyet hesapları için. Yeni alış girilince
    /// <see cref="AlisFiyatiniGuncelle"/> çağrılır.
    /// </summary>
    public Para AlisFiyati { get; private set; }

    /// <summary>Opsiyonel kategori — "iç tüketim hammaddeleri" günlük raporu için.</summary>
    public Guid? KategoriId { get; private set; }

    /// <summary>
    /// Silinmez, pasife alınır — geçmiş kayıtlar bu kaleme
    /// referans tutuyor; silmek o kayıtların bütünlüğünü bozar.
    /// </summary>
    public bool Aktif { get; private set; } = true;

    public StokKalemi(
        Guid subeId,
        string ad,
        Birim birim,
        decimal baslangicMiktari = 0m,
        decimal kritikSeviye = 0m,
        Para alisFiyati = default)
    {
        Guard.NegatifOlmayan(kritikSeviye, "Kritik seviye");

        SubeId = subeId;
        Ad = Guard.Dolu(ad, "Stok kalemi adı");
        Birim = birim;
        Miktar = baslangicMiktari;
        KritikSeviye = kritikSeviye;
        AlisFiyati = alisFiyati;
    }

    public bool EksideMi => Miktar < 0;
    public bool KritikMi => Miktar <= KritikSeviye;

    public bool Yeterli(decimal miktar) => Miktar >= miktar;

    public void AdiDegistir(string ad) => Ad = Guard.Dolu(ad, "Stok kalemi adı");

    public void KritikSeviyeAyarla(decimal seviye)
    {
        Guard.NegatifOlmayan(seviye, "Kritik seviye");
        KritikSeviye = seviye;
    }

    /// <summary>Son alış fiyatını günceller. Negatif fiyat geçilemez.</summary>
    public void AlisFiyatiniGuncelle(Para fiyat)
    {
        if (fiyat.NegatifMi) throw new DomainException("Alış fiyatı negatif olamaz.");
        AlisFiyati = fiyat;
    }

    public void Ekle(decimal miktar, DateTimeOffset simdi)
    {
        Guard.Pozitif(miktar, "Eklenecek miktar");
        var onceki = Miktar;
        Miktar += miktar;

        // Sıfır/eksi stok toparlandığında olay — "stok geri geldi" bildirimi için.
        if (onceki <= 0 && Miktar > 0)
            Raise(new StokGeldi(Id, Ad, simdi));
    }

    public void Dus(decimal miktar, DateTimeOffset simdi)
    {
        Guard.Pozitif(miktar, "Düşülecek miktar");
        var onceki = Miktar;
        Miktar -= miktar;

        // Olayı "azaldı" değil "altına indi" diye yayınlıyoruz: her satışta değil,
        // yalnızca seviyeyi geçtiği AN olay çıkar. Aksi halde tüketici ya tüm
        // olayları bilmek zorunda kalırdı ya da bildirim fırtınasına düşerdi.
        if (onceki > KritikSeviye && Miktar <= KritikSeviye)
            Raise(new KritikStokaDustu(Id, Ad, Miktar, KritikSeviye, simdi));

        // Bir kez işaretlendiyse yalnızca geri dolunca yeniden olay.
        if (onceki > 0 && Miktar <= 0)
            Raise(new StokTukendi(Id, Ad, simdi));
    }

    /// <summary>
    /// Sayım: sistemdeki miktarı, sayılana çeker. Fark pozitifse ekleme,
    /// negatifse düşüm olarak akıyor — aggregate içinden doğrudan miktar
    /// alanına yazmak kuralın (durum yalnızca Ekle/Dus'tan değişir) dışına
    /// çıkardı. Dönen değer fark: hareket kaydı için çağıran ekleyebilsin.
    /// </summary>
    public decimal SayimUygula(decimal sayilan, DateTimeOffset simdi)
    {
        Guard.NegatifOlmayan(sayilan, "Sayılan miktar");
        var fark = sayilan - Miktar;
        if (fark > 0) Ekle(fark, simdi);
        else if (fark < 0) Dus(-fark, simdi);
        return fark;
    }

    public void PasifYap() => Aktif = false;
    public void AktifYap() => Aktif = true;

    public void KategoriAta(Guid? kategoriId) => KategoriId = kategoriId;

    /// <summary>
    /// Adı, alış fiyatı ve kritik seviyeyi tek seferde günceller.
    /// Domain kuralları yine buradan geçer.
    /// </summary>
    public void Duzenle(string ad, Para alisFiyati, decimal kritikSeviye)
    {
        AdiDegistir(ad);
        AlisFiyatiniGuncelle(alisFiyati);
        KritikSeviyeAyarla(kritikSeviye);
    }
}
