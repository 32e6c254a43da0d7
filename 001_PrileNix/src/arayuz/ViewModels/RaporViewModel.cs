/*
 * Builds reports for the range from Baslangic to Bitis, which by default runs from the first day
 * of the current month to today, and reloads whenever either date changes. YukleAsync fetches a
 * RaporOzeti and the list of closed days, formats the totals, and fills the product, staff and day
 * tables. It also turns the payments into proportional slices and the hourly points into
 * coordinates for a fixed 640 by 200 chart. Reprinting a day fetches its detail and passes it to
 * GunSonuYazdirma.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Seçilen dönemin ayrıntılı raporları (ciro, ürün, personel) ve kapanmış günler; gün sonu yeniden yazdırılır.</summary>
public sealed partial class RaporViewModel(IIslemci islemci, Oturum oturum) : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private const double GrafikGenislik = 640d;
    private const double GrafikYukseklik = 200d;
    /// <summary>
    /// Used only for the percentage text, so 12.5 is shown as "12,5%".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Slice colours are reused cyclically, so the seventh payment type gets the first colour
    /// again.
    /// </summary>
    private static readonly string[] Renkler = ["#22C55E", "#0EA5E9", "#F59E0B", "#A855F7", "#EC4899", "#94A3B8"];

    private readonly IIslemci _islemci = islemci;
    private readonly Oturum _oturum = oturum;

    public string YonetimAnahtari => "Rapor";
    public double GrafikW => GrafikGenislik;
    public double GrafikH => GrafikYukseklik;

    /// <summary>Maliyet ve kâr yalnız kâr/maliyet yetkisiyle görünür.</summary>
    public bool KarGorunur => _oturum.Kullanici?.YetkiliMi(EkranYetkisi.KarMaliyetGor) ?? false;

    /// <summary>
    /// Each date's change handler calls YukleAsync, so setting both dates starts two loads.
    /// </summary>
    [ObservableProperty] private DateTime? _baslangic = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _bitis = DateTime.Today;
    [ObservableProperty] private string _ciroMetni = "";
    [ObservableProperty] private string _adisyonMetni = "";
    [ObservableProperty] private string _maliyetMetni = "";
    [ObservableProperty] private string _karMetni = "";
    [ObservableProperty] private PointCollection _cizgi = [];
    [ObservableProperty] private string _bilgi = "";

    public ObservableCollection<OdemeParcasi> OdemeParcalari { get; } = [];
    public ObservableCollection<EksenCizgisi> EksenCizgileri { get; } = [];
    public ObservableCollection<EksenEtiketi> EksenEtiketleri { get; } = [];
    public ObservableCollection<RaporSatiri> Urunler { get; } = [];
    public ObservableCollection<RaporSatiri> Personel { get; } = [];
    public ObservableCollection<GunSonuOzeti> GunSonlari { get; } = [];

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var subeId = _oturum.SubeId;
        // A cleared date (null) counts as today.
        var bas = DateOnly.FromDateTime(Baslangic ?? DateTime.Today);
        var bit = DateOnly.FromDateTime(Bitis ?? DateTime.Today);
        var r = await _islemci.Calistir<RaporServisi, RaporOzeti>(s => s.OzetAsync(subeId, bas, bit));
        var gunler = await _islemci.Calistir<GunSonuArsivServisi, IReadOnlyList<GunSonuOzeti>>(s => s.ListeAsync(subeId, bas, bit));

        CiroMetni = r.NetCiro.ToString();
        AdisyonMetni = $"{r.AdisyonSayisi} adisyon · ortalama {r.OrtalamaAdisyon}";
        MaliyetMetni = r.Maliyet.ToString();
        KarMetni = r.Kar.ToString();
        Doldur(Urunler, r.Urunler);
        Doldur(Personel, r.Personel);
        Doldur(GunSonlari, gunler);
        OdemeleriDoldur(r.Odemeler);
        Ciz(r.SaatNoktalari);
    });

    /// <summary>
    /// The reload started by a date change is not awaited.
    /// </summary>
    partial void OnBaslangicChanged(DateTime? value) => _ = YukleAsync();
    partial void OnBitisChanged(DateTime? value) => _ = YukleAsync();

    private static void Doldur<T>(ObservableCollection<T> hedef, IEnumerable<T> kaynak)
    {
        hedef.Clear();
        foreach (var x in kaynak) hedef.Add(x);
    }

    private void OdemeleriDoldur(IReadOnlyList<OdemeDilimi> odemeler)
    {
        // Each slice's share is its amount divided by the sum. For example, amounts of 300 and 100
        // give 0.75 and 0.25, shown as "75%" and "25%". A total of zero or less gives 0 for every
        // slice.
        var toplam = odemeler.Sum(o => o.Tutar.Tutar);
        OdemeParcalari.Clear();
        for (var i = 0; i < odemeler.Count; i++)
        {
            var oran = toplam <= 0 ? 0 : (double)(odemeler[i].Tutar.Tutar / toplam);
            // BrushConverter turns each hex string into a Brush, and a new converter is created
            // for every slice.
            var renk = (Brush)new BrushConverter().ConvertFromString(Renkler[i % Renkler.Length])!;
            OdemeParcalari.Add(new OdemeParcasi(odemeler[i].Ad, odemeler[i].Tutar.ToString(),
                (oran * 100).ToString("0.#", Tr) + "%", renk, oran));
        }
    }

    // Saatlik ciro çizgisi: dört aralıklı yatay eksen çizgileri ve üç saatte bir saat etiketi.
    private void Ciz(IReadOnlyList<ZamanNoktasi> noktalar)
    {
        // The peak hourly revenue, kept at least 1 so the divisions below never divide by zero.
        var enCok = Math.Max(noktalar.Max(n => (double)n.Ciro.Tutar), 1);
        // Y flips the axis so the peak lands at 0 (the top) and zero lands at 200. X spreads hours
        // 0 to 23 across the width, so hour 12 maps to 12/23 × 640 ≈ 333.9.
        double Y(double deger) => GrafikYukseklik - deger / enCok * GrafikYukseklik;
        double X(int saat) => saat / 23d * GrafikGenislik;

        Cizgi = [.. noktalar.Select(n => new Point(X(n.Saat), Y((double)n.Ciro.Tutar)))];
        EksenCizgileri.Clear();
        for (var i = 0; i <= 4; i++)
        {
            // Five grid lines at 0, ¼, ½, ¾ and the full peak. With a peak of 1000 the labels read
            // 0, 250, 500, 750 and 1000 through Para.TL, with the label 16 units above its line.
            var deger = enCok * i / 4;
            EksenCizgileri.Add(new EksenCizgisi(Y(deger), Y(deger) - 16, Para.TL(Math.Round((decimal)deger)).ToString()));
        }
        EksenEtiketleri.Clear();
        // Eight hour labels, from 00:00 to 21:00 in three-hour steps.
        for (var saat = 0; saat < 24; saat += 3)
            EksenEtiketleri.Add(new EksenEtiketi(X(saat), $"{saat:00}:00"));
    }

    [RelayCommand]
    private Task YazdirAsync(GunSonuOzeti gun) => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var subeId = _oturum.SubeId;
        var detay = await _islemci.Calistir<GunSonuArsivServisi, GunSonuDetayi>(s => s.DetayAsync(subeId, gun.VardiyaId));
        await GunSonuYazdirma.AcAsync(_islemci, subeId, detay);
        // KapanisZamani is formatted in local time.
        Bilgi = $"{gun.KapanisZamani.LocalDateTime:dd.MM.yyyy} gün sonu raporu yazıcıya gönderildi.";
    });
}
