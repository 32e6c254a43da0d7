using CommunityToolkit.Mvvm.ComponentModel;
using PrileNix.Domain.Online;
using System.Windows.Media;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Platformlar sayfasındaki bir sipariş platformunun kartı: logo + ad +
/// durum satırı + açık/kapalı durumu + Aç/Kapat düğmesi.
/// Logo: atanan logo varsa ImageSource dolu,
/// yoksa null (kart harf rozetine düşer).
/// </summary>
public sealed partial class PlatformKutuModeli : ObservableObject
{
    public OnlinePlatform? Platform { get; init; }
    public string Ad { get; init; } = "";
    public bool Entegre { get; init; }
    public bool Yakinda { get; init; }
    public ImageSource? Logo { get; init; }
    public bool LogoYok => Logo == null;

    /// <summary>Ad'ın ilk iki kelimesinin baş harfleri — logo gelmezse kart rozetinde gösterilir.</summary>
    public string BasHarf => string.Concat(Ad.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(x => char.ToUpper(x[0], new System.Globalization.CultureInfo("tr-TR"))));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DurumMetni), nameof(AcikMi), nameof(KapaliMi), nameof(DugmeMetni))]
    private bool? _acik;                  // null = bilinmiyor

    [ObservableProperty]
    private string _gunMetni = "";
    public bool AcikMi => Entegre && Acik == true;
    public bool KapaliMi => Entegre && Acik != true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DugmeMetni))]
    private bool _mesgul;
    public string EntegreMetni => Yakinda ? "Yakında" : (Entegre ? "Entegre" : "Entegre değil");
    public string DurumMetni => !Entegre ? "" : Acik == true ? "Siparişe açık" : Acik == false ? "Siparişe kapalı" : "Durum bilinmiyor";
    public string DugmeMetni => Mesgul ? "…" : !Entegre ? (Yakinda ? "Bilgi" : "Bağla") : Acik == true ? "Kapat" : "Aç";
}
