using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class UrunKartiGorunumu : UserControl { public UrunKartiGorunumu() => InitializeComponent(); }
