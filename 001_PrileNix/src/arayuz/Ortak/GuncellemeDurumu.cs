using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.Ortak;

/// <summary>
/// Programın güncelleme durumu (tek örnek): arka planda bir kez denetler, yeni sürüm varsa indirir;
/// indirilen kurulum hazır olunca <see cref="Hazir"/> olur ve <see cref="SimdiKur"/> kurulumu başlatıp programı kapatır.
/// </summary>
public sealed partial class GuncellemeDurumu : ObservableObject
{
    public static GuncellemeDurumu Ornek { get; } = new();

    private GuncellemeDurumu() { }

    private bool _basladi;
    private string? _kurulumDosyasi;

    public string MevcutSurum => Guncelleme.MevcutMetin;

    [ObservableProperty] private bool _hazir;
    [ObservableProperty] private bool _denetleniyor;
    [ObservableProperty] private string _durumMetni = "";
    [ObservableProperty] private string? _yeniSurum;
    [ObservableProperty] private string? _notlar;

    /// <summary>Açılışta bir kez, arka planda denetler.</summary>
    public void Baslat()
    {
        if (_basladi) return;
        _basladi = true;
        _ = DenetleAsync(acikca: false);
    }

    /// <summary>Sunucudaki sürümü denetler, yenisi varsa indirir. acikca: kullanıcı istedi; hata da yazılır.</summary>
    public async Task DenetleAsync(bool acikca)
    {
        if (Denetleniyor) return;
        if (Hazir)
        {
            DurumMetni = $"Sürüm {YeniSurum} kurulmaya hazır.";
            return;
        }
        Denetleniyor = true;
        DurumMetni = "Güncelleme denetleniyor…";
        try
        {
            var bilgi = await Guncelleme.DenetleAsync();
            if (bilgi is null)
            {
                DurumMetni = "Yeni sürüm bulunamadı.";
                return;
            }
            YeniSurum = bilgi.Surum;
            Notlar = bilgi.Notlar;
            DurumMetni = $"Yeni sürüm {bilgi.Surum} indiriliyor…";
            _kurulumDosyasi = await Guncelleme.IndirAsync(bilgi);
            DurumMetni = $"Sürüm {bilgi.Surum} kurulmaya hazır.";
            Hazir = true;
        }
        catch (Exception ex)
        {
            DurumMetni = acikca ? "Güncelleme indirilemedi: " + ex.Message : "";
        }
        finally
        {
            Denetleniyor = false;
        }
    }

    /// <summary>İndirilen kurulumu başlatır ve programı kapatır.</summary>
    public void SimdiKur()
    {
        if (!Hazir || _kurulumDosyasi is null) return;
        try
        {
            Guncelleme.KurulumuBaslat(_kurulumDosyasi);
        }
        catch (Exception ex)
        {
            DurumMetni = "Kurulum başlatılamadı: " + ex.Message;
            return;
        }
        System.Windows.Application.Current?.Shutdown();
    }
}
