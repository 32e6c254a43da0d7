/*
 * Edits the admin settings for two online ordering platforms: a full TrendyolYemek set and a
 * shorter Migros set with its own relay fields. YukleAsync reads both PlatformAyari records
 * through OnlineAyarServisi and copies them into observable properties. The save and test commands
 * rebuild a record from those properties and hand it back to the service. The Migros side keeps
 * the last loaded or saved record in _migrosMevcut, so that fields it never shows survive a save.
 * YukleAsync and all four commands run inside GuvenliCalistirAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Online;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Online platform ayarları (Yönetici): platform id, API anahtarları, mağaza, varsayılan hazırlık s, sesli uyarı/yazdır. Standart Yönetim seyri.</summary>
public sealed partial class OnlinePlatformAyarViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    public string YonetimAnahtari => "OnlinePlatformlar";

    [ObservableProperty]
    private bool _aktif;

    [ObservableProperty]
    private string _saticiId = "";

    [ObservableProperty]
    private string _apiKey = "";

    [ObservableProperty]
    private string _apiSecret = "";

    [ObservableProperty]
    private bool _testOrtami;

    [ObservableProperty]
    private string _magazaId = "";

    /// <summary>Boşken Trendyol'un kendi adresleri kullanılır.</summary>
    [ObservableProperty]
    private string _relayAdresi = "";

    [ObservableProperty]
    private string _islemYapanEposta = "";

    /// <summary>
    /// Held as text so the entry box can contain anything; Ayar() parses it and rejects input that
    /// is not a number.
    /// </summary>
    [ObservableProperty]
    private string _hazirlikDk = "20";

    [ObservableProperty]
    private bool _sesliUyari = true;

    [ObservableProperty]
    private bool _otomatikYazdir = true;

    [ObservableProperty]
    private bool _otomatikKabul = true;

    [ObservableProperty]
    private string _durumMetni = "";

    [ObservableProperty]
    private string _bilgi = "";

    public OnlinePlatformAyarViewModel(IIslemci islemci) => _islemci = islemci;

    /// <summary>
    /// Every non-Migros property is read from and saved to this platform.
    /// </summary>
    private const OnlinePlatform Platform = OnlinePlatform.TrendyolYemek;

    // ——— Migros (ayrı relay bacağı) ———

    [ObservableProperty]
    private bool _migrosAktif;

    [ObservableProperty]
    private string _migrosRelayAdresi = "";

    [ObservableProperty]
    private string _migrosApiKey = "";

    [ObservableProperty]
    private string _migrosRelayAnahtari = "";

    [ObservableProperty]
    private bool _migrosSesliUyari = true;

    [ObservableProperty]
    private bool _migrosOtomatikYazdir = true;

    [ObservableProperty]
    private bool _migrosOtomatikKabul = true;

    [ObservableProperty]
    private string _migrosDurumMetni = "";

    [ObservableProperty]
    private string _migrosBilgi = "";

    /// <summary>Ekranda düzenlenmeyen alanlar okuyup yazarken yitmesin diye saklanır.</summary>
    private PlatformAyari _migrosMevcut = new PlatformAyari(false, "", "", "", false, "", "", 20, true, true, true, "");

    private const OnlinePlatform MigrosPlatform = OnlinePlatform.MigrosYemek;

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var a = await _islemci.Calistir<OnlineAyarServisi, PlatformAyari>(s => s.OkuAsync(Platform));
        Aktif = a.Aktif;
        SaticiId = a.SaticiId;
        ApiKey = a.ApiKey;
        ApiSecret = a.ApiSecret;
        TestOrtami = a.TestOrtami;
        MagazaId = a.MagazaId;
        RelayAdresi = a.RelayAdresi;
        IslemYapanEposta = a.IslemYapanEposta;
        // The integer minutes become text for the box, so 20 shows as "20".
        HazirlikDk = a.VarsayilanHazirlikDk.ToString();
        SesliUyari = a.SesliUyari;
        OtomatikYazdir = a.OtomatikYazdir;
        OtomatikKabul = a.OtomatikKabul;

        var b = await _islemci.Calistir<OnlineAyarServisi, PlatformAyari>(s => s.OkuAsync(MigrosPlatform));
        // The whole record is kept so MigrosAyar can carry over SaticiId, MagazaId, TestOrtami,
        // VarsayilanHazirlikDk and the other fields this screen does not edit.
        _migrosMevcut = b;
        MigrosAktif = b.Aktif;
        MigrosRelayAdresi = b.RelayAdresi;
        MigrosApiKey = b.ApiKey;
        // The Migros relay key is stored in the record's ApiSecret slot.
        MigrosRelayAnahtari = b.ApiSecret;
        MigrosSesliUyari = b.SesliUyari;
        MigrosOtomatikYazdir = b.OtomatikYazdir;
        MigrosOtomatikKabul = b.OtomatikKabul;
    });

    /// <summary>
    /// Copies _migrosMevcut and replaces only the fields edited on screen; a null text property is
    /// saved as "".
    /// </summary>
    private PlatformAyari MigrosAyar() => _migrosMevcut with
    {
        Aktif = MigrosAktif,
        RelayAdresi = MigrosRelayAdresi ?? "",
        ApiKey = MigrosApiKey ?? "",
        ApiSecret = MigrosRelayAnahtari ?? "",
        SesliUyari = MigrosSesliUyari,
        OtomatikYazdir = MigrosOtomatikYazdir,
        OtomatikKabul = MigrosOtomatikKabul,
    };

    [RelayCommand]
    private Task MigrosKaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        var ayar = MigrosAyar();
        await _islemci.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(MigrosPlatform, ayar));
        // Reached only if KaydetAsync did not throw, so a later save starts from what was actually
        // stored.
        _migrosMevcut = ayar;
        MigrosBilgi = ayar.Aktif
            ? "Kaydedildi. Migros siparişleri birkaç saniyede bir kontrol edilecek."
            : "Kaydedildi. Migros siparişi kapalı.";
    });

    [RelayCommand]
    private Task MigrosBaglantiTestAsync() => GuvenliCalistirAsync(async () =>
    {
        // The test uses the values on screen, even if they have not been saved.
        var ayar = MigrosAyar();
        MigrosDurumMetni = "Deneniyor…";
        // On failure the "Deneniyor…" text is cleared, and the exception is rethrown so that it
        // reaches GuvenliCalistirAsync.
        try { MigrosDurumMetni = "✓ " + await _islemci.Calistir<OnlineAyarServisi, string>(s => s.TestEtAsync(MigrosPlatform, ayar)); }
        catch { MigrosDurumMetni = ""; throw; }
    });

    private PlatformAyari Ayar()
    {
        // Trimmed before parsing, so " 25 " gives 25, while "abc" or an empty box throws before
        // any service call. Because of this, both save and test stop on bad input.
        if (!int.TryParse((HazirlikDk ?? "").Trim(), out var dk)) throw new UygulamaHatasi("Varsayılan hazırlık süresini rakamla yazın.");
        // Arguments are positional, so their order must match the record constructor:
        // IslemYapanEposta comes before the minutes, and RelayAdresi comes last.
        return new PlatformAyari(Aktif, SaticiId ?? "", ApiKey ?? "", ApiSecret ?? "", TestOrtami, MagazaId ?? "", IslemYapanEposta ?? "", dk, SesliUyari, OtomatikYazdir, OtomatikKabul, RelayAdresi ?? "");
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        var ayar = Ayar();
        await _islemci.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(Platform, ayar));
        // The message depends on Aktif, so saving with Aktif off reports that online ordering is
        // closed.
        Bilgi = ayar.Aktif
            ? "Kaydedildi. Siparişler birkaç saniyede bir kontrol edilecek."
            : "Kaydedildi. Online sipariş kapalı.";
    });

    [RelayCommand]
    private Task BaglantiTestAsync() => GuvenliCalistirAsync(async () =>
    {
        var ayar = Ayar();
        DurumMetni = "Deneniyor…";
        // Follows the same pattern as the Migros test: a failure clears DurumMetni, and the
        // exception is rethrown.
        try { DurumMetni = "✓ " + await _islemci.Calistir<OnlineAyarServisi, string>(s => s.TestEtAsync(Platform, ayar)); }
        catch { DurumMetni = ""; throw; }
    });
}
