using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class UrunKategoriGorunumu : UserControl { public UrunKategoriGorunumu() { InitializeComponent(); } }
