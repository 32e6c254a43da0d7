/*
 * Maps function keys and Escape to the sales view model's commands, choosing the command by
 * whether the payment screen or a panel is open. Keys with no case, and F1, F2 or F4 outside the
 * payment screen, stay unhandled and keep routing.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PrileNix.Arayuz.ViewModels;

namespace PrileNix.Arayuz.Gorunumler;

public partial class SatisGorunumu : UserControl
{
    public SatisGorunumu()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        Focus();
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SatisViewModel vm) return;

        // Metin kutusuna yazılırken yalnız F12 ve Escape kısayol olarak çalışır.
        if (e.OriginalSource is TextBox && e.Key != Key.F12 && e.Key != Key.Escape)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.F1:
                // F1, F2 and F4 pick cash, credit card or meal card, and act only while the
                // payment screen is open.
                if (vm.OdemeEkraniAcik)
                {
                    vm.OdemeYontemiSecCommand.Execute("Nakit");
                    e.Handled = true;
                }
                break;
            case Key.F2:
                if (vm.OdemeEkraniAcik)
                {
                    vm.OdemeYontemiSecCommand.Execute("KrediKarti");
                    e.Handled = true;
                }
                break;
            case Key.F4:
                if (vm.OdemeEkraniAcik)
                {
                    vm.OdemeYontemiSecCommand.Execute("YemekKarti");
                    e.Handled = true;
                }
                break;
            case Key.F12:
                if (vm.OdemeEkraniAcik)
                {
                    vm.OdemeAlCommand.Execute(null);
                } else
                {
                    vm.OdemeyeGecCommand.Execute(null);
                }
                // F12 is always marked handled: on the payment screen it takes the payment,
                // otherwise it moves to payment.
                e.Handled = true;
                break;
            case Key.Escape:
                // Each Escape press closes one thing, in this order: the QR panel, customer panel,
                // reward panel, an open selection or card, then the payment screen; it is marked
                // handled even when nothing is open.
                if (vm.MusteriQr != null) { vm.MusteriQr.KapatCommand.Execute(null); }
                else if (vm.MusteriPaneli != null) { vm.MusteriPaneli.KapatCommand.Execute(null); }
                else if (vm.OdulPaneli != null) { vm.OdulPaneli.KapatCommand.Execute(null); }
                else if (vm.SecimPaneliAcik || vm.KartAcik) { vm.SecimiIptalEtCommand.Execute(null); }
                else if (vm.OdemeEkraniAcik) { vm.OdemedenGeriCommand.Execute(null); }
                e.Handled = true;
                break;
        }
    }
}
