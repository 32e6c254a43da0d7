/*
 * Edits the module switches and the cashier discount and refund limits for the session's branch.
 * YukleAsync fills the bound fields from two services. KaydetAsync validates them, saves both
 * records, updates the session's modules, refreshes the top screen and reports success. Both run
 * inside GuvenliCalistirAsync.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Modüller, kasiyer indirim limiti ve iade süresi ayarları.
/// </summary>
public sealed partial class AyarViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    public string YonetimAnahtari => "Ayar";

    /// <summary>
    /// These defaults are what the screen shows until YukleAsync replaces them.
    /// </summary>
    [ObservableProperty] private bool _masaliServis = true;
    [ObservableProperty] private bool _garsonTableti;
    [ObservableProperty] private bool _stokTakibi = true;
    [ObservableProperty] private string _indirimLimiti = "100";
    [ObservableProperty] private string _iadeDakika = "30";
    [ObservableProperty] private string _bilgi = "";

    public AyarViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var m = await _islemci.Calistir((AyarServisi s) => s.ModulleriGetirAsync(_oturum.SubeId));
        MasaliServis = m.MasaliServis;
        GarsonTableti = m.GarsonTableti;
        StokTakibi = m.StokTakibi;

        var y = await _islemci.Calistir((YetkiAyarServisi s) => s.GetirAsync(_oturum.SubeId));
        // Formatted with Turkish culture and at most two decimals, so 12.5 shows as "12,5" and 100
        // as "100".
        IndirimLimiti = y.KasiyerIndirimLimitiYuzde.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
        IadeDakika = y.KasiyerIadeDakika.ToString(CultureInfo.InvariantCulture);
    });

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        // Validation throws before any save, so one bad field leaves both records unchanged. The
        // bounds 0 and 100 are accepted.
        if (!TutarOku(IndirimLimiti, out decimal limit) || limit < 0 || limit > 100)
            throw new UygulamaHatasi("İndirim limiti 0 ile 100 arasında bir sayı olmalı.");
        // Surrounding spaces are allowed. Null or non-numeric text fails TryParse and is rejected,
        // as is any negative value.
        if (!int.TryParse(IadeDakika?.Trim(), out int dakika) || dakika < 0)
            throw new UygulamaHatasi("İade süresini dakika olarak (0 veya daha büyük) yazın.");

        // Starting from the session's record keeps its other module fields unchanged.
        var moduller = _oturum.Moduller with { MasaliServis = MasaliServis, GarsonTableti = GarsonTableti, StokTakibi = StokTakibi };
        await _islemci.Yurut((AyarServisi s) => s.ModulleriKaydetAsync(_oturum.SubeId, moduller));
        await _islemci.Yurut((YetkiAyarServisi s) => s.KaydetAsync(_oturum.SubeId, new YetkiAyarlari(limit, dakika)));

        // The stored record keeps the tablet switch as chosen, but the session only sees it on
        // when table service is also on.
        _oturum.Moduller = moduller with { GarsonTableti = MasaliServis && GarsonTableti };
        _ekran.UstuYenile();
        Bilgi = "Ayarlar kaydedildi.";
    });

    /// <summary>
    /// Turning table service off clears the tablet switch. Turning it back on does not restore it.
    /// </summary>
    partial void OnMasaliServisChanged(bool value) { if (!value) GarsonTableti = false; }
}
