/*
 * Models online products as platform groups holding category groups of product rows. Each row
 * tracks whether it is on sale and whether it is busy, and derives its status and button texts
 * from those two flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrileNix.Domain.Online;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Satış durumunu gösteren tek bir ürün satırı.</summary>
public sealed partial class UrunSatirModeli : ObservableObject
{
    /// <summary>
    /// Changing Acik also raises change events for DurumMetni and DugmeMetni, so bound labels
    /// refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DurumMetni), nameof(DugmeMetni))]
    private bool _acik;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Bosta))]
    private bool _mesgul;

    public UrunSatirModeli(OnlinePlatform platform, string platformAdi, string kimlik, string ad, bool acik)
    {
        Platform = platform;
        PlatformAdi = platformAdi;
        Kimlik = kimlik;
        Ad = ad;
        // Sets the backing field directly, so construction raises no change event.
        _acik = acik;
    }

    public OnlinePlatform Platform { get; }
    public string PlatformAdi { get; }
    public string Kimlik { get; }
    public string Ad { get; }

    public bool Bosta => !Mesgul;
    public string DurumMetni => Acik ? "Satışta" : "Kapalı";
    public string DugmeMetni => Mesgul ? "…" : (Acik ? "Kapat" : "Aç");

    /// <summary>
    /// Mesgul's change also refreshes DugmeMetni, which shows "…" while busy whatever Acik is.
    /// </summary>
    partial void OnMesgulChanged(bool value) => OnPropertyChanged(nameof(DugmeMetni));
}

/// <summary>Bir kategorideki ürünleri gösteren grup.</summary>
public sealed record UrunKategoriModeli(string Ad, IReadOnlyList<UrunSatirModeli> Urunler);

/// <summary>Bir platformun ürün grubu.</summary>
public sealed record UrunPlatformModeli(string PlatformAdi, string Not, IReadOnlyList<UrunKategoriModeli> Kategoriler)
{
    /// <summary>
    /// A null, empty or whitespace-only Not counts as no note.
    /// </summary>
    public bool NotVar => !string.IsNullOrWhiteSpace(Not);
}
