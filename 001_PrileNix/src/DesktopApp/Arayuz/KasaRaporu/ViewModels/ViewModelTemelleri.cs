/*
 * Holds shared session state for the desktop UI and a base for screen models. Oturum carries the
 * branch, user, shift opening time and active table context. EkranModeli runs screen actions
 * through one wrapper that drives the busy flag and turns exceptions into a shown error, and adds
 * a currency-text parser.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.Ortak;

// --- Aktif kullanıcı + vardiya durumu ---
public sealed class Oturum
{
    public Guid SubeId { get; set; }
    public KullaniciOzeti? Kullanici { get; set; }
    public DateTimeOffset? VardiyaAcilis { get; set; }
    /// <summary>
    /// A shift counts as open exactly when an opening time is set, so Kapat closing it means
    /// setting VardiyaAcilis to null.
    /// </summary>
    public bool VardiyaAcik => VardiyaAcilis is not null;

    public bool YoneticiMi =>
        Kullanici?.Rol == Domain.Kimlik.RolTuru.Yonetici;

    // Şubenin özellik bayrakları.
    public ModulAyarlari Moduller { get; set; } =
        new ModulAyarlari(true, false, true, false, false, false);

    // Varsayılan: bozuk para girişi.
    public Domain.Kasa.NakitHareketTuru OnerilenHareket { get; set; }
        = Domain.Kasa.NakitHareketTuru.Giris;

    // Aktif masa bağlamı.
    public Guid? AktifMasaId { get; set; }
    public string? AktifMasaAdi { get; set; }
    public Guid? AktifSiparisId { get; set; }

    public void MasaBaglaminiTemizle()
    {
        AktifMasaId = null;
        AktifMasaAdi = null;
        AktifSiparisId = null;
    }

    /// <summary>
    /// Only the user is dropped, so the shift and table context survive; Kapat also clears those.
    /// </summary>
    public void Kilitle() => Kullanici = null;

    public void Kapat()
    {
        Kullanici = null;
        VardiyaAcilis = null;
        MasaBaglaminiTemizle();
    }
}

// --- Temel ekran modeli ---
public abstract partial class EkranModeli : ObservableObject
{
    [ObservableProperty] private string? _hata;
    [ObservableProperty] private bool _mesgul;

    protected async Task GuvenliCalistirAsync(Func<Task> islem)
    {
        // Clearing first stops an earlier error from lingering after a new action starts, and the
        // finally resets Mesgul even when the action throws.
        Hata = null;
        Mesgul = true;
        try { await islem(); }
        catch (UygulamaHatasi ex) { Hata = ex.Message; }
        catch (DomainException ex) { Hata = ex.Message; }
        catch (Exception ex) { Hata = "Beklenmeyen hata: " + ex.Message; }
        finally { Mesgul = false; }
    }

    // Metindeki ₺ işaretini atıp tutarı tr-TR kültürüyle okur.
    protected static bool TutarOku(string? metin, out decimal tutar) =>
        decimal.TryParse(metin?.Replace("₺", "").Trim(), NumberStyles.Number,
            CultureInfo.GetCultureInfo("tr-TR"), out tutar);
}
