using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class OdulGorunumu : UserControl { public OdulGorunumu() { InitializeComponent(); } }
