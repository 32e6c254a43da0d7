using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class RaporGorunumu : UserControl { public RaporGorunumu() { InitializeComponent(); } }
