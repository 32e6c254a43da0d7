/*
 * Edits a branch's POS settings and per-category VAT rates as text fields. YukleAsync fetches
 * PosAyarEkrani for the session's SubeId and fills the fields and Kategoriler. KaydetAsync parses
 * every field back to numbers and throws UygulamaHatasi naming the field on bad input. It then
 * saves both parts together, and BaglantiTestAsync checks the typed service URL and shows the
 * result in DurumMetni.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kategori KDV satırı.</summary>
public sealed partial class KategoriKdvSatiri : ObservableObject
{
    public Guid Id { get; }
    public string Ad { get; }

    /// <summary>
    /// Kept as text and parsed only on save through SayiOku, so a non-numeric rate fails at
    /// KaydetAsync rather than while typing.
    /// </summary>
    [ObservableProperty] private string _kdv;

    public KategoriKdvSatiri(PosKategoriKdv k)
    {
        Id = k.Id;
        Ad = k.Ad;
        _kdv = k.Kdv.ToString();
    }
}

/// <summary>ÖKC / Mali POS ayar ekranı.</summary>
public sealed partial class PosAyarlariViewModel : EkranModeli, IYuklenebilir, IYonetimEkrani
{
    private readonly IIslemci _islemci;
    private readonly Oturum _oturum;

    public string YonetimAnahtari => "PosAyarlari";

    public ObservableCollection<KategoriKdvSatiri> Kategoriler { get; } = new();

    [ObservableProperty] private bool _aktif;
    /// <summary>
    /// These text defaults stay only until YukleAsync overwrites them with stored values.
    /// </summary>
    [ObservableProperty] private string _servisUrl = "http://localhost:6005";
    [ObservableProperty] private string _nakitKodu = "";
    [ObservableProperty] private string _kartKodu = "";
    [ObservableProperty] private string _yemekKartiKodu = "";
    [ObservableProperty] private string _zamanAsimi = "120";
    [ObservableProperty] private string _varsayilanKdv = "10";

    /// <summary>Bağlantı testinin sonucu; çalışırken "Deneniyor…".</summary>
    [ObservableProperty] private string _durumMetni = "";

    [ObservableProperty] private string _bilgi = "";

    public PosAyarlariViewModel(IIslemci islemci, Oturum oturum)
    {
        _islemci = islemci;
        _oturum = oturum;
    }

    public Task YukleAsync() => GuvenliCalistirAsync(async () =>
    {
        Guid subeId = _oturum.SubeId;
        PosAyarEkrani e = await _islemci.Calistir<PosServisi, PosAyarEkrani>(
            s => s.AyarEkraniAsync(subeId));

        Aktif = e.Ayar.Aktif;
        ServisUrl = e.Ayar.ServisUrl;
        // A null code shows as an empty box, and KodOku turns an empty box back into null on save.
        NakitKodu = e.Ayar.NakitKodu?.ToString() ?? "";
        KartKodu = e.Ayar.KartKodu?.ToString() ?? "";
        YemekKartiKodu = e.Ayar.YemekKartiKodu?.ToString() ?? "";
        ZamanAsimi = e.Ayar.ZamanAsimiSn.ToString();
        VarsayilanKdv = e.Ayar.VarsayilanKdv.ToString();

        // Clearing first keeps repeated loads from duplicating rows.
        Kategoriler.Clear();
        foreach (PosKategoriKdv k in e.Kategoriler)
        {
            Kategoriler.Add(new KategoriKdvSatiri(k));
        }
    });

    /// <summary>
    /// Optional code: blank or whitespace gives null, otherwise the trimmed text must be an
    /// integer. For example, " 12 " gives 12, and "1a" with ad "Nakit" throws "Nakit kodunu rakamla
    /// yazın.".
    /// </summary>
    private static int? KodOku(string metin, string ad)
    {
        if (string.IsNullOrWhiteSpace(metin))
        {
            return null;
        }
        if (!int.TryParse(metin.Trim(), out int v))
        {
            throw new UygulamaHatasi($"{ad} kodunu rakamla yazın.");
        }
        return v;
    }

    /// <summary>
    /// Required number: unlike KodOku, a null or blank text throws, because "" does not parse.
    /// </summary>
    private static int SayiOku(string metin, string ad)
    {
        if (!int.TryParse((metin ?? "").Trim(), out int v))
        {
            throw new UygulamaHatasi($"{ad} değerini rakamla yazın.");
        }
        return v;
    }

    [RelayCommand]
    private Task KaydetAsync() => GuvenliCalistirAsync(async () =>
    {
        // Arguments are evaluated left to right, so the first invalid field in this order raises
        // the error and nothing is saved.
        var ayar = new PosAyarlari(
            Aktif, ServisUrl,
            KodOku(NakitKodu, "Nakit"), KodOku(KartKodu, "Kart"), KodOku(YemekKartiKodu, "Yemek kartı"),
            SayiOku(ZamanAsimi, "Bekleme süresi"),
            SayiOku(VarsayilanKdv, "Varsayılan KDV"));

        // ToList parses every row before the save call, so one bad rate stops the whole save.
        var satirlar = Kategoriler
            .Select(k => new PosKategoriKdv(k.Id, k.Ad, SayiOku(k.Kdv, $"\"{k.Ad}\" KDV")))
            .ToList();

        Guid sube = _oturum.SubeId;
        await _islemci.Yurut<PosServisi>(s => s.KaydetAsync(sube, new PosAyarEkrani(ayar, satirlar)));
        // Set only after the save call returns without throwing.
        Bilgi = "Kaydedildi.";
    });

    [RelayCommand]
    private Task BaglantiTestAsync() => GuvenliCalistirAsync(async () =>
    {
        // Shown while the check is awaited, then replaced by ✓ or ✗ followed by the service
        // message.
        DurumMetni = "Deneniyor…";
        // Uses the URL as currently typed, not the stored one, so it can be tested before saving.
        string url = ServisUrl;
        PosSonucu s = await _islemci.Calistir<PosServisi, PosSonucu>(srv => srv.ServisKontrolAsync(url));
        DurumMetni = (s.Basarili ? "✓ " : "✗ ") + s.Mesaj;
    });
}
