/*
 * Turns physical key presses into the PIN-change view model's commands: top-row or numpad digits
 * add a digit, Backspace deletes and Enter continues.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PrileNix.Arayuz.ViewModels;

namespace PrileNix.Arayuz.Gorunumler;

public partial class PinDegistirGorunumu : UserControl
{
    public PinDegistirGorunumu()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Taking focus on load lets the preview key handler receive typing without a click first.
        Focus();
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not PinDegistirViewModel vm) return;

        if (e.Key >= Key.D0 && e.Key <= Key.D9)
        {
            // Digit keys are consecutive in the Key enum, so Key.D7 minus Key.D0 gives 7, passed
            // on as the string "7".
            vm.RakamEkleCommand.Execute(((int)e.Key - (int)Key.D0).ToString());
            e.Handled = true;
            return;
        }
        if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
        {
            vm.RakamEkleCommand.Execute(((int)e.Key - (int)Key.NumPad0).ToString());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Back)
        {
            vm.SilCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            vm.DevamCommand.Execute(null);
            e.Handled = true;
        }
    }
}
