/*
 * Builds the card for a chosen product. It resolves the picked size and option, takes the base
 * price from that size or else from the product, and lists the recipe items that apply. Each extra
 * is wrapped in a row, and the rows are grouped by group name. Any change to a row re-runs
 * Hesapla, which rebuilds the total and breakdown text. Ingredient swaps and the ids of selected
 * extras are read from the card when it is confirmed. The confirm and cancel commands hand off to
 * the callbacks given to the constructor.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>
/// Pairs a group name with the extra rows that share it, so the card can list extras under
/// headings.
/// </summary>
public sealed class KartEkstraGrubu
{
    public string Ad { get; }

    public IReadOnlyList<KartEkstraSatiri> Ekstralar { get; }

    public KartEkstraGrubu(string ad, IReadOnlyList<KartEkstraSatiri> ekstralar)
    {
        Ad = ad;
        Ekstralar = ekstralar;
    }
}

public sealed partial class UrunKartiViewModel : ObservableObject
{
    /// <summary>
    /// Receives this card when the confirm command runs.
    /// </summary>
    private readonly Func<UrunKartiViewModel, Task> _onayla;
    private readonly Action _iptal;
    /// <summary>
    /// Starting amount for every total: the resolved size's price, or the product price when no
    /// size matches.
    /// </summary>
    private readonly Para _taban;
    /// <summary>
    /// Each row is subscribed in the constructor, so toggling any row recalculates the texts.
    /// </summary>
    private readonly List<KartEkstraSatiri> _ekstraSatirlari;

    public UrunOzeti Urun { get; }
    public Guid? BoyId { get; }
    public Guid? SecenekId { get; }
    public string Ozet { get; }
    public IReadOnlyList<KartEkstraGrubu> EkstraGruplari { get; }

    [ObservableProperty]
    private bool _receteGorunur;

    public ObservableCollection<KartMalzemeSatiri> Receteler { get; } = new();

    public bool EkstraVar => _ekstraSatirlari.Count > 0;
    public bool ReceteVar => Receteler.Count > 0;

    // Görselin üzerinde gösterilen baş harf.
    public string BasHarf =>
        string.IsNullOrWhiteSpace(Urun.Ad)
            ? "?"
            : Urun.Ad.Trim().Substring(0, 1).ToUpper(CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Depends on ReceteGorunur; OnReceteGorunurChanged raises its notification.
    /// </summary>
    public string ReceteIpucu =>
        ReceteGorunur
            ? "Reçete görünüyor. Kapatmak için görsele tekrar dokun."
            : "Reçeteyi görmek ve malzeme değiştirmek için görsele dokun.";

    [ObservableProperty]
    private string _toplamMetni = "";

    [ObservableProperty]
    private string _detayMetni = "";

    public UrunKartiViewModel(
        UrunOzeti urun,
        Guid? boyId,
        Guid? secenekId,
        IReadOnlyList<EkstraOzeti> ekstralar,
        Func<UrunKartiViewModel, Task> onayla,
        Action iptal)
    {
        Urun = urun;
        BoyId = boyId;
        SecenekId = secenekId;
        _onayla = onayla;
        _iptal = iptal;

        // When no size or option matches the given id, the lookup yields null and the fallbacks
        // below apply.
        var boy = urun.Boylar.FirstOrDefault(b => b.Id == boyId);
        var secenek = urun.Secenekler.FirstOrDefault(s => s.Id == secenekId);
        _taban = boy?.Fiyat ?? urun.Fiyat;

        // Empty names are dropped, so there is no stray separator: option "Acılı" with no size
        // gives "Acılı", and both give "Acılı · Orta".
        Ozet = string.Join(" · ",
            (new[] { secenek?.Ad, boy?.Ad }).Where(x => !string.IsNullOrEmpty(x)));

        // Only the items that Gecerli accepts for this size and option become rows.
        foreach (var kalem in urun.ReceteKalemleri.Where(k => k.Gecerli(boyId, secenekId)))
            Receteler.Add(new KartMalzemeSatiri(kalem));

        _ekstraSatirlari = ekstralar.Select(e => new KartEkstraSatiri(e)).ToList();
        // Any property change on a row triggers a full recalculation, not only a change of Secili.
        foreach (var satir in _ekstraSatirlari)
            satir.PropertyChanged += (_, _) => Hesapla();

        // GroupBy keeps groups, and rows within each group, in their first-appearance order.
        EkstraGruplari = _ekstraSatirlari
            .GroupBy(e => e.Ekstra.GrupAdi)
            .Select(g => new KartEkstraGrubu(g.Key, g.ToList()))
            .ToList();

        // Reçetede değiştirilebilir malzeme varsa bunu açık göster.
        ReceteGorunur = Receteler.Any(r => r.AlternatifVar);
        // Runs last, after the base price and rows exist, so the texts are filled before the first
        // display.
        Hesapla();
    }

    partial void OnReceteGorunurChanged(bool value) => OnPropertyChanged(nameof(ReceteIpucu));

    /// <summary>
    /// Example: base 50 with Peynir 10 and Sos 5 selected gives a total of 65, and a detail of
    /// "&lt;product&gt; 50 + Peynir 10 + Sos 5", in Para's text form.
    /// </summary>
    private void Hesapla()
    {
        var secilenler = _ekstraSatirlari.Where(e => e.Secili).ToList();
        var toplam = secilenler.Aggregate(_taban, (t, e) => t + e.Ekstra.Fiyat);
        ToplamMetni = toplam.ToString();

        var parcalar = new List<string> { $"{Urun.Ad} {_taban}" };
        parcalar.AddRange(secilenler.Select(e => $"{e.Ekstra.Ad} {e.Ekstra.Fiyat}"));
        DetayMetni = string.Join(" + ", parcalar);
    }

    // Reçetede malzeme değiştirdiyse ürün kaydolurken bu eşleştirilir.
    public IReadOnlyDictionary<Guid, Guid> MalzemeDegisimleri =>
        Receteler
            .Where(r => r.SeciliKutu is { Id: not null })
            .ToDictionary(r => r.Kalem.KalemId, r => r.SeciliKutu!.Id!.Value);

    /// <summary>
    /// Recomputed on each read, listing the selected extras in row order.
    /// </summary>
    public IReadOnlyCollection<Guid> EkstraIdleri =>
        _ekstraSatirlari.Where(e => e.Secili).Select(e => e.Ekstra.Id).ToList();

    /// <summary>
    /// Flipping this also refreshes ReceteIpucu through OnReceteGorunurChanged.
    /// </summary>
    [RelayCommand]
    private void ReceteAcKapat() => ReceteGorunur = !ReceteGorunur;

    [RelayCommand]
    private void MalzemeSec(MalzemeSecimKutusu kutu)
    {
        // A box that belongs to no recipe row leaves everything unchanged.
        var satir = Receteler.FirstOrDefault(r => r.Secenekler.Contains(kutu));
        if (satir is null) return;

        // Keeps exactly one box selected per row, matched by reference rather than by value.
        foreach (var secenek in satir.Secenekler)
            secenek.Secili = ReferenceEquals(secenek, kutu);

        // Listede bir satırın değişmesini WPF anlasın diye satır yeniden konur.
        var dizin = Receteler.IndexOf(satir);
        Receteler[dizin] = satir;
    }

    [RelayCommand]
    private void EkstraDegistir(KartEkstraSatiri satir)
    {
        // The resulting PropertyChanged reaches the constructor's handler, which runs Hesapla.
        satir.Secili = !satir.Secili;
    }

    /// <summary>
    /// Passes the whole card, so the callback can read EkstraIdleri and MalzemeDegisimleri.
    /// </summary>
    [RelayCommand]
    private Task OnaylaAsync() => _onayla(this);

    [RelayCommand]
    private void Iptal() => _iptal();
}
