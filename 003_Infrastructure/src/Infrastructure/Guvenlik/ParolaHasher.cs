/*
 * Derives PBKDF2-SHA256 hashes for PINs and passwords and checks text against them. Hashle packs a
 * random 16-byte salt, the iteration count and a 32-byte digest into one dot-separated string, and
 * Dogrula parses that string and recomputes the digest from the stored values.
 */
using PrileNix.Domain.Kimlik;
using System.Security.Cryptography;
using System.Text;

namespace PrileNix.Infrastructure.Guvenlik;

/// <summary>
/// PIN ve parola hashleri.
/// </summary>
public sealed class ParolaHasher : IParolaHasher
{
    private const int Yineleme = 100_000;
    private const int TuzBoyu = 16;
    private const int OzetBoyu = 32;

    /// <inheritdoc />
    public string Hashle(string metin)
    {
        var tuz = RandomNumberGenerator.GetBytes(TuzBoyu);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(metin), tuz, Yineleme, HashAlgorithmName.SHA256, OzetBoyu);
        return $"v1.{Yineleme}.{Convert.ToBase64String(tuz)}.{Convert.ToBase64String(ozet)}";
    }

    /// <inheritdoc />
    public bool Dogrula(string hash, string metin)
    {
        var parcalar = hash.Split('.');
        if (parcalar.Length != 4 || parcalar[0] != "v1" ||
            !int.TryParse(parcalar[1], out var yineleme))
        {
            return false;
        }

        var tuz = Convert.FromBase64String(parcalar[2]);
        var beklenen = Convert.FromBase64String(parcalar[3]);
        var bulunan = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(metin), tuz, yineleme, HashAlgorithmName.SHA256, beklenen.Length);
        // The comparison takes constant time, so the time taken does not reveal how many leading
        // bytes matched.
        return CryptographicOperations.FixedTimeEquals(bulunan, beklenen);
    }
}
