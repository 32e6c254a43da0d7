/*
 * Code-behind for the setup control. It loads the XAML and copies the PasswordBox text into
 * KurulumViewModel.Pin. Nothing is written when the DataContext is another type.
 */
using System.Windows;
using System.Windows.Controls;
using PrileNix.Arayuz.ViewModels;

namespace PrileNix.Arayuz.Gorunumler;

public partial class KurulumGorunumu : UserControl
{
    public KurulumGorunumu() => InitializeComponent();

    // PasswordBox bağlanamaz; PIN her değişimde ekran modeline yazılır.
    private void Pin_Degisti(object sender, RoutedEventArgs e)
    {
        if (DataContext is KurulumViewModel vm) vm.Pin = ((PasswordBox)sender).Password;
    }
}
