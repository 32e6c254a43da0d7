/*
 * Copies a picture the user chose into a per-user local folder as a re-encoded JPEG with a random
 * name, and loads stored pictures back as frozen, downscaled images for display. Ice checks the
 * file size, reads only the first frame's width to decide whether to shrink the image to 800
 * pixels while decoding, then writes the JPEG and returns its generated name. Callers keep that
 * name and later pass it to Yukle. Yukle resolves the name inside Klasor, decodes the image at 480
 * pixels wide and keeps it in a shared dictionary keyed by the name. The two converters give
 * bindings access to Yukle, one as a fill brush and one as a visibility. LogoYukle reads from a
 * Logolar folder beside Klasor, not inside it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using PrileNix.Application.Ortak;

namespace PrileNix.Arayuz.Ortak;

public static class FotografDeposu
{
    /// <summary>
    /// Settable so the storage root can be redirected; Ice, Yukle and LogoYukle each read it at
    /// call time.
    /// </summary>
    public static string Klasor { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrileNix", "Fotograflar");

    private const int AzamiGenislik = 800;
    /// <summary>
    /// The file length is checked against this before any decoding, so 20 * 1024 * 1024 =
    /// 20,971,520 bytes is the largest input accepted.
    /// </summary>
    private const long AzamiBoyut = 20 * 1024 * 1024;     // 20 MB
    public const string DosyaFiltresi = "Resim dosyaları (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";

    /// <summary>Seçilen resmi küçültüp alana kaydeder; kayıt adını döndürür.</summary>
    public static string Ice(string kaynak)
    {
        var info = new FileInfo(kaynak);
        if (!info.Exists) throw new UygulamaHatasi("Seçilen dosya bulunamadı.");
        if (info.Length > AzamiBoyut) throw new UygulamaHatasi("Resim çok büyük (en fazla 20 MB).");

        BitmapSource resim;
        try
        {
            // Önce boyutu öğren (yalnız üstbilgi), sonra büyükse çözümlerken küçült.
            int genislik;
            // The stream is disposed before BitmapImage opens the same file by URI below, so the
            // two never hold the file at once.
            using (var akim = File.OpenRead(kaynak))
            {
                var kod = BitmapDecoder.Create(akim, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
                genislik = kod.Frames[0].PixelWidth;
            }

            var resimKaynak = new BitmapImage();
            resimKaynak.BeginInit();
            resimKaynak.UriSource = new Uri(info.FullName);
            // OnLoad decodes the whole image during EndInit, so decoding errors are raised inside
            // this try and the file is not kept open afterwards.
            resimKaynak.CacheOption = BitmapCacheOption.OnLoad;
            resimKaynak.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the width is set, so the aspect ratio is kept: a 3000x2000 picture decodes to
            // 800x533, while a 640-wide picture keeps its own size.
            if (genislik > AzamiGenislik) resimKaynak.DecodePixelWidth = AzamiGenislik;
            resimKaynak.EndInit();
            resimKaynak.Freeze();
            resim = resimKaynak;
        }
        catch (UygulamaHatasi) { throw; }
        catch (Exception)
        {
            // Any decoder or I/O failure becomes this one user-facing message; an UygulamaHatasi
            // from inside the try passes through unchanged.
            throw new UygulamaHatasi("Bu resim açılamadı. JPG veya PNG bir dosya seçin.");
        }

        Directory.CreateDirectory(Klasor);
        // A new GUID in "N" format (32 hex digits, no dashes) gives a unique name. The output is
        // always JPEG at quality 85 whatever the source format was, so PNG transparency is lost.
        var ad = Guid.NewGuid().ToString("N") + ".jpg";
        var kodlayici = new JpegBitmapEncoder { QualityLevel = 85 };
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using (var cikis = File.Create(Path.Combine(Klasor, ad))) kodlayici.Save(cikis);
        return ad;
    }

    /// <summary>Müşterinin kendi logosu: Logolar\&lt;ad&gt;.png (yoksa .jpg).</summary>
    public static System.Windows.Media.ImageSource? LogoYukle(string ad)
    {
        // The Logolar folder sits in the parent of Klasor; with the default Klasor, that parent is
        // the PrileNix folder under local app data.
        var klasor = Path.Combine(Path.GetDirectoryName(Klasor) ?? "", "Logolar");
        // .png is tried first and wins when both files exist. If a file exists but fails to
        // decode, the method returns null at once without trying .jpg.
        foreach (var uzanti in new[] { ".png", ".jpg" })
        {
            var yol = Path.Combine(klasor, ad + uzanti);
            if (!File.Exists(yol)) continue;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(yol);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 128;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
        return null;
    }

    // Liste görünümlerinde her tur aynı dosyayı çözmemek için basit önbellek.
    private static readonly ConcurrentDictionary<string, ImageSource> Onbellek = new();

    /// <summary>
    /// Returns null for a blank name, a missing file or an undecodable file. Only successful loads
    /// are cached, so a missing file is looked for on disk again on every call.
    /// </summary>
    public static ImageSource? Yukle(string? ad)
    {
        if (string.IsNullOrWhiteSpace(ad)) return null;
        if (Onbellek.TryGetValue(ad, out var hazir)) return hazir;
        // Path.GetFileName drops any directory part, so "a\b.jpg" is looked up as b.jpg directly
        // under Klasor.
        var yol = Path.Combine(Klasor, Path.GetFileName(ad));
        if (!File.Exists(yol)) return null;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(yol);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 480;   // kutularda bundan büyük gerekmez
            bmp.EndInit();
            bmp.Freeze();
            // Two threads can decode the same file at once; the indexer simply keeps the last
            // result.
            Onbellek[ad] = bmp;
            return bmp;
        }
        catch { return null; }
    }
}

/// <summary>Ürün/kategori kolonlarında fotoğrafı kutuyu dolduran bir fırçaya çevirir.</summary>
public sealed class FotografFircasi : IValueConverter
{
    /// <summary>
    /// A value that is not a string becomes null and yields no brush. UniformToFill scales the
    /// picture to cover the whole box and crops what overflows.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var resim = FotografDeposu.Yukle(value as string);
        if (resim == null) return null;
        var firca = new ImageBrush(resim) { Stretch = Stretch.UniformToFill };
        firca.Freeze();
        return firca;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Fotoğraf varsa görünür; parametre "ters" ise tersi.</summary>
public sealed class FotografVar : IValueConverter
{
    /// <summary>
    /// Yukle's cache means that using this together with FotografFircasi on the same name decodes
    /// the file only once. With "ters" as the parameter, the result is flipped, for example to show
    /// a placeholder only when no photo exists.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var var = FotografDeposu.Yukle(value as string) != null;
        if (parameter as string == "ters") var = !var;
        return var ? Visibility.Visible : Visibility.Collapsed;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
