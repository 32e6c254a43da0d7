/*
 * Lets callers require a branch's open shift in one call. If there is none, it raises a
 * user-facing error that says to open the shift first.
 */
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kasa;

namespace PrileNix.Application.Depolar;

public static class VardiyaDeposuUzantilari
{
    /// <summary>Şubenin açık vardiyası; yoksa kullanıcıya gösterilen hata.</summary>
    public static async Task<Vardiya> AcikVardiyaGerekliAsync(this IVardiyaDeposu depo, Guid subeId, CancellationToken ct = default)
        => await depo.AcikVardiyaAsync(subeId, ct) ?? throw new UygulamaHatasi("Açık vardiya yok. Önce vardiyayı açın.");
}
