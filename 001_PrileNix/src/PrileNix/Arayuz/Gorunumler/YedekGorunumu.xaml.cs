/*
 * Code-behind for a control whose browse button lets the user pick a folder and writes it to the
 * view model.
 */
using Microsoft.Win32;
using PrileNix.Arayuz.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class YedekGorunumu : UserControl
{
    public YedekGorunumu() => InitializeComponent();

    private void Gozat_Click(object sender, RoutedEventArgs e)
    {
        // If DataContext is not a YedekViewModel, the click does nothing.
        if (DataContext is not YedekViewModel vm) return;
        var dialog = new OpenFolderDialog { Title = "Yedeklerin kaydedileceği klasörü seçin" };
        // ShowDialog returns a nullable bool, so cancel or close leaves Klasor unchanged.
        if (dialog.ShowDialog() == true)
            vm.Klasor = dialog.FolderName;
    }
}
