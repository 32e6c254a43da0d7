namespace PrileNix.Application.Ortak;

/// <summary>Ekranın seçtiği yerel günler: bas 00:00 dahil, bit'ten sonraki gün 00:00 hariç.</summary>
public readonly record struct GunAraligi(DateOnly Bas, DateOnly Bit)
{
    public DateTimeOffset Baslangic => new(Bas.ToDateTime(TimeOnly.MinValue));
    public DateTimeOffset Bitis => new(Bit.AddDays(1).ToDateTime(TimeOnly.MinValue));

    public bool Icinde(DateTimeOffset zaman) => zaman >= Baslangic && zaman < Bitis;
}
