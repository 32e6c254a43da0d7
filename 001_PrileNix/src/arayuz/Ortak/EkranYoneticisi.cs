/*
 * Swaps the screen shown in one window and keeps the top bar's state in step with it. Git<T>
 * resolves a screen from the service provider, and Goster checks permission, sets the top bar mode
 * and tabs, closes overlays, assigns Mevcut and starts the screen's load. The constructor starts
 * five DispatcherTimers for background jobs: clock, loyalty cloud sync, dashboard panel push,
 * online-order polling and automatic backup. Each async job has a busy flag, so a tick that
 * arrives mid-run returns at once. Jobs that need a branch wait until BaslatAsync sets the
 * session's SubeId, and AcilisaGitAsync chooses the first screen after login.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.ViewModels;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Arayuz.Ortak;

/// <summary>
/// Aynı işletme içindeki üst düzey ekranlar pencereyi yeniden açmadan değişir.
/// </summary>
public sealed partial class EkranYoneticisi : ObservableObject
{
    /// <summary>
    /// Git&lt;T&gt; and AyarAc ask this provider for the screen instance, so whether a screen is
    /// new or reused depends on how it is registered.
    /// </summary>
    private readonly IServiceProvider _saglayici;
    /// <summary>
    /// Every service call passes through here, and the lambda's parameter type picks the service.
    /// </summary>
    private readonly IIslemci _islemci;
    /// <summary>
    /// Shared session: branch id, user, shift opening time, table context, lock state and the
    /// suggested cash movement are read and written here, and every permission property below
    /// derives from its user.
    /// </summary>
    private readonly Oturum _oturum;
    private readonly System.Windows.Threading.DispatcherTimer _saat;
    private readonly System.Windows.Threading.DispatcherTimer _bulutZamanlayici;
    /// <summary>
    /// Each ...Calisiyor flag is set before its job and cleared in finally, so the job can never
    /// run twice at once even when a tick fires while the previous await is pending.
    /// </summary>
    private bool _bulutCalisiyor;
    private readonly System.Windows.Threading.DispatcherTimer _panelZamanlayici;
    private readonly System.Windows.Threading.DispatcherTimer _panelTetik;
    private bool _panelCalisiyor;

    // Online sipariş otomatik sorgu
    private readonly System.Windows.Threading.DispatcherTimer _onlineZamanlayici;
    private bool _onlineCalisiyor;
    /// <summary>
    /// Overwritten on every online round by the sync summary's error, then possibly replaced in
    /// that same round by an auto-accept or print failure message.
    /// </summary>
    public string? OnlineHata { get; private set; }

    /// <summary>
    /// New orders take precedence over cancellations: 2 new and 1 cancel shows "Online · 2 yeni"; 0
    /// new and 1 cancel shows "Online · 1 iptal".
    /// </summary>
    public string OnlineRozetMetni =>
        YeniOnlineSayisi > 0 ? $"Online · {YeniOnlineSayisi} yeni"
        : (YeniIptalSayisi > 0 ? $"Online · {YeniIptalSayisi} iptal" : "Online");
    public bool OnlineYeniVar => YeniOnlineSayisi > 0;
    /// <summary>
    /// True only when no new orders exist, which matches the badge text showing cancellations only
    /// in that case.
    /// </summary>
    public bool OnlineIptalVar => YeniIptalSayisi > 0 && YeniOnlineSayisi == 0;

    // Kendi kendine yedekleme
    private readonly System.Windows.Threading.DispatcherTimer _yedekZamanlayici;
    private bool _yedekCalisiyor;

    /// <summary>
    /// The screen on display; Goster is the only place that assigns it.
    /// </summary>
    [ObservableProperty] private object? _mevcut;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UstGorunur), nameof(UstAna), nameof(UstSatis))]
    private UstMod _ust;

    [ObservableProperty] private bool _menuAcik;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZaiyatAcikMi))]
    private ZaiyatGirViewModel? _zaiyatGiris;
    [ObservableProperty] private bool _yonetimAcik;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineGorunur))]
    private bool _onlineAcik;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineRozetMetni), nameof(OnlineYeniVar))]
    private int _yeniOnlineSayisi;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineRozetMetni), nameof(OnlineIptalVar))]
    private int _yeniIptalSayisi;
    [ObservableProperty] private bool _kasaIslemleriAcik;
    /// <summary>
    /// Sales screen that was showing when the app was locked; KilidiAcildiAsync reads it and clears
    /// it, so it is restored at most once.
    /// </summary>
    private SatisViewModel? _kilitOncesiSatis;

    public EkranYoneticisi(IServiceProvider saglayici, IIslemci islemci, Oturum oturum)
    {
        _saglayici = saglayici;
        _islemci = islemci;
        _oturum = oturum;
        // Ticks every 20 seconds, so the HH:mm text can lag a real minute change by up to 20 s;
        // UstuYenile also refreshes it immediately.
        _saat = new() { Interval = TimeSpan.FromSeconds(20) };
        _saat.Tick += (_, _) => SaatMetni = DateTime.Now.ToString("HH:mm");
        _saat.Start();

        _bulutZamanlayici = new() { Interval = TimeSpan.FromSeconds(30) };
        _bulutZamanlayici.Tick += async (_, _) => await BulutaEsitleAsync();
        _bulutZamanlayici.Start();

        _panelZamanlayici = new() { Interval = TimeSpan.FromSeconds(60) };
        _panelZamanlayici.Tick += async (_, _) => await PanelGonderAsync();
        _panelZamanlayici.Start();

        // Değişiklik olduktan 3 sn sonra gösterge panelini tazele — ekranlar takılmasın diye
        // sessizce, sayfadan sayfaya geçerken asla takılmadan.
        _panelTetik = new() { Interval = TimeSpan.FromSeconds(3) };
        // Debounce timer: it is always stopped first, so each burst of changes produces exactly
        // one push.
        _panelTetik.Tick += async (_, _) =>
        {
            _panelTetik.Stop();
            // Detay en fazla 15 sn'de bir zorla gönderilir.
            var detayiZorla = DateTime.UtcNow - _sonDetayZorlama > TimeSpan.FromSeconds(15);
            // The timestamp advances only when a push can actually start. If one is running,
            // PanelGonderAsync restarts this timer and the next tick still sees the old time, so
            // the forced detail is retried 3 s later rather than dropped.
            if (detayiZorla && !_panelCalisiyor) _sonDetayZorlama = DateTime.UtcNow;
            await PanelGonderAsync(detayiZorla);
        };
        // The handler is marshalled onto the application dispatcher before it touches the timer;
        // if there is no current Application, the change is ignored.
        Islemci.VeriDegisti += () =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                _panelTetik.Stop();
                // Stop then Start resets the 3 s countdown. Changes at 0 s, 1 s and 2 s give a
                // single push at about 5 s.
                _panelTetik.Start(); // art arda değişimleri tek tazelemeye indir
            });

        // Polls online orders every 10 seconds; OnlineSorAsync returns at once until a branch is
        // set.
        _onlineZamanlayici = new() { Interval = TimeSpan.FromSeconds(10) };
        _onlineZamanlayici.Tick += async (_, _) => await OnlineSorAsync();
        _onlineZamanlayici.Start();

        // Checks every 10 minutes; the service decides whether the configured interval calls for a
        // backup now.
        _yedekZamanlayici = new() { Interval = TimeSpan.FromMinutes(10) };
        _yedekZamanlayici.Tick += async (_, _) => await YedekGerekirseAsync();
        _yedekZamanlayici.Start();

        // Güncelleme hazırlanır hazırlanmaz üst bardaki "Güncelle" düğmesi açılsın.
        GuncellemeDurumu.Ornek.PropertyChanged += (_, e) =>
        {
            // Only a Hazir change matters; it re-evaluates GuncelleGorunur, which also depends on
            // settings permission.
            if (e.PropertyName == nameof(GuncellemeDurumu.Hazir))
                OnPropertyChanged(nameof(GuncelleGorunur));
        };
        // The handler is subscribed before Baslat, so any Hazir change raised from Baslat onward
        // reaches it.
        GuncellemeDurumu.Ornek.Baslat();
    }

    /// <summary>Yeni sürüm indirilip kurulmaya hazır olunca görünür (üst bar).</summary>
    public bool GuncelleGorunur => GuncellemeDurumu.Ornek.Hazir && AyarEkraniYetkisi;

    [RelayCommand]
    private void GuncellemeyiKur() => GuncellemeDurumu.Ornek.SimdiKur();

    // --- Kendi kendine yedekleme: 10 dakikada bir bakar, yapılandırılmış
    // aralığa göre otomatik kaydeder. Aralık kapalıysa hiçbir şey yapmaz.
    private async Task YedekGerekirseAsync()
    {
        // Does nothing while no user is logged in, for example on the setup, login or lock screens
        // after logout.
        if (_yedekCalisiyor || _oturum.Kullanici is null) return;
        _yedekCalisiyor = true;
        try
        {
            // Any failure is swallowed, and the flag is reset in finally so the next 10-minute
            // tick tries again.
            await _islemci.Calistir((YedekServisi s) => s.OtomatikGerekirseAsync());
        }
        catch (Exception)
        {
            // sessizce geç — otomatik yedek kasayı/akışı asla bozmasın
        }
        finally
        {
            _yedekCalisiyor = false;
        }
    }

    // --- Online sipariş: senkronize et, uygunsa otomatik kabul et, sayaçları tazele,
    // yeni varsa sesle uyar ve yazdır. Sayfa değişse de uyarı canlı kalır.---
    private async Task OnlineSorAsync()
    {
        // A Guid.Empty SubeId means BaslatAsync has not assigned a branch yet, so there is nothing
        // to poll.
        if (_onlineCalisiyor || _oturum.SubeId == Guid.Empty) return;
        _onlineCalisiyor = true;
        try
        {
            var subeId = _oturum.SubeId;
            // One call both syncs and returns the summary; Aktif, Hata and SesliUyari drive the
            // rest of the round.
            var ozet = await _islemci.Calistir((OnlineSiparisServisi s) => s.SenkronizeVeOzetAsync(subeId));
            // OnlineAcik also drives OnlineGorunur, so the online entry hides as soon as the
            // integration reports inactive.
            OnlineAcik = ozet.Aktif;
            OnlineHata = ozet.Hata; // maskesiz kopmayı görünür yap

            // Otomatik kabul: uygun bekleyen siparişler, önüne gelmeden kendiliğinden
            // kabul edilir.
            var otomatikKabul = ozet.Aktif ? await YeniSiparisleriKabulEtAsync(subeId) : 0;

            // Auto-accept has already run at this point, so the counts read below reflect the
            // state after acceptance. The previous values are kept to detect increases.
            var oncekiYeni = YeniOnlineSayisi;
            var oncekiIptal = YeniIptalSayisi;
            YeniOnlineSayisi = ozet.Aktif ? await _islemci.Calistir((OnlineSiparisServisi s) => s.YeniSayisiAsync(subeId)) : 0;
            // When inactive, both counts become 0. While the orders screen is open, cancellations
            // are marked seen at once and the count drops to 0; otherwise the unseen count is
            // read.
            YeniIptalSayisi = !ozet.Aktif ? 0
                : (Mevcut is OnlineSiparislerViewModel
                    ? await IptalleriGorulduYapAsync(subeId)
                    : await _islemci.Calistir((OnlineSiparisServisi s) => s.GorulmemisIptalSayisiAsync(subeId)));
            // Only increases or acceptances trigger a panel push. New going from 1 to 2 triggers
            // it; going from 2 to 1 does not.
            if (YeniOnlineSayisi > oncekiYeni || YeniIptalSayisi > oncekiIptal || otomatikKabul > 0)
            {
                // Liste hiç açılmasa bile gösterge paneli aynı anda tazelensin.
                _panelTetik.Stop();
                _panelTetik.Start();
            }
            // Because this checks the current count and not an increase, a waiting new order
            // sounds again every 10 s until the count falls to zero.
            if (ozet.Aktif && ozet.SesliUyari &&
                (YeniOnlineSayisi > 0 || otomatikKabul > 0))
            {
                // No sound while nobody is logged in, for example on the login screen.
                if (_oturum.Kullanici is not null)
                    System.Media.SystemSounds.Exclamation.Play();
            }
            // Yazdırılmamış online siparişler fişe dökülür.
            if (ozet.Aktif) await YeniSiparisleriYazdirAsync(subeId);

            // Açık ekranı tazele (zaman/süre de canlı ilerlesin).
            if (Mevcut is OnlineSiparislerViewModel osvm) osvm.YukleAsync();
        }
        catch
        {
            // sessizce geç — bir sonraki turda tekrar denenir
        }
        finally
        {
            // Reset even after a swallowed exception, so a failing round never blocks later ones.
            _onlineCalisiyor = false;
        }
    }

    // Otomatik kabul adaylarını kendiliğinden kabul et. Kaç tanesi kabul edildiğini
    // döner; sesli uyarı buna göre çalar.
    private async Task<int> YeniSiparisleriKabulEtAsync(Guid subeId)
    {
        // Each candidate is an (id, dakika) pair, and the dakika value is passed unchanged to
        // KabulEtAsync.
        var adaylar = await _islemci.Calistir((OnlineSiparisServisi s) => s.OtomatikKabulAdaylariAsync(subeId));
        var kabul = 0;
        // Each order has its own try, so one rejection does not stop the others. OnlineHata keeps
        // only the last failure message.
        foreach (var (id, dakika) in adaylar)
        {
            try
            {
                await _islemci.Yurut((OnlineSiparisServisi s) => s.KabulEtAsync(id, dakika));
                kabul++;
            }
            catch (Exception e)
            {
                // Kabul edilemeyen sipariş elle kabule kalır; sebebi göster.
                OnlineHata = "Otomatik kabul olmadı: " + e.Message;
            }
        }
        // Counts only orders whose acceptance did not throw; the caller uses it for the panel
        // trigger and the sound.
        return kabul;
    }

    // Yazdırılacak her sipariş fişe dökülür. Bir fişte hata alırsa diğerlerini etkilemez.
    private async Task YeniSiparisleriYazdirAsync(Guid subeId)
    {
        // Returns early on an empty list, so no marking call is made.
        var liste = await _islemci.Calistir((OnlineSiparisServisi s) => s.YazdirilacaklarAsync(subeId));
        if (liste.Count == 0) return;

        string? hata = null;
        // Each failure overwrites hata, so after several failed receipts only the last order's
        // message is shown.
        foreach (var sip in liste)
        {
            try { await _islemci.Calistir((FisServisi f) => f.OnlineSiparisFisiYazdirAsync(subeId, sip)); }
            catch (Exception e) { hata = $"#{sip.Kod} fişi yazdırılamadı: {e.Message}"; }
        }
        // Başarıyla (veya denendi diye) işaretle ki sonsuz yineleme olmasın.
        await _islemci.Yurut((OnlineSiparisServisi s) => s.YazdirildiIsaretleAsync(liste.Select(l => l.Id).ToList()));
        // Set only when some receipt failed; otherwise the sync error assigned earlier in the
        // round stays.
        if (hata is not null) OnlineHata = hata;
    }

    // Popup açılınca onay vermeden önce son sayıyı al (liste açıkken yenilenmiyordu).
    public async Task OnlineSayisiniTazeleAsync()
    {
        // Any failure leaves YeniOnlineSayisi unchanged.
        try
        {
            var subeId = _oturum.SubeId;
            YeniOnlineSayisi = await _islemci.Calistir((OnlineSiparisServisi s) => s.YeniSayisiAsync(subeId));
        }
        catch { /* sessiz */ }
    }

    // Gösterge paneline şubenin güncel durumunu gönderir.
    // detayiZorla: rakamlar değişmese bile detayın da gitmesi için.
    private async Task PanelGonderAsync(bool detayiZorla = false)
    {
        // Skips when a push is running, no branch is set or no user is logged in.
        if (_panelCalisiyor || _oturum.SubeId == Guid.Empty || _oturum.Kullanici is null)
        {
            // Zorunlu detay kaçmasın; gönderim sürüyorsa tetik yeniden kurulur.
            if (detayiZorla && _panelCalisiyor) _panelTetik?.Start();
            // A forced request that meets a running push restarts the 3 s trigger, whose tick
            // recomputes detayiZorla from the unchanged timestamp.
            return;
        }
        _panelCalisiyor = true;
        try
        {
            var subeId = _oturum.SubeId;
            await _islemci.Calistir((PanelServisi s) => s.GonderAsync(subeId, detayiZorla));
        }
        catch { /* bir sonraki turda tekrar denenir */ }
        finally
        {
            _panelCalisiyor = false;
        }
    }

    // Sadakat verisini buluta gönderir ve onayları alır.
    private async Task BulutaEsitleAsync()
    {
        // Runs without a logged-in user, needing only a branch.
        if (_bulutCalisiyor || _oturum.SubeId == Guid.Empty) return;
        _bulutCalisiyor = true;
        try
        {
            var subeId = _oturum.SubeId;
            // Pending data is sent before approvals are fetched; if sending throws, fetching is
            // skipped until the next 30 s tick.
            await _islemci.Calistir((SadakatBulutServisi s) => s.BekleyenleriGonderAsync(subeId));
            await _islemci.Calistir((SadakatBulutServisi s) => s.OnaylariAlAsync());
        }
        catch { /* bir sonraki turda tekrar denenir */ }
        finally
        {
            _bulutCalisiyor = false;
        }
    }

    /// <summary>
    /// Entry point: a null branch id means no installation yet, so the setup screen opens;
    /// otherwise the branch is stored and the login screen opens.
    /// </summary>
    public async Task BaslatAsync()
    {
        var subeId = await _islemci.Calistir((KurulumServisi s) => s.KurulduSubeIdAsync());
        if (subeId is null)
        {
            Git<KurulumViewModel>();
            return;
        }
        // Set before navigating; until now the branch-based timers returned early on Guid.Empty.
        _oturum.SubeId = subeId.Value;
        Git<GirisViewModel>();
    }

    // Ayarlar ekranını belirli sekmeyle açar.
    [RelayCommand] private void KasaIslemleriAc() { MenuAcik = false; KasaIslemleriAcik = true; }
    /// <summary>
    /// The cash operations panel is an overlay flag. Opening it also closes the menu, and any
    /// Goster call clears it.
    /// </summary>
    [RelayCommand] private void KasaIslemleriKapat() => KasaIslemleriAcik = false;

    /// <summary>
    /// The tab is chosen before Goster, which may still refuse the screen if settings permission is
    /// missing.
    /// </summary>
    private void AyarAc(string sekme)
    {
        var vm = _saglayici.GetService(typeof(AyarMerkeziViewModel)) as AyarMerkeziViewModel
            ?? throw new InvalidOperationException("AyarMerkeziViewModel kayıtlı değil.");
        vm.SekmeAc(sekme);
        Goster(vm);
    }

    // Kullanıcının kişisel teması (local-first; bulut temadan bağımsız).
    private async Task KullaniciTemasiniUygulaAsync()
    {
        // Without a logged-in user there is no personal theme, and nothing is notified.
        var oturum = _oturum.Kullanici;
        if (oturum is null) return;
        try
        {
            var kullanici = oturum.Id;
            var tema = await _islemci.Calistir((AyarServisi s) => s.KullaniciTemasiAsync(kullanici));
            // A null result means nothing is stored, and the current theme stays. Uygula runs only
            // when the stored value differs from the active one.
            if (tema is { } koyu && koyu != TemaYoneticisi.KoyuMu)
                TemaYoneticisi.Uygula(koyu);
        }
        catch { /* tema okunamazsa mevcut tema kalır */ }
        // Raised even when reading failed, so the theme toggle binding re-reads the live state.
        OnPropertyChanged(nameof(KoyuTemaMi));
    }

    [RelayCommand]
    private async Task TemaDegistirAsync()
    {
        // The theme switches before saving, so it applies to the session even if saving fails or
        // no user is logged in.
        var koyu = !TemaYoneticisi.KoyuMu;
        TemaYoneticisi.Uygula(koyu);
        OnPropertyChanged(nameof(KoyuTemaMi));
        // Tercih kişiseldir — kullanıcıya kaydedilir. Başka
        // kullanıcı açılırsa onunki geri yüklenir.
        var oturum = _oturum.Kullanici;
        if (oturum is null) return;
        try
        {
            var kullanici = oturum.Id;
            await _islemci.Yurut((AyarServisi s) => s.KullaniciTemasiKaydetAsync(kullanici, koyu));
        }
        catch { /* kaydedilemese de o oturum için geçerli */ }
    }

    [RelayCommand]
    private void ZaiyatAc()
    {
        // The overlay bypasses Goster, so this is the only permission check for it.
        if (!ZaiyatYetkili) return;
        MenuAcik = false;
        var vm = _saglayici.GetService(typeof(ZaiyatGirViewModel)) as ZaiyatGirViewModel
            ?? throw new InvalidOperationException("ZaiyatGirViewModel kayıtlı değil.");
        ZaiyatGiris = vm;
        // Loading is not awaited; ZaiyatGiris is already set, so the overlay appears while its
        // data is still loading.
        vm.YukleAsync();
    }

    public void ZaiyatiKapat() => ZaiyatGiris = null;

    public void ZaiyatKaydedildi()
    {
        ZaiyatGiris = null;
        // After a save, the waste list is reloaded only if it is the screen on display.
        if (Mevcut is ZaiyatListeViewModel liste) liste.YukleAsync();
    }

    [RelayCommand] private void PosAyarlarinaGit() => AyarAc("Pos");
    [RelayCommand] private void FisAyarlarinaGit() => AyarAc("Fis");
    [RelayCommand] private void OnlineSiparislereGit() => Git<OnlineSiparislerViewModel>();
    [RelayCommand] private void KuryeYonetimineGit() => Git<KuryeViewModel>();
    [RelayCommand] private void YedegeGit() => AyarAc("Yedek");
    [RelayCommand] private void OnlinePlatformlaraGit() => AyarAc("OnlinePlatformlar");
    [RelayCommand] private void OdemeTipleriniGit() => AyarAc("OdemeTipleri");
    [RelayCommand] private void MusterilereGit() => Git<SadakatYonetimViewModel>();
    [RelayCommand] private void ZaiyatlaraGit() => Git<ZaiyatListeViewModel>();
    [RelayCommand] private void ZaiyatSebepleriniGit() => Git<ZaiyatSebepViewModel>();
    [RelayCommand] private void MenuAc() => MenuAcik = true;
    [RelayCommand] private void MenuKapat() => MenuAcik = false;

    /// <summary>Kilit ekranında hangi patronun PIN'i ile açılacağını bilmek için.</summary>
    public Guid? KilitleyenKullaniciId { get; private set; }

    [RelayCommand]
    private void Kilitle()
    {
        // Captured before Kilitle, so the lock screen knows whose PIN reopens it.
        KilitleyenKullaniciId = _oturum.Kullanici?.Id;
        // Null when the screen is not a sales screen; the table context is then cleared because
        // nothing will be restored.
        _kilitOncesiSatis = Mevcut as SatisViewModel;
        // Satış ekranı dışında kilitlenirse masa bağlamı açık kalmasın.
        if (_kilitOncesiSatis is null) _oturum.MasaBaglaminiTemizle();
        _oturum.Kilitle();
        Git<KilitViewModel>();
    }

    // Kilit açılınca kesilen satış ekranı kaldığı yerden gelir; vardiya kapalıysa
    // vardiya açma ekranına, kaydedilmiş ekran yoksa satış ekranına gidilir.
    public async Task KilidiAcildiAsync()
    {
        // The shift may have been closed elsewhere during the lock, so its state is refreshed
        // before choosing where to go.
        await VardiyaDurumunuTazeleAsync(); // kilit uzunken vardiyayı kapatmış olabilir
        var kilitOncesiSatis = _kilitOncesiSatis;
        // Cleared before navigating, so a later unlock cannot restore a stale sales screen.
        _kilitOncesiSatis = null;
        if (!_oturum.VardiyaAcik)
        {
            _oturum.MasaBaglaminiTemizle();
            Git<VardiyaAcViewModel>();
        }
        else if (kilitOncesiSatis is not null)
        {
            // yukle: false keeps the restored screen's in-memory state instead of reloading it.
            Goster(kilitOncesiSatis, yukle: false); // ürünler kayıt edildiği için zaten durur
        }
        else
        {
            Git<SatisViewModel>();
        }
    }

    [RelayCommand]
    private void Cikis()
    {
        var vardiya = _oturum.VardiyaAcilis;
        _oturum.Kapat();
        // The shift opening time is read before Kapat and written back after it, so the shift
        // status shown at login is the one from before logout.
        _oturum.VardiyaAcilis = vardiya;
        Git<GirisViewModel>();
    }

    [RelayCommand]
    private void SelfServis()
    {
        // With no open shift, VardiyaHazir has already gone to the shift-open screen, and nothing
        // else happens.
        if (!VardiyaHazir()) return;
        _oturum.MasaBaglaminiTemizle();
        Git<SatisViewModel>();
    }

    [RelayCommand]
    private void Masalar()
    {
        if (!VardiyaHazir()) return;
        _oturum.MasaBaglaminiTemizle();
        Git<MasalarViewModel>();
    }

    [RelayCommand] private void AnaSayfa() => AcilisaGit();

    [RelayCommand]
    private void OzeteGit()
    {
        _oturum.MasaBaglaminiTemizle();
        Git<OzetViewModel>();
    }
    [RelayCommand] private void KasaHareketineGit() => HareketAc(NakitHareketTuru.Cikis);
    [RelayCommand] private void SonSatislar() => Git<IadeViewModel>();
    [RelayCommand] private void GunSonu() => Git<GunSonuViewModel>();
    [RelayCommand] private void AraKasa() => HareketAc(NakitHareketTuru.AraKasa);
    [RelayCommand] private void NakitGirisi() => HareketAc(NakitHareketTuru.Giris);
    [RelayCommand] private void NakitCikisi() => HareketAc(NakitHareketTuru.Cikis);
    [RelayCommand] private void PinDegistir() => Git<PinDegistirViewModel>();
    [RelayCommand] private void RaporlaraGit() => Git<RaporViewModel>();
    [RelayCommand] private void UrunlereGit() => Git<UrunYonetimViewModel>();
    [RelayCommand] private void EkstralaraGit() => Git<EkstraYonetimViewModel>();

    [RelayCommand] private void UrunKategorilerineGit() => Git<UrunKategoriViewModel>();
    [RelayCommand] private void HammaddelereGit() => Git<HammaddeViewModel>();

    [RelayCommand] private void HammaddeKategorilerineGit() => Git<HammaddeKategoriViewModel>();

    [RelayCommand] private void MusteriUygulamasinaGit() => AyarAc("MusteriUygulamasi");

    [RelayCommand] private void BossPaneleGit() => AyarAc("BossPaneli");
    [RelayCommand] private void StogaGit() => Git<StokViewModel>();
    [RelayCommand] private void KullanicilaraGit() => AyarAc("Kullanicilar");
    [RelayCommand] private void AyarlaraGit() => AyarAc("Genel");
    [RelayCommand] private void BildirimlereGit() => Git<BildirimViewModel>();

    public void Git<T>() where T : EkranModeli
    {
        // Throws if the screen type is not registered or resolves to another type.
        if (_saglayici.GetService(typeof(T)) is not T ekran)
            throw new InvalidOperationException($"{typeof(T).Name} kayıtlı değil.");
        Goster(ekran);
    }

    private void Goster(EkranModeli ekran, bool yukle = true)
    {
        // Yetkisiz ekrana (açık menüden, eski düğmeden vb.) geçiş — hiç açılmasın.
        if (_oturum.Kullanici is not null && !EkranaYetkili(ekran))
        {
            // Without a logged-in user this check is skipped, so the setup, login and lock screens
            // stay reachable.
            System.Windows.MessageBox.Show(
                "Bu ekran için yetkiniz yok. Patron hesabından yetki isteyin.",
                "Kanso POS", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }
        // Sales and table screens always use the sales bar, even for managers.
        var masaCalisanEkran = ekran is SatisViewModel or MasalarViewModel;
        var kurulumEkran = ekran is KurulumViewModel or GirisViewModel or KilitViewModel;
        // Setup, login and lock screens hide the bar. A manager on any other non-sales screen gets
        // the main bar. Everything else, including a manager on the sales screen, gets the sales
        // bar.
        Ust = kurulumEkran ? UstMod.Gizli : _oturum.YoneticiMi && !masaCalisanEkran ? UstMod.Ana : UstMod.Satis;
        // A sales screen with no active table counts as self-service; with a table, or on the
        // tables screen, the Masa tab is selected.
        AktifSekme = ekran is SatisViewModel ? (_oturum.AktifMasaId is null ? "Self" : "Masa")
            : ekran is MasalarViewModel ? "Masa"
            : "";
        // Ana üst barda hangi sekmenin seçili görüneceği.
        AnaSekme = ekran switch
        {
            SatisViewModel when _oturum.AktifMasaId is null => "Kasa",
            SatisViewModel => "Masa",
            MasalarViewModel => "Masa",
            IadeViewModel => "Satislar",
            UrunYonetimViewModel => "Urunler",
            RaporViewModel => "Raporlar",
            OzetViewModel => "Ozet",
            _ => "",
        };
        MenuAcik = false;
        KasaIslemleriAcik = false;
        // Every navigation closes the menu, the cash panel and the waste overlay, so no overlay is
        // left over a new screen.
        ZaiyatGiris = null;
        // Siparişler ekranına geçilince bekleyen iptaller görüldü sayılır.
        if (ekran is OnlineSiparislerViewModel && YeniIptalSayisi > 0)
        {
            // Opening the orders screen marks cancellations seen without awaiting; the method
            // zeroes the counter even if marking fails.
            var subeId = _oturum.SubeId;
            _ = IptalleriGorulduYapAsync(subeId);
        }

        // The management panel opens only for managers on the main bar.
        YonetimAcik = _oturum.YoneticiMi && Ust == UstMod.Ana;
        // Screens without IYonetimEkrani leave no management item highlighted.
        AktifYonetim = (ekran as IYonetimEkrani)?.YonetimAnahtari ?? "";
        OnPropertyChanged(nameof(YoneticiMi));
        // Assigned after the top bar state, so the bar already matches when the view reacts to the
        // new screen.
        Mevcut = ekran;
        UstuYenile();
        // Loading is not awaited; only screens that implement IYuklenebilir load, and only when
        // yukle is true.
        if (yukle && ekran is IYuklenebilir yuklenebilir)
            _ = yuklenebilir.YukleAsync(); // hata ekranda gösterilmek üzere yakalanır
    }

    /// <summary>
    /// Re-raises every user-, shift- and permission-dependent property, because these are computed
    /// and the session changes them without notifying.
    /// </summary>
    public void UstuYenile()
    {
        OnPropertyChanged(nameof(KullaniciMetni));
        OnPropertyChanged(nameof(VardiyaMetni));
        OnPropertyChanged(nameof(MasaliServisAcik));
        OnPropertyChanged(nameof(VardiyaAcikMi));
        // Vardiya/oturum değişimi rol yetkilerini de değiştirebilir — butonlar anında tazelensin.
        foreach (var yardimci in YetkiOzellikleri)
            OnPropertyChanged(yardimci);
        // Refreshes the clock now instead of waiting up to 20 s for the next tick.
        SaatMetni = DateTime.Now.ToString("HH:mm");
    }

    public async Task VardiyaDurumunuTazeleAsync()
    {
        try
        {
            var acik = await _islemci.Calistir((VardiyaServisi s) => s.AcikVardiyaAsync(_oturum.SubeId));
            // A null result means no open shift, which clears VardiyaAcilis and makes VardiyaMetni
            // read "Vardiya kapalı".
            _oturum.VardiyaAcilis = acik?.AcilisZamani;
        }
        catch { /* ana ekran erişilebilir kalır; ekranın kendi yükleyicisi hata gösterir */ }
        // Runs even after a failed query, so the bar reflects whatever session state is current.
        UstuYenile();
    }

    /// <summary>
    /// The shift is refreshed before the screen is chosen, because the choice below reads
    /// VardiyaAcik.
    /// </summary>
    public async Task AcilisaGitAsync()
    {
        await VardiyaDurumunuTazeleAsync();
        await KullaniciTemasiniUygulaAsync();
        _oturum.MasaBaglaminiTemizle();
        // Managers go to the summary whatever the shift state; others go to sales only with an
        // open shift.
        if (_oturum.YoneticiMi)
        {
            Git<OzetViewModel>();
        }
        else if (_oturum.VardiyaAcik)
        {
            Git<SatisViewModel>();
        }
        else
        {
            Git<VardiyaAcViewModel>(); // masa seçimi vardiya açıldıktan sonra
        }
    }

    /// <summary>
    /// The sync wrapper starts navigation without awaiting, for use as a plain command target.
    /// </summary>
    public void AcilisaGit() => _ = AcilisaGitAsync();

    // Siparişler ekranı açıkken gelen iptalleri «görüldü» sayılmalı, sayaçta kalmamalı.
    private async Task<int> IptalleriGorulduYapAsync(Guid subeId)
    {
        // Marking errors are ignored, and the counter is zeroed regardless. The 0 return lets
        // OnlineSorAsync use it inside an expression.
        try { await _islemci.Yurut((OnlineSiparisServisi s) => s.IptalleriGorulduIsaretleAsync(subeId)); }
        catch { }
        YeniIptalSayisi = 0;
        return 0;
    }

    private bool VardiyaHazir()
    {
        // Returns false after redirecting to the shift-open screen, so callers just return.
        if (_oturum.VardiyaAcik) return true;
        Git<VardiyaAcViewModel>();
        return false;
    }

    private void HareketAc(NakitHareketTuru tur)
    {
        // The suggested movement type is stored on the session before navigating, where the cash
        // movement screen can read it.
        _oturum.OnerilenHareket = tur;
        Git<KasaHareketViewModel>();
    }

    /// <summary>Ekranın, oturumdaki kullanıcının yetkileriyle açılıp açılamayacağı.</summary>
    private bool EkranaYetkili(EkranModeli ekran)
    {
        // The first matching type decides. Any screen not listed, such as sales, summary or
        // notifications, is allowed.
        if (ekran is RaporViewModel) return RaporYetkisi;
        if (ekran is StokViewModel) return StokEkraniYetkisi;
        if (ekran is FaturaViewModel or HammaddeViewModel or HammaddeKategoriViewModel) return StokYonetYetkisi;
        if (ekran is UrunYonetimViewModel or UrunKategoriViewModel or EkstraYonetimViewModel) return UrunYetkisi;
        if (ekran is OnlineSiparislerViewModel or KuryeViewModel) return OnlineYetkisi;
        if (ekran is SadakatYonetimViewModel) return MusteriYetkisi;
        if (ekran is ZaiyatListeViewModel or ZaiyatSebepViewModel) return ZaiyatYetkili;
        if (ekran is AyarMerkeziViewModel) return AyarEkraniYetkisi;
        if (ekran is KasaHareketViewModel) return KasaIslemYetkisi;
        if (ekran is GunSonuViewModel) return GunSonuYetkisi;
        return true;
    }

    public bool UstGorunur => Ust != UstMod.Gizli;
    public bool UstAna => Ust == UstMod.Ana;
    public bool UstSatis => Ust == UstMod.Satis;

    public bool KoyuTemaMi => TemaYoneticisi.KoyuMu;

    /// <summary>
    /// Empty with no user; otherwise the name plus "Patron" or the role name from RolAdlari.
    /// </summary>
    public string KullaniciMetni =>
        _oturum.Kullanici is null ? "" : $"{_oturum.Kullanici.Ad} ({(_oturum.Kullanici.Patron ? "Patron" : RolAdlari.Ad(_oturum.Kullanici.Rol))})";
    public string VardiyaMetni =>
        _oturum.VardiyaAcilis is { } acilis ? $"Vardiya açık · {acilis.LocalDateTime:HH:mm}" : "Vardiya kapalı";
    public bool MasaliServisAcik => _oturum.Moduller.MasaliServis;
    public bool VardiyaAcikMi => _oturum.VardiyaAcik;
    public bool YoneticiMi => _oturum.YoneticiMi;
    public bool ZaiyatAcikMi => ZaiyatGiris is not null;
    public bool ZaiyatYetkili => Yetki(Domain.Kimlik.EkranYetkisi.ZaiyatGir);

    /// <summary>
    /// With no user, every permission is false.
    /// </summary>
    public bool Yetki(Domain.Kimlik.EkranYetkisi y) => _oturum.Kullanici?.YetkiliMi(y) == true;
    public bool PatronMu => _oturum.Kullanici?.Patron == true;
    public bool RaporYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.RaporGor);
    /// <summary>
    /// Any one of view, manage or count permission opens the stock screen.
    /// </summary>
    public bool StokEkraniYetkisi =>
        Yetki(Domain.Kimlik.EkranYetkisi.AnlikStokGor) || Yetki(Domain.Kimlik.EkranYetkisi.StokYonet)
        || Yetki(Domain.Kimlik.EkranYetkisi.StokSayim);
    public bool StokYonetYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.StokYonet);
    public bool UrunYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.UrunYonet);
    public bool OnlineYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.OnlineSiparis);
    /// <summary>
    /// Hidden when the integration is inactive or the user lacks online-order permission.
    /// </summary>
    public bool OnlineGorunur => OnlineAcik && OnlineYetkisi;
    public bool MusteriYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.MusteriYonet);
    /// <summary>
    /// Patrons always pass, even without the explicit permissions.
    /// </summary>
    public bool AyarEkraniYetkisi =>
        PatronMu || Yetki(Domain.Kimlik.EkranYetkisi.AyarYonet) || Yetki(Domain.Kimlik.EkranYetkisi.KullaniciYonet);
    public bool KasaIslemYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.KasaIslemleri);
    public bool GunSonuYetkisi => Yetki(Domain.Kimlik.EkranYetkisi.GunSonu);

    // Oturum değiştiğinde tüm Yetki bağlamalarının tazelenmesi için —
    // tüm üst menü/iç ekran geçitleri.
    private static readonly string[] YetkiOzellikleri =
    {
        nameof(ZaiyatYetkili), nameof(PatronMu), nameof(RaporYetkisi),
        nameof(StokEkraniYetkisi), nameof(StokYonetYetkisi), nameof(UrunYetkisi),
        nameof(OnlineYetkisi), nameof(OnlineGorunur), nameof(MusteriYetkisi),
        nameof(AyarEkraniYetkisi), nameof(KasaIslemYetkisi), nameof(GunSonuYetkisi),
        nameof(GuncelleGorunur),
    };
    /// <summary>
    /// MinValue makes the first debounced push force the detail.
    /// </summary>
    private DateTime _sonDetayZorlama = DateTime.MinValue;

    [ObservableProperty] private string _aktifSekme = "";
    [ObservableProperty] private string _anaSekme = "";
    [ObservableProperty] private string _aktifYonetim = "";
    /// <summary>
    /// Set when the object is created, so the clock shows a value before the first 20 s tick.
    /// </summary>
    [ObservableProperty] private string _saatMetni = DateTime.Now.ToString("HH:mm");
}
