/*
 * Code-behind whose only work is loading the control's XAML in the constructor.
 */
using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler
{
    public partial class ZaiyatListeGorunumu : UserControl
    {
        public ZaiyatListeGorunumu() => InitializeComponent();
    }
}
