/*
 * Fetches a report summary for the session's branch over a date range chosen by period name, then
 * builds display text, donut slices for payments, a 24-point hourly line and area, and top-five
 * bar rows for categories and products. YenileAsync stores the report in _rapor and then runs the
 * donut, chart and table builders in turn. Changing the period fetches again, while changing the
 * measure only rebuilds the chart and tables from the stored _rapor. The measure string in
 * SeciliOlcu picks the numeric field used by Deger, SatirDegeri and Metin, so those switches must
 * match the strings in Olculer.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Seçilen dönem için satış, ödeme, saatlik ve stok özetini gösterir.</summary>
public sealed partial class OzetViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    public string YonetimAnahtari => "Ozet";
    public string Baslik => "Özet";
    public string[] Donemler { get; } = ["Bugün", "Dün", "Bu hafta", "Bu ay", "Bu yıl"];
    /// <summary>
    /// The cost and profit options are listed only when KarGorunur is true, and the property is
    /// re-evaluated on every read.
    /// </summary>
    public string[] Olculer => KarGorunur
        ? ["Ciroya göre", "Adete göre", "Maliyete göre", "Kâra göre"]
        : ["Ciroya göre", "Adete göre"];

    public ObservableCollection<DonutDilimi> Dilimler { get; } = [];
    public ObservableCollection<OzetSatiri> Kategoriler { get; } = [];
    public ObservableCollection<OzetSatiri> Urunler { get; } = [];
    public ObservableCollection<string> SaatEtiketleri { get; } = [];

    /// <summary>Grafik alanının sabit ölçüleri.</summary>
    public double GrafikW => GrafikGenislik;
    public double GrafikH => GrafikYukseklik;

    /// <summary>
    /// The value must match a case in Aralik, and any unmatched string falls back to today alone.
    /// </summary>
    [ObservableProperty] private string _seciliDonem = "Bugün";
    [ObservableProperty] private string _seciliOlcu = "Ciroya göre";
    [ObservableProperty] private string _aralikMetni = "";

    [ObservableProperty] private string _ciroMetni = "0,00 ₺";
    [ObservableProperty] private string _ciroAlt = "";
    [ObservableProperty] private string _karMetni = "0,00 ₺";
    [ObservableProperty] private string _maliyetMetni = "0,00 ₺";
    [ObservableProperty] private string _kritikMetni = "0";
    [ObservableProperty] private string _kritikAlt = "";

    [ObservableProperty] private PointCollection _cizgi = new();
    [ObservableProperty] private PointCollection _alan = new();
    [ObservableProperty] private string _enCokMetni = "";
    [ObservableProperty] private string _enAzMetni = "";
    [ObservableProperty] private string _odemeBos = "";
    [ObservableProperty] private string _cizgiBos = "";
    [ObservableProperty] private string _vardiyaMetni = "";

    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;
    private RaporOzeti? _rapor;
    /// <summary>
    /// The hourly chart maps x onto 0–640 and y inside the 200-unit height, and GrafikW/GrafikH
    /// expose these sizes to the view.
    /// </summary>
    private const double GrafikGenislik = 640d;
    private const double GrafikYukseklik = 200d;
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly string[] Renkler = ["#22C55E", "#0EA5E9", "#F59E0B", "#A855F7", "#EC4899", "#94A3B8"];

    /// <summary>Kâr ve maliyet metrikleri yalnız kâr/maliyet yetkisi olan kullanıcılara görünür.</summary>
    public bool KarGorunur => _oturum.Kullanici?.YetkiliMi(PrileNix.Domain.Kimlik.EkranYetkisi.KarMaliyetGor) ?? false;

    public OzetViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    { _islemci = islemci; _oturum = oturum; _ekran = ekran; }

    public Task YukleAsync() => GuvenliCalistirAsync(YenileAsync);

    /// <summary>
    /// Both ends are inclusive and every period except "Dün" ends today. Weeks start on Monday:
    /// Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3) gives 2 days back.
    /// </summary>
    private (DateOnly Bas, DateOnly Bit) Aralik()
    {
        var bugun = DateOnly.FromDateTime(DateTime.Today);
        return SeciliDonem switch
        {
            "Dün" => (bugun.AddDays(-1), bugun.AddDays(-1)),
            "Bu hafta" => (bugun.AddDays(-(((int)bugun.DayOfWeek + 6) % 7)), bugun),
            "Bu ay" => (new DateOnly(bugun.Year, bugun.Month, 1), bugun),
            "Bu yıl" => (new DateOnly(bugun.Year, 1, 1), bugun),
            _ => (bugun, bugun),
        };
    }

    private async Task YenileAsync()
    {
        var (bas, bit) = Aralik();
        // The awaited call comes before any display property is set, so if it throws, none of the
        // figures below are changed.
        _rapor = await _islemci.Calistir<RaporServisi, RaporOzeti>(
            s => s.OzetAsync(_oturum.SubeId, bas, bit));
        // A single day shows a long Turkish date, and a longer span shows a dotted range.
        AralikMetni = bas == bit ? bas.ToString("dd MMMM yyyy", Tr) : $"{bas:dd.MM.yyyy} – {bit:dd.MM.yyyy}";
        VardiyaMetni = _oturum.VardiyaAcilis is { } a
            ? $"Vardiya açık · {a.LocalDateTime:HH:mm}" : "Vardiya kapalı";

        var r = _rapor;
        CiroMetni = r.NetCiro.ToString();
        CiroAlt = $"{r.AdisyonSayisi} adisyon · ortalama {r.OrtalamaAdisyon}";
        KarMetni = r.Kar.ToString();
        MaliyetMetni = r.Maliyet.ToString();
        KritikMetni = r.KritikStokSayisi.ToString();
        KritikAlt = r.KritikStokSayisi == 0 ? "Stoklar yeterli" : "Stok ekranından kontrol edin";

        // Dilimler is cleared here, not in DonutuDoldur, so the donut builder depends on this
        // clear having run first.
        Dilimler.Clear();
        OdemeBos = r.Odemeler.Count == 0 ? "Bu dönemde ödeme yok." : "";
        DonutuDoldur(r);
        Cizdir();
        TablolariDoldur();
    }

    private void DonutuDoldur(RaporOzeti r)
    {
        // If the payments total zero or less, no slices are drawn, which also avoids dividing by
        // zero below.
        var toplam = r.Odemeler.Sum(o => o.Tutar.Tutar);
        if (toplam <= 0) return;
        // At -90 degrees the first slice starts at the top, because screen y grows downward, and
        // slices then proceed clockwise.
        double baslangic = -90;
        for (var i = 0; i < r.Odemeler.Count; i++)
        {
            var o = r.Odemeler[i];
            var oran = (double)(o.Tutar.Tutar / toplam);
            if (oran <= 0) continue;
            // The 359.99 cap keeps a single 100% slice drawable, because an arc whose end point
            // equals its start point renders nothing. The start angle still advances by the
            // uncapped angle.
            var aci = Math.Min(oran * 360, 359.99);
            var g = Yay(90, 66, baslangic, baslangic + aci);
            // Colours are picked by payment index, so they repeat after six payments.
            var brush = (Brush)new BrushConverter().ConvertFromString(Renkler[i % Renkler.Length])!;
            Dilimler.Add(new DonutDilimi(o.Ad, o.Tutar.ToString(), (oran * 100).ToString("0.#", Tr) + "%", brush, g));
            baslangic += oran * 360;
        }
    }

    /// <summary>
    /// m is the centre on both axes and r is the radius, so Yay(90, 66, 0, …) starts at (156, 90).
    /// The large-arc flag is set when the sweep passes 180 degrees, which makes WPF draw the longer
    /// of the two possible arcs. The geometry is frozen before it is returned.
    /// </summary>
    private static Geometry Yay(double m, double r, double baslangic, double bitis)
    {
        Point Nokta(double derece) => new(m + r * Math.Cos(derece * Math.PI / 180),
                                          m + r * Math.Sin(derece * Math.PI / 180));
        var pf = new PathFigure { StartPoint = Nokta(baslangic), IsClosed = false };
        pf.Segments.Add(new ArcSegment(Nokta(bitis), new Size(r, r), 0,
            (bitis - baslangic) > 180, SweepDirection.Clockwise, true));
        var pg = new PathGeometry();
        pg.Figures.Add(pf);
        pg.Freeze();
        return pg;
    }

    /// <summary>
    /// An unknown measure falls back to revenue, and these cases must stay in step with SatirDegeri
    /// and Metin.
    /// </summary>
    private double Deger(ZamanNoktasi n) => SeciliOlcu switch
    {
        "Adete göre" => n.Adet,
        "Maliyete göre" => (double)n.Maliyet.Tutar,
        "Kâra göre" => (double)n.Kar.Tutar,
        _ => (double)n.Ciro.Tutar,
    };

    private string Metin(double deger) => SeciliOlcu == "Adete göre"
        ? deger.ToString("0", Tr) + " adet"
        : PrileNix.Domain.Ortak.Para.TL((decimal)deger).ToString();

    private void Cizdir()
    {
        var noktalar = new PointCollection();
        var dolgu = new PointCollection();
        SaatEtiketleri.Clear();
        // The outputs are reset first, so an early return leaves an empty chart and no labels.
        EnCokMetni = EnAzMetni = ""; CizgiBos = "";

        if (_rapor is null) return;

        var nokta = _rapor.SaatNoktalari;
        var degerler = nokta.Select(Deger).ToList();
        var max = degerler.Count == 0 ? 0 : degerler.Max();

        // The empty message depends on sale counts only, so the chart is blank when no hour has a
        // sale even if cost or profit values are non-zero.
        if (!nokta.Any(n => n.Adet > 0))
        {
            CizgiBos = "Bu dönemde satış yok.";
            Cizgi = noktalar; Alan = dolgu;
            return;
        }

        // min is held at zero or below, so the baseline includes zero and negative profit
        // stretches the range downward. The 1e-9 floor prevents division by zero when every value
        // is equal.
        var min = Math.Min(0, degerler.Min());
        var aralik = Math.Max(max - min, 1e-9);

        // İlk nokta gerçek zemine iner; aksi hâlde alan dolgusu dikdörtgen gibi görünür.
        dolgu.Add(new Point(0, GrafikYukseklik));
        for (var i = 0; i < nokta.Count; i++)
        {
            // x assumes 24 hourly points: i = 0 gives 0 and i = 23 gives 640. For y, the maximum
            // value maps to 200 − 190 − 2 = 8 and min maps to 198.
            var x = (double)i / 23 * GrafikGenislik;
            var y = GrafikYukseklik - (degerler[i] - min) / aralik * (GrafikYukseklik - 10) - 2;
            noktalar.Add(new Point(x, y));
            dolgu.Add(new Point(x, y));
        }
        dolgu.Add(new Point(GrafikGenislik, GrafikYukseklik));

        // This produces eight labels, one every three hours: 00:00, 03:00 … 21:00.
        for (var s = 0; s < 24; s += 3) SaatEtiketleri.Add($"{s:00}:00");

        // Only hours with sales are ranked, and ties go to the earlier hour because LINQ ordering
        // is stable. The end hour wraps, so 23 shows as 23:00–00:00.
        var dolu = nokta.Where(n => n.Adet > 0).ToList();
        var enCok = dolu.OrderByDescending(Deger).First();
        var enAz = dolu.OrderBy(Deger).First();
        EnCokMetni = $"{enCok.Saat:00}:00–{(enCok.Saat + 1) % 24:00}:00 · {Metin(Deger(enCok))}";
        EnAzMetni = $"{enAz.Saat:00}:00–{(enAz.Saat + 1) % 24:00}:00 · {Metin(Deger(enAz))}";
        Cizgi = noktalar;
        Alan = dolgu;
    }

    private double SatirDegeri(RaporSatiri s) => SeciliOlcu switch
    {
        "Adete göre" => s.Adet,
        "Maliyete göre" => (double)s.Maliyet.Tutar,
        "Kâra göre" => (double)s.Kar.Tutar,
        _ => (double)s.Tutar.Tutar,
    };

    private void TablolariDoldur()
    {
        Kategoriler.Clear();
        Urunler.Clear();
        if (_rapor is null) return;
        Doldur(Kategoriler, _rapor.Kategoriler);
        Doldur(Urunler, _rapor.Urunler);
    }

    private void Doldur(ObservableCollection<OzetSatiri> hedef, IReadOnlyList<RaporSatiri> kaynak)
    {
        // Rows are ranked by the current measure and cut to five. Bar width is a percentage of the
        // largest of those five, with negatives clamped to zero. For example, values 200 and 50
        // give 100 and 25. If every value is zero or less, the 1e-9 floor makes every bar 0.
        var ilk = kaynak.OrderByDescending(SatirDegeri).Take(5).ToList();
        var max = ilk.Count == 0 ? 0 : Math.Max(ilk.Max(SatirDegeri), 1e-9);
        foreach (var s in ilk)
            hedef.Add(new OzetSatiri(s.Ad, Metin(SatirDegeri(s)), Math.Max(0, SatirDegeri(s)) / max * 100));
    }

    [RelayCommand] private void DetayaGit() => _ekran.Git<RaporViewModel>();
    [RelayCommand] private void StogaGit() => _ekran.Git<StokViewModel>();

    /// <summary>
    /// The returned task is discarded so the refetch runs without blocking the setter.
    /// </summary>
    partial void OnSeciliDonemChanged(string value) => _ = GuvenliCalistirAsync(YenileAsync);
    /// <summary>
    /// A measure change needs no new data and redraws from the stored report.
    /// </summary>
    partial void OnSeciliOlcuChanged(string value) { Cizdir(); TablolariDoldur(); }
}
