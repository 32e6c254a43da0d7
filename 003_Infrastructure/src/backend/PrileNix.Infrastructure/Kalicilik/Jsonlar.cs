/*
 * Serialisation helpers that let Entity Framework store complex values as JSON text columns, with
 * Para written as a bare number and enums written as their names. All calls share one static
 * options instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Domain.Ortak;

namespace PrileNix.Infrastructure.Kalicilik;

/// <summary>Para'yı yalın ondalık sayı olarak saklarız.</summary>
public sealed class ParaJsonDonusturucu : JsonConverter<Para>
{
    /// <summary>
    /// Reads a plain JSON number into Para, and Write emits only Tutar, so an amount of 12.50 is
    /// stored as the number 12.50 with no wrapper object.
    /// </summary>
    public override Para Read(ref Utf8JsonReader reader, Type tip, JsonSerializerOptions secenekler)
        => new(reader.GetDecimal());

    public override void Write(Utf8JsonWriter writer, Para deger, JsonSerializerOptions secenekler)
        => writer.WriteNumberValue(deger.Tutar);
}

/// <summary>Kolonlar için JSON sarıcısı.</summary>
public static class Json
{
    private static readonly JsonSerializerOptions Secenekler = Olustur();

    private static JsonSerializerOptions Olustur() => new()
    {
        Converters = { new ParaJsonDonusturucu(), new JsonStringEnumConverter() }
    };

    public static string Yaz<T>(T deger) => JsonSerializer.Serialize(deger, Secenekler);

    public static T Oku<T>(string json) => JsonSerializer.Deserialize<T>(json, Secenekler)!;

    public static PropertyBuilder<T> JsonOlarak<T>(this PropertyBuilder<T> alan) where T : class
    {
        // The comparer compares serialised text, so changes inside a mutable object are detected
        // on save. The snapshot is a deep copy made by writing the value and reading it back.
        alan.HasConversion(v => Yaz(v), s => Oku<T>(s),
            new ValueComparer<T>(
                (a, b) => Yaz(a) == Yaz(b),
                v => Yaz(v).GetHashCode(),
                v => Oku<T>(Yaz(v))));
        return alan;
    }
}
