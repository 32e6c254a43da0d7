using System.Windows.Controls;
namespace PrileNix.Arayuz.Gorunumler;
public partial class VardiyaAcGorunumu : UserControl { public VardiyaAcGorunumu() { InitializeComponent(); } }
