namespace PrileNix.Stubs;

/// <summary>Online sipariş platformlarının yerine geçen sunucuların ortak yüzü: testler ikisini aynı yoldan sürer.</summary>
public interface IPlatformSunucusu : IAsyncDisposable
{
    /// <summary>http://127.0.0.1:port</summary>
    string Adres { get; }
    bool MagazaAcik { get; }

    /// <summary>Müşteri platformdan sipariş verir; platformdaki kimliği döner.</summary>
    string SiparisEkle(PlatformSiparisi siparis);

    /// <summary>Müşteri ya da platform siparişi iptal eder.</summary>
    void MusteriIptalEtti(string id);

    /// <summary>Siparişin platformdaki durum adı.</summary>
    string Durum(string id);
}

/// <summary>Platformun gönderdiği sipariş (kendiKurye: restoranın kuryesi götürür); toplamı satırlarla teslimat ücretinden çıkar.</summary>
public sealed record PlatformSiparisi(string Kod, IReadOnlyList<PlatformKalemi> Kalemler, string MusteriAdi, string Adres,
    string? Not = null, decimal TeslimatUcreti = 0m, bool KendiKurye = false)
{
    public decimal Toplam => Kalemler.Sum(k => k.Tutar) + TeslimatUcreti;
}

public sealed record PlatformKalemi(string Ad, int Adet, decimal BirimFiyat)
{
    public decimal Tutar => Adet * BirimFiyat;
}
