/*
 * Lets the user pick a product, then one of its variants, and edit that variant's recipe. A recipe
 * is a list of stock ingredients, each with a quantity and unit, stored in the ReceteMalzemeleri
 * table. Each loader opens its own SQLite connection, clears its bound observable collection and
 * refills it from a query, so the combo boxes and grid update through binding. Selecting a product
 * reloads its variants, and selecting a variant reloads its recipe. Adding or deleting an
 * ingredient writes to the database and then re-queries the recipe, so the grid always reflects
 * the stored rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;

namespace PrileNix
{
    public partial class ReceteWindow : Window
    {
        /// <summary>
        /// These collections are handed to the controls as ItemsSource once, in the constructor, so
        /// loaders must Clear and Add on these same instances; assigning a new collection to a
        /// property would leave the control showing the old one.
        /// </summary>
        public ObservableCollection<UrunSecenegi> Urunler { get; set; } = 
            new ObservableCollection<UrunSecenegi>();
        public ObservableCollection<VaryantSecenegi> Varyantlar { get; set; } = 
            new ObservableCollection<VaryantSecenegi>();
        public ObservableCollection<MalzemeSecenegi> Malzemeler { get; set; } = 
            new ObservableCollection<MalzemeSecenegi>();
        public ObservableCollection<ReceteSatiri> Recete { get; set; } = 
            new ObservableCollection<ReceteSatiri>();

        public ReceteWindow()
        {
            InitializeComponent();

            Veritabani.Olustur();

            cmbUrun.ItemsSource = Urunler;
            cmbVaryant.ItemsSource = Varyantlar;
            cmbMalzeme.ItemsSource = Malzemeler;
            dgRecete.ItemsSource = Recete;

            // Ingredients load before products because UrunleriYukle sets cmbUrun.SelectedIndex,
            // which raises cmbUrun_SelectionChanged and cascades into loading variants and then
            // the recipe.
            MalzemeleriYukle();
            UrunleriYukle();
        }

        private void MalzemeleriYukle()
        {
            Malzemeler.Clear();

            using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
            {
                baglanti.Open();

                using (SqliteCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = @"
                SELECT Id, MalzemeAdi, Birim
                FROM StokKartlari
                ORDER BY MalzemeAdi";

                    using (SqliteDataReader reader = komut.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Malzemeler.Add(new MalzemeSecenegi
                            {
                                Id = reader.GetInt32(0),
                                MalzemeAdi = reader.GetString(1),
                                Birim = reader.GetString(2)
                            });
                        }

                        // Preselects the first ingredient so adding works without an extra click;
                        // with an empty stock table nothing is selected and MalzemeEkle_Click
                        // reports it instead.
                        if (Malzemeler.Count > 0)
                        {
                            cmbMalzeme.SelectedIndex = 0;
                        }
                    }
                }
            }
        }

        private void UrunleriYukle()
        {
            Urunler.Clear();

            using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
            {
                baglanti.Open();

                using (SqliteCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = "SELECT Id, UrunAdi FROM Urunler ORDER BY UrunAdi";

                    using (SqliteDataReader reader = komut.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Urunler.Add(new UrunSecenegi
                            {
                                Id = reader.GetInt32(0),
                                UrunAdi = reader.GetString(1)
                            });
                        }

                        if (Urunler.Count > 0)
                        {
                            // Changing the index from -1 to 0 fires cmbUrun_SelectionChanged,
                            // starting the variant and recipe loads for the first product.
                            cmbUrun.SelectedIndex = 0;
                        }
                    }
                }
            }
        }

        private void cmbUrun_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire while InitializeComponent is still building the window, before
            // these fields are assigned, so it returns early instead of dereferencing null.
            if (cmbVaryant == null || dgRecete == null)
            {
                return;
            }

            // Both lists are cleared before querying, so a product with no variants shows an empty
            // variant box and grid rather than the previous product's data.
            Varyantlar.Clear();
            Recete.Clear();

            UrunSecenegi? urun = cmbUrun.SelectedItem as UrunSecenegi;
            if (urun == null)
            {
                return;
            }

            using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
            {
                baglanti.Open();

                using (SqliteCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = @"
                SELECT Id, VaryantAdi, Fiyat
                FROM Varyantlar
                WHERE UrunId = $urunId
                ORDER BY VaryantAdi";

                    komut.Parameters.AddWithValue("$urunId", urun.Id);

                    using (SqliteDataReader reader = komut.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Fiyat is read as a raw value and converted because SQLite can hand
                            // back an integer, real or text value for the same column.
                            Varyantlar.Add(new VaryantSecenegi
                            {
                                Id = reader.GetInt32(0),
                                VaryantAdi = reader.GetString(1),
                                Fiyat = Convert.ToDecimal(reader.GetValue(2))
                            });
                        }

                        if (Varyantlar.Count > 0)
                        {
                            // Selecting index 0 fires cmbVaryant_SelectionChanged, which loads
                            // that variant's recipe; with no variants the earlier Recete.Clear
                            // leaves the grid empty.
                            cmbVaryant.SelectedIndex = 0;
                        }
                    }
                }
            }
        }

        private void cmbVaryant_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // After Varyantlar.Clear the selection becomes null, and this handler then clears the
            // recipe grid.
            VaryantSecenegi? varyant = cmbVaryant.SelectedItem as VaryantSecenegi;

            if (varyant != null)
            {
                ReceteyiYukle(varyant.Id);
            }
            else
            {
                Recete.Clear();
            }
        }

        private void MalzemeEkle_Click(object sender, RoutedEventArgs e)
        {
            VaryantSecenegi? varyant = cmbVaryant.SelectedItem as VaryantSecenegi;

            if (varyant == null)
            {
                MessageBox.Show("Önce ürünü ve varyantı seçin.");
                return;
            }

            MalzemeSecenegi? malzeme = cmbMalzeme.SelectedItem as MalzemeSecenegi;

            if (malzeme == null)
            {
                MessageBox.Show("Önce stok listesinden bir malzeme oluşturun.");
                return;
            }

            // Commas become dots before an invariant-culture parse, so "2,5" and "2.5" both give
            // 2.5; because NumberStyles.Number allows decimals, "1,000" becomes "1.000" and is
            // read as 1. Zero, negative and non-numeric input are rejected.
            if (!decimal.TryParse(
                    txtMiktar.Text.Trim().Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal miktar) ||
                miktar <= 0)
            {
                MessageBox.Show("Geçerli ve sıfırdan büyük bir miktar girin.");
                txtMiktar.Focus();
                return;
            }

            string birim = malzeme.Birim;

            // If a unit is picked in cmbBirim it must equal the ingredient's stock unit, ignoring
            // case (e.g. "KG" matches "kg"); with nothing picked the check is skipped. Either way
            // the stored unit is the stock unit.
            if (cmbBirim.SelectedItem is ComboBoxItem comboBirim &&
                !string.Equals(
                    comboBirim.Content?.ToString() ?? "",
                    birim,
                    StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    $"Bu malzemenin stok birimi '{birim}'. Reçetede de aynı birimi kullanın.");
                return;
            }

            try
            {
                using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
                {
                    baglanti.Open();

                    using (SqliteCommand komut = baglanti.CreateCommand())
                    {
                        komut.CommandText = @"
                    INSERT INTO ReceteMalzemeleri
                        (VaryantId, MalzemeAdi, Miktar, Birim)
                    VALUES
                        ($varyantId, $ad, $miktar, $birim)";

                        // The ingredient is stored by name, not by its StokKartlari Id, so the
                        // recipe row relates to stock only through MalzemeAdi.
                        komut.Parameters.AddWithValue("$varyantId", varyant.Id);
                        komut.Parameters.AddWithValue("$ad", malzeme.MalzemeAdi);
                        komut.Parameters.AddWithValue("$miktar", miktar);
                        komut.Parameters.AddWithValue("$birim", birim);

                        komut.ExecuteNonQuery();

                        // Runs only after the insert succeeds; an exception jumps to the catch,
                        // leaving the typed quantity in place for another try.
                        txtMiktar.Clear();
                        ReceteyiYukle(varyant.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Malzeme kaydedilemedi: " + ex.Message);
            }
        }

        private void MalzemeSil_Click(object sender, RoutedEventArgs e)
        {
            VaryantSecenegi? varyant = cmbVaryant.SelectedItem as VaryantSecenegi;
            if (varyant == null)
            {
                MessageBox.Show("Önce ürün ve varyant seçin.");
                return;
            }

            ReceteSatiri? secilen = dgRecete.SelectedItem as ReceteSatiri;
            if (secilen == null)
            {
                MessageBox.Show("Silmek için reçete listesinden bir malzeme seçin.");
                return;
            }

            // Shows the name, quantity and unit so the user can tell apart similar rows before
            // confirming.
            MessageBoxResult onay = MessageBox.Show(
                $"'{secilen.MalzemeAdi}' ({secilen.Miktar} {secilen.Birim}) " +
                "malzemesini bu varyantın reçetesinden silmek istiyor musunuz?",
                "Reçete malzemesini sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (onay != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
                {
                    baglanti.Open();

                    using (SqliteCommand komut = baglanti.CreateCommand())
                    {
                        // Sadece bu varyanta ait ve tamamen aynı ReceteMalzemeleri.Id'sini silir.
                        komut.CommandText = @"
                    DELETE FROM ReceteMalzemeleri
                    WHERE Id = (
                        SELECT Id
                        FROM ReceteMalzemeleri
                        WHERE VaryantId = $varyantId
                          AND MalzemeAdi = $malzemeAdi
                          AND Miktar = $miktar
                          AND Birim = $birim
                        ORDER BY Id
                        LIMIT 1
                    )";

                        // Rows are matched on all four values rather than secilen.Id; with
                        // duplicates such as two identical 100 g rows, the subquery's ORDER BY Id
                        // LIMIT 1 removes only the oldest one.
                        komut.Parameters.AddWithValue("$varyantId", varyant.Id);
                        komut.Parameters.AddWithValue("$malzemeAdi", secilen.MalzemeAdi);
                        komut.Parameters.AddWithValue("$miktar", secilen.Miktar);
                        komut.Parameters.AddWithValue("$birim", secilen.Birim);

                        int silinen = komut.ExecuteNonQuery();

                        // Zero deleted rows means no row with these values remained, for example
                        // if it was removed after the grid was filled.
                        if (silinen > 0)
                        {
                            ReceteyiYukle(varyant.Id);
                            MessageBox.Show("Malzeme reçeteden silindi.");
                        }
                        else
                        {
                            MessageBox.Show("Silinecek malzeme bulunamadı.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Malzeme silinemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the variant handler and both buttons; ordering by Id lists rows in insertion
        /// order, the same order the delete subquery uses to pick among duplicates.
        /// </summary>
        private void ReceteyiYukle(int varyantId)
        {
            Recete.Clear();

            using (SqliteConnection baglanti = new SqliteConnection(Veritabani.BaglantiDizesi))
            {
                baglanti.Open();

                using (SqliteCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = @"
                SELECT Id, MalzemeAdi, Miktar, Birim
                FROM ReceteMalzemeleri
                WHERE VaryantId = $varyantId
                ORDER BY Id";

                    komut.Parameters.AddWithValue("$varyantId", varyantId);

                    using (SqliteDataReader reader = komut.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Recete.Add(new ReceteSatiri
                            {
                                Id = reader.GetInt32(0),
                                MalzemeAdi = reader.GetString(1),
                                Miktar = Convert.ToDecimal(reader.GetValue(2)),
                                Birim = reader.GetString(3)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row types filled by the loaders above; the combo boxes and grid display their
        /// properties.
        /// </summary>
        public class UrunSecenegi
        {
            public int Id { get; set; }
            public string UrunAdi { get; set; } = "";
            public string Kategori { get; set; } = "";
            public string? ImagePath { get; set; }
        }

        public class VaryantSecenegi
        {
            public int Id { get; set; }
            public string VaryantAdi { get; set; } = "";
            public decimal Fiyat { get; set; }
        }

        public class MalzemeSecenegi
        {
            public int Id { get; set; }
            public string MalzemeAdi { get; set; } = "";
            public string Birim { get; set; } = "";
        }

        /// <summary>
        /// Id holds the ReceteMalzemeleri row Id, while the delete matches on the other three
        /// values plus the variant.
        /// </summary>
        public class ReceteSatiri
        {
            public int Id { get; set; }
            public string MalzemeAdi { get; set; } = "";
            public decimal Miktar { get; set; }
            public string Birim { get; set; } = "";
        }
    }
}
