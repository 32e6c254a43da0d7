using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class OdemeTipleriGorunumu : UserControl { public OdemeTipleriGorunumu() { InitializeComponent(); } }
