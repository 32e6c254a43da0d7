using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class OnlineSiparislerGorunumu : UserControl { public OnlineSiparislerGorunumu() { InitializeComponent(); } }
