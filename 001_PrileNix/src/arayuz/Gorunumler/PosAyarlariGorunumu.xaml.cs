using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class PosAyarlariGorunumu : UserControl { public PosAyarlariGorunumu() { InitializeComponent(); } }
