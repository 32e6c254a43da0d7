/*
 * Loads the XAML and starts the MusteriQrViewModel's polling on Loaded and stops it on Unloaded.
 * The DataContext is read when each event fires.
 */
using System.Windows.Controls;
using PrileNix.Arayuz.ViewModels;

namespace PrileNix.Arayuz.Gorunumler;

public partial class MusteriQrGorunumu : UserControl
{
    public MusteriQrGorunumu()
    {
        InitializeComponent();
        // Onay yalnız QR ekrandayken yoklanır.
        Loaded += (_, _) => (DataContext as MusteriQrViewModel)?.YoklamayiBaslat();
        Unloaded += (_, _) => (DataContext as MusteriQrViewModel)?.YoklamayiDurdur();
    }
}
