/*
 * Extension methods that store typed settings in IAyarDeposu as JSON strings. Enums are written as
 * their names and Para as its plain decimal Tutar.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Ayarlar;

/// <summary>Ayar kayıtlarını JSON olarak okur ve yazar (yetki tablosunun saklandığı gibi).</summary>
public static class AyarDeposuUzantilari
{
    /// <summary>
    /// One shared options instance, so reading and writing use the same converters and stored
    /// values round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        Converters = { new ParaJson(), new JsonStringEnumConverter() }
    };

    /// <summary>Kayıt yoksa varsayılanı döner.</summary>
    public static async Task<T> OkuAsync<T>(this IAyarDeposu depo, string anahtar, T varsayilan, CancellationToken ct = default)
    {
        var json = await depo.GetirAsync(anahtar, ct);
        // A missing key, or JSON that deserialises to null, returns varsayilan. Malformed JSON
        // makes JsonSerializer throw.
        return json is null ? varsayilan : JsonSerializer.Deserialize<T>(json, Secenekler) ?? varsayilan;
    }

    public static Task YazAsync<T>(this IAyarDeposu depo, string anahtar, T deger, CancellationToken ct = default)
        => depo.KaydetAsync(anahtar, JsonSerializer.Serialize(deger, Secenekler), ct);

    private sealed class ParaJson : JsonConverter<Para>
    {
        /// <summary>
        /// Reads a bare JSON number, so 12.50 becomes new Para(12.50). A string or object token
        /// makes GetDecimal throw.
        /// </summary>
        public override Para Read(ref Utf8JsonReader okuyucu, Type tip, JsonSerializerOptions secenekler) => new(okuyucu.GetDecimal());
        public override void Write(Utf8JsonWriter yazici, Para deger, JsonSerializerOptions secenekler) => yazici.WriteNumberValue(deger.Tutar);
    }
}
