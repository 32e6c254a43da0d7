using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class GunSonuGorunumu : UserControl { public GunSonuGorunumu() => InitializeComponent(); }
