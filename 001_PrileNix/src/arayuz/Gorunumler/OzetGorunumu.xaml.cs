using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class OzetGorunumu : UserControl { public OzetGorunumu() { InitializeComponent(); } }
