/*
 * Shows every row of the Satislar table, newest first, in a grid and sums their totals into a
 * revenue label. SatislariYukle clears and refills the bound collection, so the constructor and
 * the refresh button share one path. Database errors are reported in a dialog rather than closing
 * the window.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Windows;

namespace PrileNix
{
    public partial class SatisGecmisiWindow : Window
    {
        private readonly ObservableCollection<SatisKaydi> satislar = 
            new ObservableCollection<SatisKaydi>();

        public SatisGecmisiWindow()
        {
            InitializeComponent();
            dgSatislar.ItemsSource = satislar;

            Veritabani.Olustur();
            SatislariYukle();
        }

        private void SatislariYukle()
        {
            satislar.Clear();
            // Running sum of every loaded sale's total, rebuilt from zero on each load.
            decimal toplamCiro = 0;

            try
            {
                using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
                {
                    baglanti.Open();

                    using (SqliteCommand komut = baglanti.CreateCommand())
                    {
                        komut.CommandText = @"
                    SELECT Id, Tarih, Toplam
                    FROM Satislar
                    ORDER BY Id DESC;";

                        using (SqliteDataReader reader = komut.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by name and converted with the invariant
                                // culture, so a total stored as text like "12.50" parses the same
                                // on any machine culture.
                                SatisKaydi kayit = new SatisKaydi
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    Tarih = Convert.ToString(reader["Tarih"]) ?? "",
                                    ToplamTutar = Convert.ToDecimal(
                                        reader["Toplam"],
                                        CultureInfo.InvariantCulture)
                                };

                                satislar.Add(kayit);
                                toplamCiro += kayit.ToplamTutar;
                            }

                            // N2 uses the current culture, e.g. 1234.5 shows as "1,234.50 TL"
                            // under en-US. On an exception this line is skipped, so the grid is
                            // already empty while the label keeps its previous text.
                            txtToplamCiro.Text = toplamCiro.ToString("N2") + " TL";
                        }
                    }
                }
            }
            catch (SqliteException)
            {
                // Raised, for example, when the Satislar table does not exist.
                MessageBox.Show(
                    "Satış kayıtları okunamadı. Satış tablosunun oluşturulduğunu kontrol edin.",
                    "Veritabanı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Satış geçmişi yüklenemedi:\n" + ex.Message,
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Yenile_Click(object sender, RoutedEventArgs e)
        {
            SatislariYukle();
        }
    }

    /// <summary>
    /// One sales row as bound to the grid; ToplamTutar comes from the Toplam column.
    /// </summary>
    public class SatisKaydi
    {
        public int Id { get; set; }
        public string Tarih { get; set; } = "";
        public decimal ToplamTutar { get; set; }
    }
}
