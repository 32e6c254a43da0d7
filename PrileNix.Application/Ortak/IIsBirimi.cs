namespace PrileNix.Application.Ortak;

/// <summary>Bir işlemdeki tüm değişiklikleri tek seferde kaydeder; önce alan olaylarını yayınlar.</summary>
public interface IIsBirimi
{
    Task KaydetAsync(CancellationToken ct = default);
}
