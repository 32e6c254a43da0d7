using System.Windows;
using System.Windows.Controls;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz;

public partial class AnaPencere : Window
{
    public AnaPencere()
    {
        InitializeComponent();
    }

    // Online penceresi açılınca son yeni sipariş sayısı sorulur; hata metni bildirim göndermediği için elle tazelenir.
    private async void OnlinePopup_Opened(object? sender, EventArgs e)
    {
        if (DataContext is not EkranYoneticisi ekran) return;
        await ekran.OnlineSayisiniTazeleAsync();
        OnlineHataMetni.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
    }

    private void OnlineGit_Click(object sender, RoutedEventArgs e) => OnlineRozeti.IsChecked = false;
}
