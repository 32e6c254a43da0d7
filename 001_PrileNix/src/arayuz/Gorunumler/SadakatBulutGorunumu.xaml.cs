/*
 * Keeps the loyalty cloud API key in step between a password box and SadakatBulutViewModel in both
 * directions, filling the box when a model arrives.
 */
using System.Windows;
using System.Windows.Controls;
using PrileNix.Arayuz.ViewModels;

namespace PrileNix.Arayuz.Gorunumler;

public partial class SadakatBulutGorunumu : UserControl
{
    private bool _yaziyor;

    public SadakatBulutGorunumu()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not SadakatBulutViewModel vm) return;
            AnahtarKutusu.Password = vm.ApiAnahtari ?? "";
            vm.PropertyChanged += (_, a) =>
            {
                // The _yaziyor check skips the model's echo of a value the user just typed, and
                // the equality check avoids rewriting an unchanged box.
                if (a.PropertyName == nameof(SadakatBulutViewModel.ApiAnahtari) && !_yaziyor &&
                    AnahtarKutusu.Password != vm.ApiAnahtari)
                    AnahtarKutusu.Password = vm.ApiAnahtari ?? "";
            };
        };
    }

    private void Anahtar_Degisti(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SadakatBulutViewModel vm) return;
        _yaziyor = true;
        vm.ApiAnahtari = AnahtarKutusu.Password;
        _yaziyor = false;
    }
}
