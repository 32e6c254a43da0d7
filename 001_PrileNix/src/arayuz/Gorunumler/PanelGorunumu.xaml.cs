using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class PanelGorunumu : UserControl { public PanelGorunumu() { InitializeComponent(); } }
