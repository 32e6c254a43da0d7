/*
 * Backs a supplier invoice entry screen. A stock list loaded for the session's branch feeds the
 * line pickers, and each line keeps its quantity and unit price as raw text. Saving turns the
 * non-blank lines into invoice items, checking them in order and stopping at the first bad line.
 * It then submits the items with the header fields through the stock service and returns to the
 * stock screen. Back leaves without saving.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;
using PrileNix.Domain.Ortak;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class FaturaSatirModeli : ObservableObject
{
    [ObservableProperty] private StokOzeti? _stok;
    [ObservableProperty] private string _miktar = "";
    [ObservableProperty] private string _birimFiyat = "";
}

public sealed partial class FaturaViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;
    private readonly EkranYoneticisi _ekran;

    public FaturaViewModel(IIslemci islemci, Oturum oturum, EkranYoneticisi ekran)
    {
        _islemci = islemci;
        _oturum = oturum;
        _ekran = ekran;
        // Seeds one empty line so the form opens with a row ready to fill.
        Satirlar.Add(new FaturaSatirModeli());
    }

    public string YonetimAnahtari => "Stok";

    public ObservableCollection<StokOzeti> Stoklar { get; } = new();

    public ObservableCollection<FaturaSatirModeli> Satirlar { get; } = new();

    [ObservableProperty] private string _tedarikci = "";
    [ObservableProperty] private string _faturaNo = "";
    [ObservableProperty] private DateTime? _tarih = DateTime.Today;

    [ObservableProperty]
    private string _bilgi = "";

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        var liste = await _islemci.Calistir<StokYonetimServisi, IReadOnlyList<StokOzeti>>(
            s => s.ListeAsync(_oturum.SubeId, default));
        // Clearing first makes a reload replace the list instead of appending duplicates.
        Stoklar.Clear();
        foreach (var kalem in liste)
        {
            Stoklar.Add(kalem);
        }
    });

    [RelayCommand]
    private void SatirEkle() => Satirlar.Add(new FaturaSatirModeli());

    [RelayCommand]
    private void SatirSil(FaturaSatirModeli satir) => Satirlar.Remove(satir);

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        Bilgi = "";
        var kalemler = new List<FaturaKalemiGirdisi>();
        // A line with neither a stock nor a quantity counts as blank and is skipped, even if it
        // has a price. A line with only a stock or only a quantity is still validated.
        foreach (var satir in Satirlar.Where(s => s.Stok != null || !string.IsNullOrWhiteSpace(s.Miktar)))
        {
            if (satir.Stok == null)
            {
                throw new UygulamaHatasi("Her satırda stok kalemi seçin.");
            }
            // Quantity must parse and be above zero, but the unit price below may be zero, so a
            // zero-priced line passes these checks.
            if (!TutarOku(satir.Miktar, out var miktar) || miktar <= 0)
            {
                throw new UygulamaHatasi($"{satir.Stok.Ad} için miktarı sayı olarak yazın.");
            }
            if (!TutarOku(satir.BirimFiyat, out var birim) || birim < 0)
            {
                throw new UygulamaHatasi($"{satir.Stok.Ad} için birim fiyatı sayı olarak yazın.");
            }
            kalemler.Add(new FaturaKalemiGirdisi(satir.Stok.Id, miktar, Para.TL(birim)));
        }

        // An empty date picker falls back to today.
        var tarih = DateOnly.FromDateTime(Tarih ?? DateTime.Today);
        var no = FaturaNo;
        var tedarikci = Tedarikci;
        await _islemci.Calistir<StokYonetimServisi, Guid>(
            s => s.FaturaGirAsync(_oturum.SubeId, no, tedarikci, tarih, kalemler, true, default));
        _ekran.Git<StokViewModel>();
    });

    [RelayCommand]
    private void Geri() => _ekran.Git<StokViewModel>();
}
