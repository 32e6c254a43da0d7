/*
 * Code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class SadakatYonetimGorunumu : UserControl
{
    public SadakatYonetimGorunumu()
    {
        InitializeComponent();
    }
}
