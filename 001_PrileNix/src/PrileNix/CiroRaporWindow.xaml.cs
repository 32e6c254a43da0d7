/*
 * Shows the sales count and revenue for three periods: today, the last seven days and the current
 * month. Each period appears both as a pair of summary texts and as a row in a grid bound to the
 * raporlar collection. Loading runs on construction and on the refresh button. It makes sure the
 * database exists, shows zeros if the Satislar table is missing, and otherwise runs one aggregate
 * query per period through DonemGetir on a shared open connection. Any error is shown in a message
 * box and leaves the previous values on screen.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace PrileNix
{
    public partial class CiroRaporWindow : Window
    {
        /// <summary>
        /// Bound once as the grid source in the constructor; each load clears and refills this same
        /// collection instead of replacing it, so the binding stays attached.
        /// </summary>
        private readonly ObservableCollection<CiroKaydi> raporlar =
            new ObservableCollection<CiroKaydi>();

        public CiroRaporWindow()
        {
            InitializeComponent();
            dgRapor.ItemsSource = raporlar;

            // Called before the first load so the database exists; the table check in
            // RaporlariYukle still covers a database that has no Satislar table.
            Veritabani.Olustur();
            RaporlariYukle();
        }

        private void RaporlariYukle()
        {
            try
            {
                using (var baglanti =
                    new SqliteConnection(
                        Veritabani.BaglantiDizesi))
                {
                    baglanti.Open();

                    using (var komut = baglanti.CreateCommand())
                    {
                        komut.CommandText =
                            @"
                        SELECT COUNT(*)
                        FROM sqlite_master
                        WHERE type = 'table'
                        AND name = 'Satislar';";

                        // Without the table the period queries would fail, so zero values are
                        // shown and the grid is emptied instead.
                        if (Convert.ToInt32(komut.ExecuteScalar()) == 0)
                        {
                            raporlar.Clear();
                            txtBugunCiro.Text = "0,00 TL";
                            txtBugunAdet.Text = "0 satış";

                            txtHaftaCiro.Text = "0,00 TL";
                            txtHaftaAdet.Text = "0 satış";

                            txtAyCiro.Text = "0,00 TL";
                            txtAyAdet.Text = "0 satış";

                            return;
                        }
                    }

                    var bugun =
                        DonemGetir(
                            baglanti,
                            "date('now','localtime')",
                            "date('now','localtime','+1 day')");

                    // Six days back up to tomorrow, exclusive, covers seven calendar days
                    // including today.
                    var hafta =
                        DonemGetir(
                            baglanti,
                            "date('now','localtime','-6 days')",
                            "date('now','localtime','+1 day')");

                    // From the first day of this month up to the first day of next month,
                    // exclusive.
                    var ay =
                        DonemGetir(
                            baglanti,
                            "date('now','localtime','start of month')",
                            "date('now','localtime','start of month','+1 month')");

                    txtBugunCiro.Text =
                        TutarYaz(bugun.Ciro);

                    txtBugunAdet.Text =
                        bugun.Adet + " satış";

                    txtHaftaCiro.Text =
                        TutarYaz(hafta.Ciro);

                    txtHaftaAdet.Text =
                        hafta.Adet + " satış";

                    txtAyCiro.Text =
                        TutarYaz(ay.Ciro);

                    txtAyAdet.Text =
                        ay.Adet + " satış";

                    raporlar.Clear();

                    raporlar.Add(
                        new CiroKaydi
                        {
                            Donem = "Bugün",
                            Adet = bugun.Adet,
                            Ciro = bugun.Ciro
                        });

                    raporlar.Add(
                        new CiroKaydi
                        {
                            Donem = "Son 7 gün",
                            Adet = hafta.Adet,
                            Ciro = hafta.Ciro
                        });

                    raporlar.Add(
                        new CiroKaydi
                        {
                            Donem = "Bu ay",
                            Adet = ay.Adet,
                            Ciro = ay.Ciro
                        });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ciro raporu yüklenemedi:\n" +
                    ex.Message,
                    "Rapor Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the count and the summed Toplam of sales whose Tarih falls in the half-open
        /// range from baslangic up to but not including bitis. Both arguments are SQLite date
        /// expressions placed directly into the SQL text and evaluated by the database, so the
        /// range follows the database's local clock.
        /// </summary>
        private (int Adet, decimal Ciro)
            DonemGetir(
                SqliteConnection baglanti,
                string baslangic,
                string bitis)
        {
            using (var komut = baglanti.CreateCommand())
            {
                // COALESCE turns the NULL that SUM yields when no rows match into 0, so an empty
                // period comes back as zero count and zero revenue.
                komut.CommandText =
                    @"
                SELECT
                    COUNT(*) AS Adet,
                    COALESCE(SUM(Toplam), 0) AS Ciro
                FROM Satislar
                WHERE Tarih >= " +
                    baslangic +
                    @"
                  AND Tarih < " +
                    bitis + ";";

                using (var okuyucu =
                    komut.ExecuteReader())
                {
                    if (okuyucu.Read())
                    {
                        var adet =
                            Convert.ToInt32(
                                okuyucu["Adet"]);

                        // SQLite may return the sum as an integer or a real; invariant culture
                        // keeps the conversion independent of the tr-TR decimal comma.
                        var ciro =
                            Convert.ToDecimal(
                                okuyucu["Ciro"],
                                System.Globalization.CultureInfo
                                    .InvariantCulture);

                        return (adet, ciro);
                    }

                    return (0, 0m);
                }
            }
        }

        private string TutarYaz(decimal tutar)
        {
            // N2 uses the current culture, so under tr-TR a total of 1234.5 prints as 1.234,50 TL,
            // matching the zero text shown when the table is missing.
            return tutar.ToString("N2") + " TL";
        }

        private void Yenile_Click(
            object sender,
            RoutedEventArgs e)
        {
            RaporlariYukle();
        }
    }

    public class CiroKaydi
    {
        public string Donem { get; set; } = "";
        public int Adet { get; set; }
        public decimal Ciro { get; set; }
    }
}
