/*
 * Backup screen model that works entirely through the backup service, reached via IIslemci.
 * YukleAsync reads the settings and status, builds a status line and refills the backup list;
 * every command that changes data calls it again afterwards. Restoring takes two steps:
 * GeriYuklemeIste only stores the chosen backup in OnayBekleyen to show a confirmation card, and
 * GeriYuklemeOnaylaAsync performs the restore and sets YenidenBaslatGerekli. Several commands read
 * Hata after GuvenliCalistirAsync returns to decide whether to continue.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

// Yönetim ekranı yedeği: otomatik yedek ayarları, elle yedek alma, listeleme,
// geri yükleme (güvenlik yedeği alındıktan sonra, sonraki açılışta) ve yedek klasörünü açma.
public sealed partial class YedekViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;

    public string YonetimAnahtari => "Yedek";

    public ObservableCollection<YedekDosyasi> Yedekler { get; } = [];

    [ObservableProperty] private bool _aktif = true;
    [ObservableProperty] private string _klasor = "";
    /// <summary>
    /// Kept as text so any typed input can be bound; it is parsed only in KaydetAsync.
    /// </summary>
    [ObservableProperty] private string _sakla = "14";
    [ObservableProperty] private string _bilgi = "";

    // Etkin yedek klasörü ve bunun varsayılan klasör olup olmadığı.
    [ObservableProperty] private string _etkinKlasor = "";
    [ObservableProperty] private bool _varsayilanKlasor;
    // Son yedekleme hatası ve son başarılı yedek burada gösterilir.
    [ObservableProperty] private string _sonDurumMetni = "";
    // Geri yüklemeden sonra programın yeniden başlatılması gerektiğini gösterir.
    [ObservableProperty] private bool _yenidenBaslatGerekli;

    [ObservableProperty] private bool _gelismisAcik;
    // Onay: kasiyer listeden "Geri Yükle"ye basınca seçili yedek burada tutulur, onay kartı açılır.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnayVar))]
    private YedekDosyasi? _onayBekleyen;
    public bool OnayVar => OnayBekleyen is not null;

    public YedekViewModel(IIslemci islemci) => _islemci = islemci;

    /// <summary>
    /// Computed from the collection, so it does not update by itself; YukleAsync raises it after
    /// refilling the list.
    /// </summary>
    public bool YedekYok => Yedekler.Count == 0;

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        YedekDurumu durum = await _islemci.Calistir<YedekServisi, YedekDurumu>(
            s => s.DurumAsync());
        Aktif = durum.Ayar.Aktif;
        Klasor = durum.Ayar.Klasor;
        Sakla = durum.Ayar.Sakla.ToString();
        EtkinKlasor = durum.EtkinKlasor;
        VarsayilanKlasor = durum.VarsayilanKlasor;
        // If there is no error and no success, the line reads "Henüz yedek alınmadı."; if both are
        // set, the error comes first and the last successful backup follows in parentheses.
        SonDurumMetni = durum.SonHata is null
            ? durum.SonBasari is null ? "Henüz yedek alınmadı." : $"Son yedek: {durum.SonBasari}"
            : $"Son yedek alınamadı: {durum.SonHata}"
              + (durum.SonBasari is null ? "" : $" (en son başarılı yedek: {durum.SonBasari})");

        IReadOnlyList<YedekDosyasi> yedekler = await _islemci.Calistir<YedekServisi,
            IReadOnlyList<YedekDosyasi>>(s => s.ListeAsync());
        // The same collection instance is cleared and refilled, so bindings to Yedekler stay
        // attached.
        Yedekler.Clear();
        foreach (YedekDosyasi y in yedekler)
        {
            Yedekler.Add(y);
        }
        OnPropertyChanged(nameof(YedekYok));
    });

    [RelayCommand]
    private async Task KaydetAsync()
    {
        // Unparsable input sets Hata directly and stops before any service call.
        if (!int.TryParse(Sakla, out int sakla))
        {
            Hata = "Saklanacak yedek sayısını sayı olarak yazın.";
            return;
        }
        // Values are copied before the await so the service receives the settings as they were
        // when the command ran.
        bool aktif = Aktif;
        string klasor = Klasor;
        await GuvenliCalistirAsync(() => _islemci.Yurut<YedekServisi>(
            s => s.KaydetAsync(aktif, klasor, sakla)));
        // After a failed save the list is not reloaded and no success message is shown.
        if (Hata is not null)
        {
            return;
        }
        await YukleAsync();
        Bilgi = "Yedekleme ayarları kaydedildi.";
    }

    [RelayCommand]
    private async Task SimdiYedekAlAsync()
    {
        Bilgi = "";
        await GuvenliCalistirAsync(async () =>
        {
            YedekDosyasi dosya = await _islemci.Calistir<YedekServisi, YedekDosyasi>(
                s => s.YedekAlAsync("elle"));
            Bilgi = $"Yedek alındı ({dosya.BoyutMetni}).";
        });
        // The list is reloaded even when the backup failed; if Hata is set afterwards, the success
        // text is cleared.
        await YukleAsync();
        if (Hata is not null)
        {
            Bilgi = "";
        }
    }

    // Yedek klasörünü işletim sisteminde açar (ör. bilgisayar kaybolmadan önce kasiyere
    // "şu klasörde: flash belleğe/başka bilgisayara kopyala" diye göstermek için).
    [RelayCommand]
    private void KlasoruAc()
    {
        try
        {
            // The folder is created first so Explorer always has an existing path; the quotes keep
            // paths with spaces intact.
            Directory.CreateDirectory(EtkinKlasor);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"\"{EtkinKlasor}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            Hata = "Klasör açılamadı: " + ex.Message;
        }
    }

    [RelayCommand]
    private void GeriYuklemeIste(YedekDosyasi? y)
    {
        if (y is null)
        {
            return;
        }
        // Older messages are cleared so only the confirmation card is visible.
        Hata = null;
        Bilgi = "";
        OnayBekleyen = y;
    }

    [RelayCommand]
    private void Vazgec() => OnayBekleyen = null;

    [RelayCommand]
    private async Task GeriYuklemeOnaylaAsync()
    {
        YedekDosyasi? y = OnayBekleyen;
        // A null here means no confirmation is pending, so the command does nothing.
        if (y is null)
        {
            return;
        }
        await GuvenliCalistirAsync(() => _islemci.Yurut<YedekServisi>(
            s => s.GeriYukleAsync(y.Yol)));
        // The confirmation card closes whether the restore succeeded or failed.
        OnayBekleyen = null;
        if (Hata is not null)
        {
            return;
        }
        YenidenBaslatGerekli = true;
        Bilgi = "Yedek geri yüklenmeye hazır. Programı yeniden başlatınca uygulanır; şimdiki hâlin yedeği de ayrıca alındı.";
        await YukleAsync();
    }

    // Geri yüklenen yedeğin uygulanması için programı yeniden başlatır.
    // Otomatik açılamazsa elle açma yönergesi bırakılır.
    [RelayCommand]
    private void YenidenBaslat()
    {
        try
        {
            string? yol = Environment.ProcessPath;
            // Without a process path the program only shuts down and is not relaunched.
            if (!string.IsNullOrEmpty(yol))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(yol)
                { UseShellExecute = true });
            }
            // Shutdown runs only after the new process has started; if starting it throws, this
            // line is skipped and the program stays open with the error message.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Hata = "Program otomatik açılamadı. Kapatıp elle yeniden açın: " + ex.Message;
        }
    }
}
