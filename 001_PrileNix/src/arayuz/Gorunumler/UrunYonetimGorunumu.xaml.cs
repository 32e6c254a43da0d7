using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class UrunYonetimGorunumu : UserControl { public UrunYonetimGorunumu() { InitializeComponent(); } }
