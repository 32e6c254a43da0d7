namespace PrileNix.Stubs;

/// <summary>Online sipariş platformlarının yerine geçen sunucuların ortak yüzü: testler ikisini aynı yoldan sürer.</summary>
public interface IPlatformSunucusu : IAsyncDisposable
{
    /// <summary>http://127.0.0.1:port</summary>
    string Adres { get; }
    bool MagazaAcik { get; }

    /// <summary>Müşteri platformdan sipariş verir (kendiKurye: restoranın kuryesi götürür); platformdaki kimliği döner.</summary>
    string SiparisEkle(string kod, decimal tutar, bool kendiKurye = false);

    /// <summary>Müşteri ya da platform siparişi iptal eder.</summary>
    void MusteriIptalEtti(string id);

    /// <summary>Siparişin platformdaki durum adı.</summary>
    string Durum(string id);
}
