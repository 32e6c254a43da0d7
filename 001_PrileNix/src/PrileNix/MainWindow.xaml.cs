/*
 * Login window whose button handler compares the trimmed user name and the password box text with
 * fixed values. On a match it shows the dashboard and closes itself; otherwise it shows an error
 * line.
 */
using System.Windows;

namespace PrileNix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void GirisYap_Click(
            object sender,
            RoutedEventArgs e)
        {
            string kullanici =
                txtKullanici.Text.Trim();

            string sifre =
                txtSifre.Password;
            if (
                kullanici == "admin"
                && sifre == "<password>")
            {
                var pencere =
                    new DashboardWindow();
                pencere.Show();
                this.Close();
            }
            else
            {
                txtMesaj.Text =
                    "Kullanıcı adı veya şifre hatalı.";
            }
        }
    }
}
