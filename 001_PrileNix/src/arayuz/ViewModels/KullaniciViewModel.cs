/*
 * Staff management. The screen loads the branch's users and adds new ones. For the selected user
 * it saves a role, toggles active state or issues a temporary PIN. Each selected-user action goes
 * through SeciliIcinAsync, which does nothing without a selection. That helper shows the user's
 * name with the result text and reloads the list, keeping the selection by Id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Pairs a role with its display name for the role pickers.
/// </summary>
public sealed record RolSecenegi(RolTuru Rol, string Ad);

/// <summary>Personel, roller ve PIN'ler: ekleme, rol değiştirme, pasife alma, geçici PIN.</summary>
public sealed partial class KullaniciViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;

    public string YonetimAnahtari => "Kullanicilar";
    public ObservableCollection<KullaniciSatiri> Kullanicilar { get; } = [];
    /// <summary>
    /// One option per RolTuru value, in enum order.
    /// </summary>
    public IReadOnlyList<RolSecenegi> Roller { get; } = [.. Enum.GetValues<RolTuru>().Select(r => new RolSecenegi(r, RolAdlari.Ad(r)))];

    [ObservableProperty] private string _bilgi = "";

    // Yeni kullanıcı.
    [ObservableProperty] private string _yeniAd = "";
    [ObservableProperty] private string _yeniKullaniciAdi = "";
    [ObservableProperty] private RolTuru _yeniRol = RolTuru.Kasiyer;
    [ObservableProperty] private string _yeniPin = "";

    // Seçili kullanıcı.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecimVar), nameof(AktiflikMetni))]
    private KullaniciSatiri? _secili;
    [ObservableProperty] private RolTuru _seciliRol;
    [ObservableProperty] private string _geciciPin = "";

    public bool SecimVar => Secili is not null;
    /// <summary>
    /// Shows "Aktif yap" only for an inactive selected user; with no selection the text is "Pasif
    /// yap".
    /// </summary>
    public string AktiflikMetni => Secili?.Aktif == false ? "Aktif yap" : "Pasif yap";

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        var seciliId = Secili?.Id;
        var liste = await _islemci.Calistir<KullaniciServisi, IReadOnlyList<KullaniciSatiri>>(s => s.ListeAsync(subeId));
        Kullanicilar.Clear();
        foreach (var k in liste) Kullanicilar.Add(k);
        // Reselects by Id after reloading; if the user is no longer listed, the selection becomes
        // null.
        Secili = liste.FirstOrDefault(k => k.Id == seciliId);
    }

    partial void OnSeciliChanged(KullaniciSatiri? value)
    {
        // A new selection resets the role picker to the user's role (Kasiyer when nothing is
        // selected) and clears the temporary PIN field.
        SeciliRol = value?.Rol ?? RolTuru.Kasiyer;
        GeciciPin = "";
    }

    [RelayCommand]
    private Task EkleAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var (subeId, ad, kullaniciAdi, rol, pin) = (_oturum.SubeId, YeniAd, YeniKullaniciAdi, YeniRol, YeniPin);
        await _islemci.Calistir<KullaniciServisi, Guid>(s => s.EkleAsync(subeId, ad, kullaniciAdi, rol, pin));
        (YeniAd, YeniKullaniciAdi, YeniPin) = ("", "", "");
        Bilgi = $"{ad} eklendi.";
        await YenileAsync();
    });

    [RelayCommand]
    private Task RolKaydetAsync()
    {
        // The role is captured now, so the call uses the value that was selected at click time.
        var rol = SeciliRol;
        return SeciliIcinAsync((s, id) => s.RolDegistirAsync(id, rol), "için rol kaydedildi.");
    }

    [RelayCommand]
    private Task AktiflikDegistirAsync()
    {
        // The target state is the opposite of the current one: an inactive user becomes active;
        // with no selection it is false, but SeciliIcinAsync returns early anyway.
        var aktif = Secili?.Aktif == false;
        return SeciliIcinAsync((s, id) => s.AktifYapAsync(id, aktif), aktif ? "artık aktif." : "artık pasif; giriş yapamaz.");
    }

    [RelayCommand]
    private Task GeciciPinVerAsync()
    {
        // Guid.Empty is sent as the issuer when no user is logged in; the PIN also appears in the
        // result message.
        var (pin, yoneticiId) = (GeciciPin, _oturum.Kullanici?.Id ?? Guid.Empty);
        return SeciliIcinAsync((s, id) => s.GeciciPinVerAsync(id, pin, yoneticiId),
            $"için geçici PIN {pin}: 24 saat içinde bununla girip kendi PIN'ini belirlemeli.");
    }

    private Task SeciliIcinAsync(Func<KullaniciServisi, Guid, Task> islem, string sonuc) => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (Secili is not { } secili) return;
        // The Id comes from the local copy taken before the await, so a selection change during
        // the call does not redirect it.
        await _islemci.Yurut<KullaniciServisi>(s => islem(s, secili.Id));
        Bilgi = $"{secili.Ad} {sonuc}";
        await YenileAsync();
    });
}
