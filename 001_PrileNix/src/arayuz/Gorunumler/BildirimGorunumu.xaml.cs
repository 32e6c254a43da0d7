using System.Windows.Controls;

namespace PrileNix.Arayuz.Gorunumler;

public partial class BildirimGorunumu : UserControl { public BildirimGorunumu() => InitializeComponent(); }
