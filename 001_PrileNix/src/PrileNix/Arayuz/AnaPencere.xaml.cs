using System.Windows;

namespace PrileNix.Arayuz;

public partial class AnaPencere : Window
{
    public AnaPencere()
    {
        InitializeComponent();
    }
}
