/*
 * Builds the settings hub's tab list from the session user's permissions and swaps the right-hand
 * sub-view whenever the selected tab changes. The constructor reads three permission flags from
 * the session user, filters a fixed, group-ordered list of tabs with them, and marks the first
 * visible tab of each group. YukleAsync and SekmeAc only set Secili. The generated change handler
 * for Secili then resolves that tab's view model type from the service provider, shows it in
 * AltEkran and starts its load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Tek ayar ekranı: sol tarafta sekme listesi (gruplu), sağda seçilen bölüm.
/// Seçim değişince o bölümün ViewModel'i oluşturulur ve
/// <see cref="IYuklenebilir.YukleAsync"/>'i çalışır.
/// Kullanıcılar sekmesi kullanıcı yetkisine, Yetkiler sekmesi patrona,
/// Hakkında herkese, diğerleri ayar yetkisine bağlıdır.
/// </summary>
public sealed partial class AyarMerkeziViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    public string YonetimAnahtari => "Ayar";

    private readonly IServiceProvider _saglayici;
    private readonly Oturum _oturum;

    public ObservableCollection<AyarSekmesi> Sekmeler { get; } = new();

    [ObservableProperty] private AyarSekmesi? _secili;
    [ObservableProperty] private object? _altEkran;

    public AyarMerkeziViewModel(IServiceProvider saglayici, Oturum oturum)
    {
        _saglayici = saglayici;
        _oturum = oturum;

        var k = oturum.Kullanici;
        // A missing session user makes all three flags false, so only the about tab stays visible.
        bool ayar = k?.YetkiliMi(EkranYetkisi.AyarYonet) ?? false;
        bool kullanici = k?.YetkiliMi(EkranYetkisi.KullaniciYonet) ?? false;
        bool patron = k?.Patron ?? false;

        // Gruplu liste: her sekme kendi grup başlığını taşır.
        var hepsi = new List<AyarSekmesi>
        {
            new("Genel", "Genel", "Modüller, indirim ve iade kuralları", "İŞLETME", typeof(AyarViewModel)),
            new("OdemeTipleri", "Ödeme tipleri", "Nakit, kart, yemek kartları", "SATIŞ", typeof(OdemeTipleriViewModel)),
            new("Fis", "Fiş ve yazıcı", "Yazıcı, fiş metinleri", "CİHAZLAR", typeof(FisAyarlariViewModel)),
            new("Pos", "POS cihazı", "Ödeme kaydedici cihaz", "CİHAZLAR", typeof(PosAyarlariViewModel)),
            new("OnlinePlatformlar", "Online platformlar", "Trendyol, Migros, Yemeksepeti", "ENTEGRASYONLAR", typeof(OnlinePlatformAyarViewModel)),
            new("BossPaneli", "Boss paneli", "Telefondan takip", "ENTEGRASYONLAR", typeof(PanelViewModel)),
            new("MusteriUygulamasi", "Müşteri uygulaması", "QR ile damga kartı", "ENTEGRASYONLAR", typeof(SadakatBulutViewModel)),
            new("Kullanicilar", "Kullanıcılar", "Personel ve PIN'ler", "KULLANICILAR", typeof(KullaniciViewModel)),
            new("Yetkiler", "Yetkiler", "Kim neyi görebilir (yalnız Patron)", "KULLANICILAR", typeof(YetkilerViewModel)),
            new("Yedek", "Yedek ve destek", "Otomatik yedek, geri yükleme", "VERİ", typeof(YedekViewModel)),
            new("Hakkinda", "Hakkında", "Sürüm ve lisans", "VERİ", typeof(HakkindaViewModel)),
        };

        // Any key not named here falls to the general settings permission. Adding a tab with a new
        // key therefore needs the settings permission unless a case is added.
        var gorulebilir = hepsi.Where(s => s.Anahtar switch
        {
            "Kullanicilar" => kullanici,
            "Yetkiler" => patron,
            "Hakkinda" => true,
            _ => ayar,
        }).ToList();

        // Her grubun ilk sekmesine true olarak işaret et.
        string? oncekiGrup = null;
        foreach (var s in gorulebilir)
        {
            // Heads are computed after filtering, so a group whose first tab is hidden still gets
            // a head. For example, without user permission but as owner, Yetkiler becomes the
            // group head. This relies on tabs of one group being adjacent in the list; a group
            // split apart would get a second head.
            Sekmeler.Add(s with { GrupBasi = s.Grup != oncekiGrup });
            oncekiGrup = s.Grup;
        }
    }

    public Task YukleAsync()
    {
        // The null-coalescing assignment keeps a selection made earlier, such as one from SekmeAc
        // before loading. With no visible tabs, Secili stays null.
        Secili ??= Sekmeler.FirstOrDefault();
        return Task.CompletedTask;
    }

    /// <summary>Bir ekrandan gelen "şu sekme aç" isteği; anahtar bulunamazsa ilk sekme seçilir.</summary>
    public void SekmeAc(string anahtar)
    {
        // An unknown key falls back to the first tab. With an empty list, both lookups give null.
        Secili = Sekmeler.FirstOrDefault(s => s.Anahtar == anahtar) ?? Sekmeler.FirstOrDefault();
    }

    /// <summary>
    /// Runs only when the generated setter sees a different value. Tabs are records with value
    /// equality, so reselecting an equal tab does not rebuild the sub-view.
    /// </summary>
    partial void OnSeciliChanged(AyarSekmesi? value)
    {
        if (value is null)
        {
            AltEkran = null;
            return;
        }
        // GetRequiredService throws if the tab's type is not registered.
        var vm = _saglayici.GetRequiredService(value.EkranTuru);
        AltEkran = vm;
        // The load task is discarded, so AltEkran is already showing while its data is still
        // loading.
        if (vm is IYuklenebilir y) _ = y.YukleAsync();
    }
}
