/*
 * Money value type holding a decimal amount that the constructor always rounds to two places, so
 * the arithmetic operators, Topla and Yuzde return rounded results. EsitBol splits an amount into
 * kuruş-exact shares whose sum equals the original. Equality, hashing and ordering compare only
 * Tutar.
 */
using System.Globalization;

namespace PrileNix.Domain.Ortak;

/// <summary>
/// Para miktarını temsil eden değer nesnesi. Tutar iki ondalığa yuvarlanmış decimal TL olarak saklanır.
/// Bölme işlemi kuruş sayısının artıklarını paylaştırarak
/// toplamı her zaman bütüne eşit parçalar üretir ("peşin ödemede kişi başı bölme" için sağlam).
/// </summary>
public readonly struct Para : IEquatable<Para>, IComparable<Para>
{
    public decimal Tutar { get; }

    private static readonly CultureInfo Tr = new("tr-TR");

    public Para(decimal tutar)
    {
        // Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
        Tutar = decimal.Round(tutar, 2, MidpointRounding.AwayFromZero);
    }

    public static Para Sifir => new(0m);

    public static Para TL(decimal tutar) => new(tutar);

    public bool SifirMi => Tutar == 0m;
    public bool NegatifMi => Tutar < 0m;

    /// <summary>Bu tutarın verilen yüzdesi.</summary>
    public Para Yuzde(decimal yuzde) => new(Tutar * yuzde / 100m);

    /// <summary>Bu parayı kişi sayısına böler; artıkları baştakilere kuruş bölünür.</summary>
    public IReadOnlyList<Para> EsitBol(int kisi)
    {
        if (kisi <= 0) throw new DomainException("Kişi sayısı sıfırdan büyük olmalı.");
        if (NegatifMi) throw new DomainException("Negatif tutar bölünemez.");

        // Tutar has at most two decimals, so multiplying by 100 gives a whole kuruş count.
        var kurus = (long)(Tutar * 100);
        var taban = kurus / kisi;
        var artik = kurus % kisi;

        var sonuc = new List<Para>(kisi);
        for (var i = 0; i < kisi; i++)
        {
            // The first artik shares get one extra kuruş: 10.00 TL for 3 people is 1000 kuruş,
            // taban 333, artik 1, giving 3.34, 3.33, 3.33, which sum to 10.00.
            var pay = taban + (i < artik ? 1 : 0);
            sonuc.Add(new Para(pay / 100m));
        }
        return sonuc;
    }

    /// <summary>
    /// On equal amounts, both Min and Max return the first argument.
    /// </summary>
    public static Para Min(Para a, Para b) => a.Tutar <= b.Tutar ? a : b;
    public static Para Max(Para a, Para b) => a.Tutar >= b.Tutar ? a : b;

    public static Para Topla(IEnumerable<Para> paralar)
        => new(paralar.Aggregate(0m, (s, p) => s + p.Tutar));

    public static Para operator +(Para a, Para b) => new(a.Tutar + b.Tutar);
    public static Para operator -(Para a, Para b) => new(a.Tutar - b.Tutar);
    public static Para operator -(Para a) => new(-a.Tutar);
    public static Para operator *(Para a, decimal katsayi) => new(a.Tutar * katsayi);
    public static Para operator *(decimal katsayi, Para a) => new(a.Tutar * katsayi);
    /// <summary>
    /// Decimal comparison ignores scale, so 1.0 and 1.00 are equal, and GetHashCode below agrees
    /// with this.
    /// </summary>
    public static bool operator ==(Para a, Para b) => a.Tutar == b.Tutar;
    public static bool operator !=(Para a, Para b) => a.Tutar != b.Tutar;
    public static bool operator <(Para a, Para b) => a.Tutar < b.Tutar;
    public static bool operator >(Para a, Para b) => a.Tutar > b.Tutar;
    public static bool operator <=(Para a, Para b) => a.Tutar <= b.Tutar;
    public static bool operator >=(Para a, Para b) => a.Tutar >= b.Tutar;

    public bool Equals(Para diger) => Tutar == diger.Tutar;
    public override bool Equals(object? obj) => obj is Para p && Equals(p);
    public override int GetHashCode() => Tutar.GetHashCode();
    public int CompareTo(Para diger) => Tutar.CompareTo(diger.Tutar);
    /// <summary>
    /// Formats with tr-TR grouping, so 1234.5 prints as 1.234,50 ₺.
    /// </summary>
    public override string ToString() => Tutar.ToString("N2", Tr) + " ₺";
}
