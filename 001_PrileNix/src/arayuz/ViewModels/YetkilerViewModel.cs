/*
 * Lists every EkranYetkiSahibi for the current SubeId. For the selected holder it shows one
 * checkbox row per EkranYetkileri.Liste entry, checked when the holder's Yetkiler contains it.
 * Saving sends the checked permissions per user when the holder has a KullaniciId and per role
 * otherwise, then reloads and selects the same holder again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Rol ve kullanıcı başına ekran yetkileri (yalnız patron); giriş yapan kullanıcı kaydedilenlerle açılır.</summary>
public sealed partial class YetkilerViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;

    public string YonetimAnahtari => "Yetkiler";
    public ObservableCollection<EkranYetkiSahibi> Sahipler { get; } = [];
    public ObservableCollection<SecimSatiri<EkranYetkisiBilgisi>> Yetkiler { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecimVar))]
    private EkranYetkiSahibi? _secili;
    [ObservableProperty] private string _bilgi = "";

    public bool SecimVar => Secili is not null;

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var subeId = _oturum.SubeId;
        // The current holder's role and user Id are captured before the reload so that holder can
        // be found again.
        var (rol, kullaniciId) = (Secili?.Rol, Secili?.KullaniciId);
        var sahipler = await _islemci.Calistir<YetkiAyarServisi, IReadOnlyList<EkranYetkiSahibi>>(s => s.EkranYetkileriAsync(subeId));
        Sahipler.Clear();
        foreach (var s in sahipler) Sahipler.Add(s);
        // A user holder is matched by KullaniciId. A role holder, whose KullaniciId is null, also
        // needs a matching Rol, so a user row with the same role is not picked. Otherwise
        // selection falls back to the first holder.
        Secili = sahipler.FirstOrDefault(s => s.KullaniciId == kullaniciId && (kullaniciId is not null || s.Rol == rol))
            ?? sahipler.FirstOrDefault();
    }

    partial void OnSeciliChanged(EkranYetkiSahibi? value)
    {
        // Rows are rebuilt on every selection change, which drops unsaved ticks. A null selection
        // leaves the list empty.
        Yetkiler.Clear();
        if (value is null) return;
        foreach (var bilgi in EkranYetkileri.Liste)
            Yetkiler.Add(new(bilgi, value.Yetkiler.Contains(bilgi.Yetki)));
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        if (Secili is not { } sahip) return;
        var subeId = _oturum.SubeId;
        List<EkranYetkisi> yetkiler = [.. Yetkiler.Where(y => y.Secili).Select(y => y.Deger.Yetki)];
        // A holder with a KullaniciId is saved per user, and every other holder per role within
        // the SubeId.
        if (sahip.KullaniciId is { } id)
            await _islemci.Yurut<YetkiAyarServisi>(s => s.KullaniciYetkileriKaydetAsync(id, yetkiler));
        else
            await _islemci.Yurut<YetkiAyarServisi>(s => s.RolYetkileriKaydetAsync(subeId, sahip.Rol, yetkiler));
        Bilgi = $"{sahip.Ad} için yetkiler kaydedildi; bir sonraki girişte geçerli olur.";
        await YenileAsync();
    });
}
