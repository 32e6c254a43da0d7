namespace PrileNix.Application.Servisler;

/// <summary>
/// Fişi bilgisayara kurulu yazıcıya gönderen bağlantı noktası; programın arayüzü uygular ve kaydeder.
/// Yazıcı bulunamaz ya da yazdıramazsa kullanıcıya gösterilecek mesajla UygulamaHatasi fırlatır.
/// </summary>
public interface IFisYazicisi
{
    /// <summary>Kurulu yazıcıların adları.</summary>
    IReadOnlyList<string> YaziciAdlari();

    Task YazdirAsync(string yaziciAdi, FisBelgesi fis, CancellationToken ct = default);
}
