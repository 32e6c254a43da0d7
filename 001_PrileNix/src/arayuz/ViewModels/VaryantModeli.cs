using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Bir boy ve/veya seçenekten oluşan varyant; ikisi de yoksa varyant <c>Ortak</c> (Hepsi için ortak).
/// <c>Eski</c>: adına "(eski)" eklenen kayıt.
/// </summary>
public sealed partial class VaryantModeli : ObservableObject
{
    public VaryantModeli(BoySatirModeli? boy, SecenekSatirModeli? secenek, bool eski = false)
    {
        Boy = boy;
        Secenek = secenek;
        Eski = eski;
        if (boy != null)
            boy.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Ad));
        if (secenek != null)
            secenek.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Ad));
    }

    /// <summary>İki eksende de seçenek yok: bu varyant "Hepsi için ortak".</summary>
    public bool Ortak => Boy == null && Secenek == null;

    /// <summary>Görünen ad: seçenek ve boy adları " · " ile birleştirilir (ör. "Sıcak · Orta").</summary>
    public string Ad
    {
        get
        {
            if (Ortak) return "Hepsi için ortak";
            var parca = string.Join(" · ", new[] { Secenek == null ? null : Temizle(Secenek.Ad), Boy == null ? null : Temizle(Boy.Ad) }.Where(x => x != null));
            return Eski ? $"{parca} (eski)" : parca;
        }
    }

    public BoySatirModeli? Boy { get; }
    public SecenekSatirModeli? Secenek { get; }
    public bool Eski { get; }

    /// <summary>Verilen boy ve seçenek bu varyantınkilerle aynı nesneler mi.</summary>
    public bool Ayni(BoySatirModeli? boy, SecenekSatirModeli? secenek) => ReferenceEquals(Boy, boy) && ReferenceEquals(Secenek, secenek);

    internal static string Temizle(string? ad) => string.IsNullOrWhiteSpace(ad) ? "?" : ad.Trim();
}
