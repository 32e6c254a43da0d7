/*
 * Lists stock cards from the StokWindow's StokKartlari table in a grid, flagging each whose
 * current quantity is at or below its critical level. It also lets the user add a new card or
 * record a stock receipt for the selected card. Both actions validate the form, write to SQLite
 * through a fresh connection and append a row to StokHareketleri as the movement log. They then
 * call StoklariYukle to rebuild the bound Stoklar collection from the database. Quantities typed
 * into text boxes pass through MiktarOku, so comma and dot decimals are both accepted.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace PrileNix;

public partial class StokWindow : Window
{
    /// <summary>
    /// Row shape bound to the grid; Durum is computed at load time and is not read from the
    /// database.
    /// </summary>
    public class StokSatiri
    {
        public int Id { get; set; }
        public string MalzemeAdi { get; set; } = "";
        public string Birim { get; set; } = "";
        public double MevcutMiktar { get; set; }
        public double KritikSeviye { get; set; }

        public string Durum { get; set; } = "";
    }

    /// <summary>
    /// Bound once as the grid's ItemsSource in the constructor, so refreshes clear and refill this
    /// same instance instead of replacing it.
    /// </summary>
    public ObservableCollection<StokSatiri> Stoklar { get; set; } =
        new();

    public StokWindow()
    {
        InitializeComponent();

        Veritabani.Olustur();

        dgStoklar.ItemsSource = Stoklar;

        StoklariYukle();
    }

    private void StoklariYukle()
    {
        // Clearing first makes each call a full reload, which both write handlers use after a
        // successful save.
        Stoklar.Clear();

        using var baglanti =
            new SqliteConnection(Veritabani.BaglantiDizesi);

        baglanti.Open();

        const string sql = @"
                SELECT Id, MalzemeAdi, Birim, MevcutMiktar, KritikSeviye
                FROM StokKartlari
                ORDER BY MalzemeAdi";

        using var komut = baglanti.CreateCommand();
        komut.CommandText = sql;

        using var okuyucu = komut.ExecuteReader();

        // Columns are read by position, so their order must match the SELECT list: 0 Id, 1
        // MalzemeAdi, 2 Birim, 3 MevcutMiktar, 4 KritikSeviye.
        while (okuyucu.Read())
        {
            double mevcutMiktar = okuyucu.GetDouble(3);
            double kritikSeviye = okuyucu.GetDouble(4);

            // Equality counts as critical: with MevcutMiktar 5 and KritikSeviye 5 the row shows
            // "KRİTİK STOK", while 5.01 shows "Normal".
            Stoklar.Add(new StokSatiri
            {
                Id = okuyucu.GetInt32(0),
                MalzemeAdi = okuyucu.GetString(1),
                Birim = okuyucu.GetString(2),
                MevcutMiktar = mevcutMiktar,
                KritikSeviye = kritikSeviye,
                Durum = mevcutMiktar <= kritikSeviye
                    ? "KRİTİK STOK"
                    : "Normal"
            });
        }
    }

    private void StokKartiEkle_Click(
        object sender,
        RoutedEventArgs e)
    {
        string malzeme =
             txtMalzemeAdi.Text.Trim();

        if (string.IsNullOrWhiteSpace(malzeme))
        {
            MessageBox.Show("Malzeme adını girin.");
            txtMalzemeAdi.Focus();
            return;
        }

        // Zero is accepted for the initial stock and the critical level, unlike a receipt, which
        // must be positive; a blank or unparsable box fails MiktarOku and is rejected.
        if (!MiktarOku(txtIlkStok.Text, out double ilkStok)
            || ilkStok < 0)
        {
            MessageBox.Show(
                "İlk stok miktarını sıfır veya daha büyük girin.");
            return;
        }

        if (!MiktarOku(txtKritikSeviye.Text, out double kritikSeviye)
            || kritikSeviye < 0)
        {
            MessageBox.Show(
                "Kritik stok seviyesini sıfır veya daha büyük girin.");
            return;
        }

        if (cmbBirim.SelectedItem
                is not ComboBoxItem birimSeçimi)
        {
            MessageBox.Show("Bir birim seçin.");
            return;
        }

        string birim =
            birimSeçimi.Content?.ToString() ?? "adet";

        try
        {
            using var baglanti =
                new SqliteConnection(
                    Veritabani.BaglantiDizesi);

            baglanti.Open();

            const string sql = @"
                    INSERT INTO StokKartlari
                        (MalzemeAdi, Birim, MevcutMiktar, KritikSeviye)
                    VALUES
                        ($ad, $birim, $miktar, $kritik)";

            using var komut = baglanti.CreateCommand();
            komut.CommandText = sql;

            komut.Parameters.AddWithValue("$ad", malzeme);
            komut.Parameters.AddWithValue("$birim", birim);
            komut.Parameters.AddWithValue("$miktar", ilkStok);
            komut.Parameters.AddWithValue("$kritik", kritikSeviye);

            komut.ExecuteNonQuery();

            // A movement row is written only for a positive opening quantity, so a card created
            // with 0 has no log entry.
            if (ilkStok > 0)
            {
                // last_insert_rowid() returns the rowid of the most recent insert on this
                // connection, which is the StokKartlari row just added, so this command must run
                // on the same connection directly after that insert.
                const string hareketSql = @"
                        INSERT INTO StokHareketleri
                            (StokId, HareketTuru, Miktar, Aciklama, Tarih)
                        VALUES
                            (last_insert_rowid(), 'Giriş', $miktar,
                             'İlk stok kaydı', $tarih)";

                using var hareket =
                    baglanti.CreateCommand();

                hareket.CommandText = hareketSql;
                hareket.Parameters.AddWithValue(
                    "$miktar", ilkStok);

                hareket.Parameters.AddWithValue(
                    "$tarih",
                    DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss"));

                hareket.ExecuteNonQuery();
            }

            // The form is reset only after both inserts succeed; on an error the entered values
            // stay in place for correction.
            txtMalzemeAdi.Clear();
            txtIlkStok.Text = "0";
            txtKritikSeviye.Text = "0";

            StoklariYukle();

            MessageBox.Show(
                "Stok kartı başarıyla eklendi.");
        }
        catch (SqliteException ex)
        when (ex.SqliteErrorCode == 19)
        {
            // SQLite result code 19 is a constraint violation, which is reported here as a
            // duplicate material name; any other failure falls to the general handler below.
            MessageBox.Show(
                "Bu malzeme adı zaten kayıtlı. Mevcut stok kartından stok girişi yapabilirsiniz.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Stok kartı eklenemedi: " + ex.Message);
        }
    }

    private void StokGirisi_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (dgStoklar.SelectedItem
                is not StokSatiri seçili)
        {
            MessageBox.Show(
                "Önce stok listesinden bir malzeme seçin.");
            return;
        }

        // A receipt must be strictly positive; 0 or a negative value is refused before any
        // connection is opened.
        if (!MiktarOku(txtStokGirisMiktari.Text,
                out double miktar)
            || miktar <= 0)
        {
            MessageBox.Show(
                "Stok giriş miktarını sıfırdan büyük girin.");
            return;
        }

        using var baglanti =
            new SqliteConnection(Veritabani.BaglantiDizesi);

        baglanti.Open();

        // The quantity update and its movement record share this transaction, so either both
        // persist or, through Rollback in the catch, neither does.
        using var transaction =
            baglanti.BeginTransaction();

        try
        {
            // The increment is done in SQL from the stored value, not from seçili.MevcutMiktar, so
            // a stale grid row cannot overwrite a newer quantity.
            const string stokSql = @"
                    UPDATE StokKartlari
                    SET MevcutMiktar = MevcutMiktar + $miktar
                    WHERE Id = $id";

            using var stokKomut =
                baglanti.CreateCommand();

            // Microsoft.Data.Sqlite requires each command on a connection with an open transaction
            // to be attached to that transaction explicitly.
            stokKomut.Transaction = transaction;
            stokKomut.CommandText = stokSql;
            stokKomut.Parameters.AddWithValue("$miktar", miktar);
            stokKomut.Parameters.AddWithValue("$id", seçili.Id);
            stokKomut.ExecuteNonQuery();

            const string hareketSql = @"
                    INSERT INTO StokHareketleri
                        (StokId, HareketTuru, Miktar, Aciklama, Tarih)
                    VALUES
                        ($id, 'Giriş', $miktar, 'Manuel stok girişi', $tarih)";

            using var hareket =
                baglanti.CreateCommand();

            hareket.Transaction = transaction;
            hareket.CommandText = hareketSql;
            hareket.Parameters.AddWithValue("$id", seçili.Id);
            hareket.Parameters.AddWithValue("$miktar", miktar);

            hareket.Parameters.AddWithValue(
                "$tarih",
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss"));

            hareket.ExecuteNonQuery();

            transaction.Commit();

            txtStokGirisMiktari.Clear();

            StoklariYukle();

            MessageBox.Show(
                "Stok girişi başarıyla kaydedildi.");
        }
        catch (Exception ex)
        {
            transaction.Rollback();

            MessageBox.Show(
                "Stok girişi yapılamadı: " + ex.Message);
        }
    }
    /// <summary>
    /// Accepts either decimal separator by trimming the text, turning commas into dots and parsing
    /// with the invariant culture, so "12,5" and "12.5" both give 12.5. Returns false, with miktar
    /// set to 0, for empty or non-numeric text.
    /// </summary>
    private bool MiktarOku(
        string metin,
        out double miktar)
    {
        metin = metin
            .Trim()
            .Replace(',', '.');

        return double.TryParse(
            metin,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out miktar);
    }
}
