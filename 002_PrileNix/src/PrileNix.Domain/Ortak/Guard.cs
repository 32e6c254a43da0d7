/*
 * Argument checks that throw DomainException naming the field when a string is blank, a decimal is
 * not above zero, or a decimal is below zero.
 */
using System.Diagnostics.CodeAnalysis;

namespace PrileNix.Domain.Ortak;

/// <summary>Giriş doğrulama için küçük yardımcılar.</summary>
public static class Guard
{
    /// <summary>Boş/null olmayan string — DomainException fırlatır.</summary>
    public static string Dolu([NotNull] string? deger, string alan)
    {
        if (string.IsNullOrWhiteSpace(deger)) throw new DomainException($"{alan} boş olamaz.");
        // Blank input already threw above, so the trimmed result is never empty.
        return deger.Trim();
    }

    public static void Pozitif(decimal deger, string alan)
    {
        if (deger <= 0) throw new DomainException($"{alan} sıfırdan büyük olmalı.");
    }

    public static void NegatifOlmayan(decimal deger, string alan)
    {
        if (deger < 0) throw new DomainException($"{alan} negatif olamaz.");
    }
}
