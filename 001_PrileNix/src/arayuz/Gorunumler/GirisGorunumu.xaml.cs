using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class GirisGorunumu : UserControl { public GirisGorunumu() => InitializeComponent(); }
