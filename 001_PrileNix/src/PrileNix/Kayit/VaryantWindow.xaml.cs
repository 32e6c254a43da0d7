/*
 * WPF window for one product at a time: the user picks a product and an option group from combo
 * boxes, links them, and adds or deletes named, priced variants of that product, all stored in the
 * local SQLite database. The constructor ensures the schema exists, binds three observable
 * collections to the controls, then fills products and groups. Each handler opens its own
 * short-lived connection, validates input with message boxes before writing, and after a change
 * reloads the variant list from the database through VaryantlariYukle instead of editing the
 * collection in place.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace PrileNix
{
    public partial class VaryantWindow : Window
    {
        /// <summary>
        /// Filled by UrunleriYukle, so each item's Id is an Urunler row Id that the handlers below
        /// use as UrunId.
        /// </summary>
        public ObservableCollection<UrunSecenegi> Urunler { get; set; }
            = new();

        public ObservableCollection<GrupSecenegi> Gruplar { get; set; }
            = new();

        /// <summary>
        /// Holds only the selected product's variants, because VaryantlariYukle clears it before
        /// every reload.
        /// </summary>
        public ObservableCollection<Varyant> Varyantlar { get; set; }
            = new();

        public VaryantWindow()
        {
            InitializeComponent();

            // Creates the folder and tables if missing, so the SELECTs below don't fail on a fresh
            // database file.
            Veritabani.Olustur();

            // Binding before loading lets the later Clear and Add calls reach the controls through
            // the collections' change notifications.
            cmbUrun.ItemsSource = Urunler;
            cmbGrup.ItemsSource = Gruplar;
            dgVaryantlar.ItemsSource = Varyantlar;

            UrunleriYukle();
            GruplariYukle();
        }

        private void UrunleriYukle()
        {
            // Clearing first keeps repeated calls from duplicating entries.
            Urunler.Clear();

            using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
            baglanti.Open();

            using var komut = baglanti.CreateCommand();
            // GetString(1) relies on UrunAdi being NOT NULL in the schema; the ORDER BY makes the
            // combo box list alphabetical.
            komut.CommandText = "SELECT Id, UrunAdi FROM Urunler ORDER BY UrunAdi";

            using var reader = komut.ExecuteReader();

            while (reader.Read())
            {
                Urunler.Add(new UrunSecenegi
                {
                    Id = reader.GetInt32(0),
                    UrunAdi = reader.GetString(1)
                });
            }

            // With any products the alphabetically first one is preselected; with none
            // SelectedItem stays null, and every handler then stops at its "select first" message.
            if (Urunler.Count > 0)
                cmbUrun.SelectedIndex = 0;
        }

        /// <summary>
        /// Same pattern as UrunleriYukle, for OpsiyonGruplari; the group choice is only read by
        /// GrupAta_Click.
        /// </summary>
        private void GruplariYukle()
        {
            Gruplar.Clear();

            using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
            baglanti.Open();

            using var komut = baglanti.CreateCommand();
            komut.CommandText = "SELECT Id, GrupAdi FROM OpsiyonGruplari ORDER BY GrupAdi";

            using var reader = komut.ExecuteReader();

            while (reader.Read())
            {
                Gruplar.Add(new GrupSecenegi
                {
                    Id = reader.GetInt32(0),
                    Ad = reader.GetString(1)
                });
            }

            if (Gruplar.Count > 0)
                cmbGrup.SelectedIndex = 0;
        }

        /// <summary>
        /// A change to a non-null product replaces the grid contents with that product's variants;
        /// a null selection leaves the grid as it was.
        /// </summary>
        private void cmbUrun_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbUrun.SelectedItem is UrunSecenegi urun)
                VaryantlariYukle(urun.Id);
        }

        private void GrupAta_Click(object sender, RoutedEventArgs e)
        {
            if (cmbUrun.SelectedItem is not UrunSecenegi urun ||
                cmbGrup.SelectedItem is not GrupSecenegi grup)
            {
                MessageBox.Show(
                    "Önce ürün ve opsiyon grubu seçin.");
                return;
            }

            try
            {
                using var baglanti =
                    new SqliteConnection(
                        Veritabani.BaglantiDizesi);

                baglanti.Open();

                using var komut =
                    baglanti.CreateCommand();

                // The composite primary key on (UrunId, GrupId) turns a repeat insert into a
                // silent no-op under OR IGNORE, so ExecuteNonQuery returns 0 and the "already
                // assigned" message is shown; e.g. linking group 3 to product 5 twice yields 1,
                // then 0.
                komut.CommandText = @"
                    INSERT OR IGNORE INTO UrunOpsiyonGruplari (UrunId, GrupId)
                    VALUES ($urunId, $grupId)";

                komut.Parameters.AddWithValue(
                    "$urunId", urun.Id);

                komut.Parameters.AddWithValue(
                    "$grupId", grup.Id);

                int etkilenen =
                    komut.ExecuteNonQuery();

                MessageBox.Show(
                    etkilenen > 0
                    ? $"{grup.Ad} grubu {urun.UrunAdi} ürününe atandı."
                    : "Bu grup zaten bu ürüne atanmış.");
            }
            catch (Exception ex)
            {
                // Any database error is reported and the window stays usable; nothing else was
                // changed.
                MessageBox.Show(
                    "Grup atanamadı: " + ex.Message);
            }
        }

        private void VaryantEkle_Click(object sender, RoutedEventArgs e)
        {
            if (cmbUrun.SelectedItem is not UrunSecenegi urun)
            {
                MessageBox.Show("Önce ürün seçin.");
                return;
            }

            string varyantAdi =
                txtVaryantAdi.Text.Trim();

            // Strips the lira sign and all spaces, so "₺ 120,50" becomes "120,50".
            string fiyatMetni =
                txtVaryantFiyat.Text.Trim()
                    .Replace("₺", "")
                    .Replace(" ", "");

            // First attempt uses Turkish rules with group separators disallowed, so the comma is
            // the decimal mark: "120,50" parses to 120.50, while "120.50" fails here because '.'
            // would be a group separator.
            bool fiyatGecerli =
                decimal.TryParse(
                    fiyatMetni,
                    System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                    CultureInfo.GetCultureInfo("tr-TR"),
                    out decimal fiyat);

            if (!fiyatGecerli)
            {
                // Fallback turns commas into dots and parses invariantly, so "120.50" gives
                // 120.50; since no commas remain, the invariant group separator allowed by Number
                // can't appear.
                fiyatGecerli =
                    decimal.TryParse(
                        fiyatMetni.Replace(',', '.'),
                        System.Globalization.NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out fiyat);
            }

            // The name is checked before the price result, so with both inputs bad only the name
            // message is shown.
            if (string.IsNullOrWhiteSpace(varyantAdi))
            {
                MessageBox.Show("Varyant adını girin.");
                return;
            }

            // Zero is accepted as a price; only negatives and unparsable text are rejected.
            if (!fiyatGecerli || fiyat < 0)
            {
                MessageBox.Show(
                    "Geçerli bir fiyat girin. Örnek: 120 veya 120,50");
                return;
            }

            try
            {
                using var baglanti =
                    new SqliteConnection(
                        Veritabani.BaglantiDizesi);

                baglanti.Open();

                using (var kontrol =
                    baglanti.CreateCommand())
                {
                    // SQLite's NOCASE folds only ASCII letters, so "Orta" matches "orta" but
                    // "Büyük" and "BÜYÜK" count as different names.
                    kontrol.CommandText = @"
                        SELECT COUNT(*)
                        FROM Varyantlar
                        WHERE UrunId = $urunId
                          AND VaryantAdi = $ad COLLATE NOCASE";

                    kontrol.Parameters.AddWithValue(
                        "$urunId",
                        urun.Id);

                    kontrol.Parameters.AddWithValue(
                        "$ad",
                        varyantAdi);

                    // COUNT(*) comes back as a 64-bit integer, hence the conversion rather than a
                    // cast.
                    int varMi =
                        Convert.ToInt32(
                            kontrol.ExecuteScalar());

                    if (varMi > 0)
                    {
                        MessageBox.Show(
                            "Bu varyant bu üründe zaten var.");

                        return;
                    }
                }

                // Reached only when no same-named variant exists for this product; the same open
                // connection is reused.
                using var komut =
                    baglanti.CreateCommand();

                komut.CommandText = @"
                    INSERT INTO Varyantlar (UrunId, VaryantAdi, Fiyat)
                    VALUES ($urunId, $ad, $fiyat)";

                komut.Parameters.AddWithValue(
                    "$urunId",
                    urun.Id);

                komut.Parameters.AddWithValue(
                    "$ad",
                    varyantAdi);

                // Fiyat is a REAL column, so the stored value is read back through
                // Convert.ToDecimal in VaryantlariYukle.
                komut.Parameters.AddWithValue(
                    "$fiyat",
                    fiyat);

                komut.ExecuteNonQuery();

                // Inputs are cleared only after a successful insert; on an error the text stays
                // for correction.
                txtVaryantAdi.Clear();
                txtVaryantFiyat.Clear();

                // Reloading rather than adding locally gives the grid the new row's database Id
                // and keeps the name ordering.
                VaryantlariYukle(urun.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Varyant kaydedilemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from the selection handler and after each add or delete. It has no try block of
        /// its own: inside VaryantEkle_Click and VaryantSil_Click its errors reach their catch
        /// messages, while from cmbUrun_SelectionChanged they are not caught here.
        /// </summary>
        private void VaryantlariYukle(int urunId)
        {
            Varyantlar.Clear();

            using var baglanti =
                new SqliteConnection(
                    Veritabani.BaglantiDizesi);

            baglanti.Open();

            using var komut =
                baglanti.CreateCommand();

            komut.CommandText = @"
                SELECT Id, VaryantAdi, Fiyat
                FROM Varyantlar
                WHERE UrunId = $urunId
                ORDER BY VaryantAdi";

            komut.Parameters.AddWithValue(
                "$urunId",
                urunId);

            using var reader =
                komut.ExecuteReader();

            while (reader.Read())
            {
                Varyantlar.Add(new Varyant
                {
                    Id = reader.GetInt32(0),
                    VaryantAdi = reader.GetString(1),
                    Fiyat = Convert.ToDecimal(
                        reader.GetValue(2)
                    )
                });
            }
        }

        /// <summary>
        /// Needs both a selected product and a selected grid row, asks for Yes/No confirmation,
        /// refuses while recipe rows point at the variant, then deletes and reloads.
        /// </summary>
        private void VaryantSil_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (cmbUrun.SelectedItem
                is not UrunSecenegi urun ||
                dgVaryantlar.SelectedItem
                is not Varyant secilenVaryant)
            {
                MessageBox.Show(
                    "Silmek için listeden bir varyant seçin.");

                return;
            }

            var cevap =
                MessageBox.Show(
                    $"'{secilenVaryant.VaryantAdi}' varyantını silmek istediğine emin misin?",
                    "Varyant silme onayı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

            // Closing the dialog or choosing No both leave the data untouched.
            if (cevap != MessageBoxResult.Yes)
                return;

            try
            {
                using var baglanti =
                    new SqliteConnection(
                        Veritabani.BaglantiDizesi);

                baglanti.Open();

                using (var kontrol =
                    baglanti.CreateCommand())
                {
                    // Any ReceteMalzemeleri row with this VaryantId blocks the delete, and the
                    // user is told to unlink it first.
                    kontrol.CommandText = @"
                    SELECT COUNT(*)
                    FROM ReceteMalzemeleri
                    WHERE VaryantId = $id";

                    kontrol.Parameters.AddWithValue(
                        "$id",
                        secilenVaryant.Id);

                    int receteSayisi =
                        Convert.ToInt32(
                            kontrol.ExecuteScalar());

                    if (receteSayisi > 0)
                    {
                        MessageBox.Show(
                            "Bu varyanta reçete malzemeleri bağlı. Önce reçete yönetiminden bağlantıyı kaldırmalısın.",
                            "Varyant silinemedi",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }
                }

                using var komut =
                    baglanti.CreateCommand();

                // Matching UrunId as well as Id means a variant that does not belong to the
                // currently selected product is not deleted.
                komut.CommandText = @"
                    DELETE FROM Varyantlar
                    WHERE Id = $id AND UrunId = $urunId";

                komut.Parameters.AddWithValue(
                    "$id",
                    secilenVaryant.Id);

                komut.Parameters.AddWithValue(
                    "$urunId",
                    urun.Id);

                // The affected row count is not checked; the reload below shows the outcome either
                // way.
                komut.ExecuteNonQuery();

                VaryantlariYukle(urun.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Varyant silinemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Row shapes for the combo boxes and grid; string properties start empty so they are never
        /// null before being filled.
        /// </summary>
        public class UrunSecenegi
        {
            public int Id { get; set; }
            public string UrunAdi { get; set; } = "";
        }

        public class GrupSecenegi
        {
            public int Id { get; set; }
            public string Ad { get; set; } = "";
        }

        public class Varyant
        {
            public int Id { get; set; }
            public string VaryantAdi { get; set; } = "";
            public decimal Fiyat { get; set; }
        }
    }
}
