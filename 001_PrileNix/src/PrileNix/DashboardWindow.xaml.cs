/*
 * Main dashboard that shows today's sales count and revenue, plus a breakdown by payment method
 * with each method's share of today's revenue. It reads these directly from the SQLite Satislar
 * table when the window loads and on refresh. CiroyuYukle works on one connection in a fixed
 * order: it checks that Satislar exists, reads today's totals, and then checks whether the table
 * has an OdemeYontemi column. The breakdown query runs only when both the table and the column
 * exist. The other handlers open management windows modally, and only the sales window triggers a
 * reload when it closes; load errors go to a message box.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace PrileNix
{
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Grid source set once in the constructor; each load clears and refills this collection.
        /// </summary>
        private readonly ObservableCollection<OdemeDagilimKaydi> odemeKayitlari =
            new ObservableCollection<OdemeDagilimKaydi>();

        public DashboardWindow()
        {
            InitializeComponent();
            dgOdemeDagilimi.ItemsSource = odemeKayitlari;
        }

        /// <summary>
        /// The first load happens here, once the window and its controls are loaded, rather than in
        /// the constructor.
        /// </summary>
        private void Window_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            CiroyuYukle();
        }

        private void CiroYenile_Click(
            object sender,
            RoutedEventArgs e)
        {
            CiroyuYukle();
        }

        private void CiroyuYukle()
        {
            try
            {
                // Runs on every load so the database exists before the connection is opened.
                Veritabani.Olustur();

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

                        // When the table is missing, zeros and an empty breakdown are shown, and
                        // the queries below that would fail are skipped.
                        if (Convert.ToInt32(komut.ExecuteScalar()) == 0)
                        {
                            txtAnlikCiro.Text = "0,00 TL";
                            txtSatisAdedi.Text = "0 satış";
                            odemeKayitlari.Clear();
                            return;
                        }
                    }

                    using (var komut = baglanti.CreateCommand())
                    {
                        // Today runs from date('now','localtime') up to the next day, exclusive,
                        // so every sale stamped with today's local date is counted.
                        komut.CommandText =
                            @"
                        SELECT
                            COUNT(*) AS Adet,
                            COALESCE(SUM(Toplam), 0) AS Ciro
                        FROM Satislar
                        WHERE Tarih >= date('now','localtime')
                          AND Tarih < date('now','localtime','+1 day');";

                        using (var okuyucu =
                            komut.ExecuteReader())
                        {
                            // An aggregate without GROUP BY returns one row even when no sales
                            // match, and COALESCE makes the revenue 0 rather than NULL.
                            if (okuyucu.Read())
                            {
                                var adet =
                                    Convert.ToInt32(
                                        okuyucu["Adet"]);

                                // Invariant culture keeps the conversion from depending on the
                                // tr-TR decimal comma.
                                var ciro =
                                    Convert.ToDecimal(
                                        okuyucu["Ciro"],
                                        CultureInfo
                                            .InvariantCulture);

                                txtAnlikCiro.Text =
                                    ciro.ToString(
                                            "N2")
                                    + " TL";

                                txtSatisAdedi.Text =
                                    adet
                                    + " satış";
                            }
                        }
                    }

                    var odemeYontemiVar =
                        false;

                    using (var komut =
                        baglanti.CreateCommand())
                    {
                        komut.CommandText =
                            "PRAGMA table_info(Satislar);";

                        using (var okuyucu =
                            komut.ExecuteReader())
                        {
                            while (okuyucu.Read())
                            {
                                var kolonAdi =
                                    Convert
                                        .ToString(
                                            okuyucu[
                                                "name"])
                                    ?? "";

                                // Compared case-insensitively, as SQLite treats column names that
                                // way.
                                if (
                                    string.Equals(
                                        kolonAdi,
                                        "OdemeYontemi",
                                        StringComparison
                                            .OrdinalIgnoreCase))
                                {
                                    odemeYontemiVar =
                                        true;
                                    break;
                                }
                            }
                        }
                    }

                    odemeKayitlari.Clear();

                    // A database without the column gets a single explanatory row with zero values
                    // in place of the breakdown.
                    if (!odemeYontemiVar)
                    {
                        odemeKayitlari.Add(
                            new OdemeDagilimKaydi
                            {
                                OdemeYontemi =
                                    "Ödeme yöntemi " +
                                    "henüz kaydedilmiyor",
                                Adet = 0,
                                Tutar = 0m,
                                Oran = 0m
                            });

                        return;
                    }

                    using (var komut =
                        baglanti.CreateCommand())
                    {
                        // NULL and empty OdemeYontemi values both map to 'Belirtilmemiş', and the
                        // same expression is repeated in GROUP BY so those sales merge into one
                        // group. Rows come largest revenue first.
                        komut.CommandText =
                            @"
                        SELECT
                            COALESCE(
                                NULLIF(
                                    OdemeYontemi,
                                    ''
                                ),
                                'Belirtilmemiş'
                            ) AS Yontem,
                            COUNT(*) AS Adet,
                            COALESCE(
                                SUM(Toplam),
                                0
                            ) AS Tutar
                        FROM Satislar
                        WHERE Tarih >= date(
                                'now',
                                'localtime'
                            )
                          AND Tarih < date(
                                'now',
                                'localtime',
                                '+1 day'
                            )
                        GROUP BY
                            COALESCE(
                                NULLIF(
                                    OdemeYontemi,
                                    ''
                                ),
                                'Belirtilmemiş'
                            )
                        ORDER BY Tutar DESC;";

                        using (var okuyucu =
                            komut.ExecuteReader())
                        {
                            // Rows are buffered because each percentage needs today's grand total,
                            // which is known only after every row has been read.
                            var satirlar =
                                new List<
                                    OdemeDagilimKaydi>();

                            var genelTutar =
                                0m;

                            // When there are no sales today this loop does not run, and the grid
                            // stays empty.
                            while (okuyucu.Read())
                            {
                                var tutar =
                                    Convert.ToDecimal(
                                        okuyucu[
                                            "Tutar"],
                                        CultureInfo
                                            .InvariantCulture);

                                satirlar.Add(
                                    new OdemeDagilimKaydi
                                    {
                                        OdemeYontemi =
                                            Convert
                                                .ToString(
                                                    okuyucu[
                                                        "Yontem"])
                                            ?? "",
                                        Adet =
                                            Convert
                                                .ToInt32(
                                                    okuyucu[
                                                        "Adet"]),
                                        Tutar =
                                            tutar,
                                        Oran =
                                            0m
                                    });

                                genelTutar +=
                                    tutar;
                            }

                            foreach (
                                var satir
                                in satirlar)
                            {
                                // Share of today's revenue as a percentage. For example, a method
                                // with 300 and another with 100 give a total of 400, so their
                                // shares are 75 and 25. A zero total, as when every sale today has
                                // Toplam 0, yields 0 instead of dividing by zero.
                                satir.Oran =
                                    genelTutar == 0m
                                    ? 0m
                                    : satir.Tutar
                                      /
                                      genelTutar
                                      * 100m;

                                odemeKayitlari.Add(
                                    satir);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ana ekran bilgileri yüklenemedi:\n" +
                    ex.Message,
                    "FENMETRO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Urunler_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere =
                new UrunlerWindow();
            pencere.ShowDialog();
        }

        private void Stok_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere =
                new StokWindow();
            pencere.ShowDialog();
        }

        private void Opsiyonlar_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere =
                new OpsiyonWindow();
            pencere.ShowDialog();
        }

        private void Varyantlar_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere =
                new VaryantWindow();
            pencere.ShowDialog();
        }

        private void Recete_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere =
                new ReceteWindow();
            pencere.ShowDialog();
        }

        private void Satis_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere = new SatisWindow();
            pencere.ShowDialog();
            // ShowDialog blocks until the sales window closes, so the totals reload to include any
            // sales made there.
            CiroyuYukle();
        }

        private void CiroRaporu_Click(
            object sender,
            RoutedEventArgs e)
        {
            var pencere =
                new CiroRaporWindow();

            pencere.ShowDialog();
        }
    }

    /// <summary>
    /// One row of the payment breakdown grid; Oran is a percentage from 0 to 100 that is filled in
    /// only after all rows are read.
    /// </summary>
    public class OdemeDagilimKaydi
    {
        public string OdemeYontemi { get; set; } = "";
        public int Adet { get; set; }
        public decimal Tutar { get; set; }
        public decimal Oran { get; set; }
    }
}
