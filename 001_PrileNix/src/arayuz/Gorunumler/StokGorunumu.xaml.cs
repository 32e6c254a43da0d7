using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class StokGorunumu : UserControl { public StokGorunumu() { InitializeComponent(); } }
