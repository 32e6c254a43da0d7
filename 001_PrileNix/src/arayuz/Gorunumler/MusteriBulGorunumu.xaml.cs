/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class MusteriBulGorunumu : UserControl {
    public MusteriBulGorunumu() { InitializeComponent(); }
}
