/*
 * Drives the end-of-day cash closing screen for the session's branch, in three stages: preview,
 * validation with a confirmation step, and closing. YenileAsync loads a preview into editable
 * count rows. DevirHesapla re-validates the cash count and the amount sent to the account whenever
 * either changes. KapatmaTalebi checks the input and opens confirmation, and KapatOnaylaAsync
 * sends the counts to VardiyaServisi. After a successful close, it fills the result rows, marks
 * the form closed, attempts a backup, and loads a printable report for YazdirAsync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class GunSonuViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    public string YonetimAnahtari => "Kasa";

    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    public ObservableCollection<GunSonuSatirModeli> Satirlar { get; } = new();

    /// <summary>Günlük satış/iade özeti.</summary>
    [ObservableProperty] private string _ozet = "";

    // Nakit hareketi.
    public NakitHareketTuru[] HareketTurleri { get; } = Enum.GetValues<NakitHareketTuru>();
    /// <summary>
    /// Cash movements default to the outgoing type. Choosing AraKasa later replaces the typed
    /// reason with a fixed one.
    /// </summary>
    [ObservableProperty] private NakitHareketTuru _hareketTuru = NakitHareketTuru.Cikis;
    [ObservableProperty] private string _hareketTutari = "";
    [ObservableProperty] private string _hareketSebebi = "";
    [ObservableProperty] private string _bilgi = "";

    // Kapatma.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormAcik), nameof(OnayBekliyorDegil))]
    private bool _onayBekliyor;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormAcik))]
    private bool _kapandi;

    /// <summary>Kapatılan günün yazdırılabilir raporu.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetayVar), nameof(DetayYok))]
    private GunSonuDetayi? _detay;

    public ObservableCollection<GunSonuSonucSatiri> SonucSatirlari { get; } = new();
    /// <summary>Toplam fark özeti (yalnızca: fark = 0, artı = fazla, eksi = açık).</summary>
    [ObservableProperty] private string _toplamFarkMetni = "";

    /// <summary>
    /// Stored on each refresh and read only by KalaniYatir to compute the suggested deposit.
    /// </summary>
    private Para _acilisNakdi;

    /// <summary>
    /// Hesaba aktarılacak tutar; değiştikçe çekmecede kalacak tutar yeniden hesaplanır.
    /// </summary>
    [ObservableProperty] private string _hesabaAktarilan = "0";
    [ObservableProperty] private string _devirMetni = "";

    /// <summary>Doğrulanıp yüklenen kesin kapanış özeti: gerçek hesaba aktarılan + çekmecede kalan (nihai ertesi güne devir).</summary>
    [ObservableProperty] private string _kapanisDevirMetni = "";

    public bool DetayVar => Detay is not null;
    public bool DetayYok => Detay == null;

    /// <summary>
    /// Kapandi's NotifyPropertyChangedFor attribute raises change notification for this value, so
    /// the form hides as soon as closing succeeds.
    /// </summary>
    public bool FormAcik => !Kapandi;
    public bool OnayBekliyorDegil => !OnayBekliyor;

    public GunSonuViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    private async Task YenileAsync()
    {
        var ozet = await _islemci.Calistir<VardiyaServisi, GunSonuOnizleme>(s => s.GunSonuOnizlemeAsync(_oturum.SubeId));

        // Counts the user already typed are captured by row key before the rows are rebuilt. A
        // refresh after a cash movement therefore keeps those entries for rows that still exist.
        var onceki = Satirlar.ToDictionary(s => s.Anahtar, s => s.Sayilan);
        _acilisNakdi = ozet.AcilisNakdi;
        Satirlar.Clear();
        foreach (var satir in ozet.Satirlar)
        {
            var model = new GunSonuSatirModeli(satir.Anahtar, satir.Ad, satir.Sistem);
            if (onceki.TryGetValue(satir.Anahtar, out var eski))
            {
                model.Sayilan = eski;
            }
            // Only the "Nakit" row gets a change handler, because only the cash count affects the
            // carry-over. Each refresh builds new row models, so each new Nakit model gets its own
            // handler.
            if (satir.Anahtar == "Nakit")
            {
                // Sayılan nakit değişince çekmecede kalacak tutar yeniden hesaplanır.
                model.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is nameof(GunSonuSatirModeli.Sayilan))
                    {
                        DevirHesapla();
                    }
                };
            }
            Satirlar.Add(model);
        }
        // Runs once after rebuilding, since restored counts were assigned before the handler was
        // attached.
        DevirHesapla();

        Ozet = $"{ozet.SatisAdedi} satış · toplam {ozet.ToplamSatis} · iade {ozet.ToplamIade}";
    }

    /// <summary>
    /// Succeeds only when a "Nakit" row exists, its text parses through TutarOku, and the value is
    /// not negative. On failure, nakit is left at 0.
    /// </summary>
    private bool NakitSayimiOku(out decimal nakit)
    {
        nakit = 0;
        var n = Satirlar.FirstOrDefault(s => s.Anahtar == "Nakit");
        return n is not null && TutarOku(n.Sayilan, out nakit) && nakit >= 0;
    }

    private bool AktarimOku(out decimal aktarilan)
    {
        // An empty or whitespace entry counts as zero and is always accepted, so leaving the field
        // blank means nothing is sent to the account.
        if (string.IsNullOrWhiteSpace(HesabaAktarilan))
        {
            return (aktarilan = 0) == 0;
        }
        return TutarOku(HesabaAktarilan, out aktarilan) && aktarilan >= 0;
    }
    private void DevirHesapla()
    {
        if (!NakitSayimiOku(out var nakit))
        {
            DevirMetni = "Önce saydığınız nakdi yazın.";
            return;
        }
        if (!AktarimOku(out var aktarilan))
        {
            DevirMetni = "Hesaba aktarılacak tutarı sayı olarak yazın.";
            return;
        }
        // Example: a counted cash of 1500 with 400 transferred shows 1100 left in the drawer for
        // tomorrow. A transfer of 1600 shows the "cannot exceed" message instead.
        DevirMetni = aktarilan > nakit
            ? "Hesaba aktarılan tutar saydığınız nakitten fazla olamaz."
            : $"Çekmecede kalacak (yarına devir): {Para.TL(nakit - aktarilan)}";
    }

    /// <summary>
    /// Generated hook for HesabaAktarilan, so typing in the transfer field updates the carry-over
    /// text immediately.
    /// </summary>
    partial void OnHesabaAktarilanChanged(string value) => DevirHesapla();

    /// <summary>Önerilen yatırım = sayılan − kasadaki açılış nakdi (eksi olmaz).</summary>
    [RelayCommand]
    private void KalaniYatir()
    {
        Hata = null;
        if (!NakitSayimiOku(out var nakit))
        {
            Hata = "Önce saydığınız nakdi yazın.";
            return;
        }
        // Example: with 1500 counted and an opening balance of 1000, the suggestion is 500. If
        // only 800 is counted, the result is clamped to 0. The drawer thus keeps at most the
        // opening amount.
        var onerilen = Math.Max(0m, nakit - _acilisNakdi.Tutar);
        // Formatted with Turkish culture and at most two decimals, so 250.5 becomes "250,5",
        // matching how the user types amounts.
        HesabaAktarilan = onerilen.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
        // DevirHesapla, HesabaAktarilan değişince tetiklenir.
    }

    [RelayCommand]
    private async Task HareketKaydetAsync() => await GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        // Zero and negative amounts are rejected before any service call.
        if (!TutarOku(HareketTutari, out var tutar) || tutar <= 0)
        {
            throw new UygulamaHatasi("Tutarı sıfırdan büyük bir sayı olarak yazın.");
        }
        // Ara kasa → sebep sabit; diğerleri → serbest metin.
        var tur = HareketTuru;
        // For AraKasa the reason is fixed to "Ara kasa". For every other type, the user's free
        // text is passed through, even when it is empty.
        var sebep = tur == NakitHareketTuru.AraKasa ? "Ara kasa" : HareketSebebi;
        var kullaniciId = _oturum.Kullanici.Id;
        await _islemci.Yurut<VardiyaServisi>(s => s.NakitHareketiAsync(
            _oturum.SubeId, tur, Para.TL(tutar), sebep, null, kullaniciId));
        Bilgi = "Hareket kaydedildi.";
        HareketTutari = "";
        HareketSebebi = "";
        // Reloads the preview so system totals include the new movement, while typed counts are
        // kept by the dictionary in YenileAsync.
        await YenileAsync();
    });

    /// <summary>Sayımları ve hesaba aktarılacak tutarı doğrular, ardından onay adımını açar.</summary>
    [RelayCommand]
    private void KapatmaTalebi()
    {
        Hata = null;
        foreach (var satir in Satirlar)
        {
            // Blank counts are rejected row by row first, so the user is told which row is missing
            // before any number parsing happens.
            if (string.IsNullOrWhiteSpace(satir.Sayilan))
            {
                Hata = $"{satir.Ad} için saydığınız tutarı yazın (yoksa 0).";
                return;
            }
        }
        if (!NakitSayimiOku(out var nakit0))
        {
            Hata = "Saydığınız nakdi sayı olarak yazın.";
            return;
        }
        if (!AktarimOku(out var akt0))
        {
            Hata = "Hesaba aktarılacak tutarı sayı olarak yazın (yoksa 0).";
            return;
        }
        // The transfer cannot exceed the counted cash, since the carry-over is counted minus
        // transferred and would otherwise be negative.
        if (akt0 > nakit0)
        {
            Hata = "Hesaba aktarılan tutar saydığınız nakitten fazla olamaz.";
            return;
        }
        OnayBekliyor = true;
    }

    [RelayCommand]
    private void Vazgec() => OnayBekliyor = false;

    [RelayCommand]
    private async Task KapatOnaylaAsync() => await GuvenliCalistirAsync(async () =>
    {
        // Every row is parsed again at confirmation time, and negative values are rejected. The
        // counts are sent keyed by each row's Anahtar.
        var sayilan = new Dictionary<string, Para>();
        foreach (var satir in Satirlar)
        {
            if (!TutarOku(satir.Sayilan, out var tutar) || tutar < 0)
            {
                throw new UygulamaHatasi($"{satir.Ad} için tutarı sayı olarak yazın.");
            }
            sayilan[satir.Anahtar] = Para.TL(tutar);
        }
        // Hesaba aktarılan tutar (ertesi güne devir çekmecede = sayılan − aktarılan)
        if (!AktarimOku(out var akt))
        {
            throw new UygulamaHatasi("Hesaba aktarılacak tutarı sayı olarak yazın (yoksa 0).");
        }
        var sonuc = await _islemci.Calistir<VardiyaServisi, GunSonuSonucu>(s => s.GunSonuKapatAsync(_oturum.SubeId, sayilan, Para.TL(akt)));

        KapanisDevirMetni = $"Hesaba aktarılan: {sonuc.HesabaAktarilan}  ·  Ertesi güne devir (çekmecede kalan): {sonuc.Devir}";

        SonucSatirlari.Clear();
        foreach (var satir in sonuc.Satirlar)
        {
            SonucSatirlari.Add(satir);
        }
        // A zero difference reads as "Kasa tuttu." Positive differences get an explicit plus sign,
        // while negative ones use Para's own text.
        ToplamFarkMetni = sonuc.ToplamFark.Tutar switch
        {
            0 => "Kasa tuttu.",
            > 0 => $"Toplam fark: +{sonuc.ToplamFark}",
            _ => $"Toplam fark: {sonuc.ToplamFark}",
        };
        // Confirmation is cleared and the form is marked closed before the optional follow-up
        // steps, so later failures cannot reopen the form.
        OnayBekliyor = false;
        Kapandi = true;
        // Vardiya kapandı; üst bilgi yenilenir.
        _oturum.VardiyaAcilis = null;
        _ekran.UstuYenile();

        // Gün sonu sonrası yedek — hata olursa kapanış geri alınmaz.
        try
        {
            // Any backup exception is swallowed. The closing has already been saved and stays in
            // place.
            await _islemci.Calistir<YedekServisi, bool>(s => s.GunSonuYedegiAsync());
        }
        catch (Exception)
        {
            // Yedek alınamazsa kapanış geri alınmaz.
        }
        // Yazdırma için kapanan günün raporu yüklenir.
        try
        {
            var sub = _oturum.SubeId;
            var vid = sonuc.VardiyaId;
            // The report is loaded only when the service returned a shift id. On any failure Detay
            // becomes null, and YazdirAsync then points the user to the reports page.
            if (vid != Guid.Empty)
            {
                Detay = await _islemci.Calistir<GunSonuArsivServisi, GunSonuDetayi>(s => s.DetayAsync(sub, vid));
            }
        }
        catch
        {
            Detay = null;
        }
    });

    [RelayCommand]
    private Task YazdirAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var d = Detay;
        if (d is null)
        {
            throw new UygulamaHatasi("Yazdırılacak rapor yüklenemedi. Raporlar › Gün sonları sayfasından yazdırabilirsiniz.");
        }
        // Printing uses the report captured at closing time, not a fresh query.
        await GunSonuYazdirma.AcAsync(_islemci, _oturum.SubeId, d);
    });

    [RelayCommand]
    private void CikisYap()
    {
        // The session is closed before navigating, so the login screen starts with no signed-in
        // user.
        _oturum.Kapat();
        _ekran.Git<GirisViewModel>();
    }

    [RelayCommand]
    private void Geri() => _ekran.AcilisaGit();
}
