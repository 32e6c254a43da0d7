/*
 * Code-behind for a user control; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class EkstraYonetimGorunumu : UserControl
{
    public EkstraYonetimGorunumu() => InitializeComponent();
}
