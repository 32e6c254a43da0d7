/*
 * Implements IFisYazicisi with WPF printing. YaziciAdlari lists local and connected print queues,
 * sorted by full name. YazdirAsync runs Yazdir on the UI dispatcher. Yazdir finds the queue by
 * full or short name, lays the receipt out with AkisBelgesi and prints it through a PrintDialog
 * without ever showing the dialog. AkisBelgesi turns each FisSatiri into one block: a thin rule, a
 * single paragraph, or a two-column panel with the amount on the right.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;

namespace PrileNix.Arayuz.Ortak;

/// <summary>Fişi WPF belgesine dizer ve bilgisayara kurulu Windows yazıcısına basar.</summary>
public sealed class WpfFisYazicisi : IFisYazicisi
{
    /// <summary>
    /// 96 device-independent units per inch divided by 25.4 mm per inch; for example, 80 mm paper
    /// is about 302.4 units wide.
    /// </summary>
    private const double MmBasinaNokta = 96.0 / 25.4;

    public IReadOnlyList<string> YaziciAdlari()
    {
        try
        {
            using var sunucu = new LocalPrintServer();
            return [.. Kuyruklar(sunucu).Select(k => k.FullName).Order()];
        }
        catch (PrintSystemException)
        {
            // Only PrintSystemException becomes an empty list; other exceptions still propagate to
            // the caller.
            return []; // yazdırma hizmeti kapalı: liste boş görünür
        }
    }

    public Task YazdirAsync(string yaziciAdi, FisBelgesi fis, CancellationToken ct = default)
    {
        // Belge ve yazdırma iletişimi arayüz iş parçacığında çalışmalı.
        var dagitici = System.Windows.Application.Current?.Dispatcher
            ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Awaiting the returned task waits for Yazdir to finish on the dispatcher thread; ct only
        // cancels the queued operation.
        return dagitici.InvokeAsync(() => Yazdir(yaziciAdi, fis), System.Windows.Threading.DispatcherPriority.Normal, ct).Task;
    }

    private static void Yazdir(string yaziciAdi, FisBelgesi fis)
    {
        try
        {
            using var sunucu = new LocalPrintServer();
            // The full name is matched first, then the short name, both case-insensitively; the
            // first matching queue is used.
            var kuyruk = Kuyruklar(sunucu).FirstOrDefault(k =>
                    string.Equals(k.FullName, yaziciAdi, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(k.Name, yaziciAdi, StringComparison.OrdinalIgnoreCase))
                ?? throw new UygulamaHatasi($"\"{yaziciAdi}\" yazıcısı bulunamadı. Yazıcının açık ve Windows'ta kurulu olduğunu kontrol edin.");

            var iletisim = new PrintDialog { PrintQueue = kuyruk };
            var belge = AkisBelgesi(fis);
            var sayfalayici = ((IDocumentPaginatorSource)belge).DocumentPaginator;
            // If the dialog reports no printable height, a 297 mm page height (about 1122.5 units)
            // is used instead.
            var yukseklik = iletisim.PrintableAreaHeight > 0 ? iletisim.PrintableAreaHeight : 297 * MmBasinaNokta;
            // The width comes from the document, that is the paper width, not from the printer's
            // printable area.
            sayfalayici.PageSize = new Size(belge.PageWidth, yukseklik);
            iletisim.PrintDocument(sayfalayici, "Fiş");
        }
        catch (UygulamaHatasi)
        {
            // Errors already meant for the user pass through unchanged; any other failure is
            // wrapped with the printer name and the original message.
            throw;
        }
        catch (Exception ex)
        {
            throw new UygulamaHatasi($"\"{yaziciAdi}\" yazıcısına yazdırılamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Only local and connected queues are enumerated.
    /// </summary>
    private static IEnumerable<PrintQueue> Kuyruklar(LocalPrintServer sunucu) =>
        sunucu.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

    /// <summary>Fişi kağıt genişliğinde bir akış belgesine dizer (önizleme ve baskı aynı belgeyi kullanır).</summary>
    public static FlowDocument AkisBelgesi(FisBelgesi fis)
    {
        // The same width is used for the page and the column, so the text flows in a single column
        // across the paper.
        var genislik = fis.KagitMm * MmBasinaNokta;
        var belge = new FlowDocument
        {
            PageWidth = genislik,
            ColumnWidth = genislik,
            PagePadding = new Thickness(6),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Background = Brushes.White,
            Foreground = Brushes.Black,
        };
        foreach (var satir in fis.Satirlar) belge.Blocks.Add(Blok(satir));
        return belge;
    }

    private static Block Blok(FisSatiri satir)
    {
        // A separator is an empty paragraph with a 1-point font and only a bottom border.
        if (satir.Cizgi)
            return new Paragraph
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 2, 0, 4),
                FontSize = 1,
            };

        var kalinlik = satir.Kalin ? FontWeights.Bold : FontWeights.Normal;
        // With a null or empty Sag the row is one paragraph; Ortali only affects this case.
        if (string.IsNullOrEmpty(satir.Sag))
            return new Paragraph(new Run(satir.Sol))
            {
                TextAlignment = satir.Ortali ? TextAlignment.Center : TextAlignment.Left,
                FontWeight = kalinlik,
                Margin = new Thickness(0),
            };

        // Solda metin, sağda tutar; renk açıkça verilir ki temanın metin rengi fişe geçmesin.
        var sag = new TextBlock { Text = satir.Sag, FontWeight = kalinlik, Foreground = Brushes.Black, Margin = new Thickness(6, 0, 0, 0) };
        // The right-hand text is docked and added first, so the left-hand text, added last, fills
        // the remaining width and wraps.
        DockPanel.SetDock(sag, Dock.Right);
        var panel = new DockPanel();
        panel.Children.Add(sag);
        panel.Children.Add(new TextBlock { Text = satir.Sol, FontWeight = kalinlik, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap });
        return new BlockUIContainer(panel) { Margin = new Thickness(0) };
    }
}
