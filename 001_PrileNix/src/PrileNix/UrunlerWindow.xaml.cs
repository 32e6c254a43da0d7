/*
 * Shows the product list from the Urunler table with the newest first, and adds products entered
 * in the form. A new product is saved through Veritabani.UrunKaydet and then inserted at the top
 * of the bound UrunListesi. This keeps the grid in the same order as a fresh load without querying
 * again.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace PrileNix;

/// <summary>
/// Grid row for a product; it carries only name, category and price, not the database Id.
/// </summary>
public class Urun
{
    public string UrunAdi { get; set; } = "";
    public string Kategori { get; set; } = "";
    public decimal Fiyat { get; set; }
}

public partial class UrunlerWindow : Window
{
    public ObservableCollection<Urun> UrunListesi { get; set; } = new();

    public UrunlerWindow()
    {
        InitializeComponent();
        Veritabani.Olustur();

        dgUrunler.ItemsSource = UrunListesi;
        // Preselects the first category so the form starts with a valid selection; it is reset to
        // the same index after each save.
        cmbKategori.SelectedIndex = 0;

        UrunleriYukle();
    }

    private void UrunleriYukle()
    {
        UrunListesi.Clear();

        using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
        baglanti.Open();

        using var komut = baglanti.CreateCommand();
        // Id DESC puts the newest products first, the same position UrunEkle_Click uses when it
        // inserts locally.
        komut.CommandText = "SELECT UrunAdi, Kategori, Fiyat FROM Urunler ORDER BY Id DESC";

        using var okuyucu = komut.ExecuteReader();
        while (okuyucu.Read())
        {
            UrunListesi.Add(new Urun
            {
                UrunAdi = okuyucu.GetString(0),
                Kategori = okuyucu.GetString(1),
                Fiyat = okuyucu.GetDecimal(2)
            });
        }
    }

    private void UrunEkle_Click(object sender, RoutedEventArgs e)
    {
        string urunAdi = txtUrunAdi.Text.Trim();
        if (string.IsNullOrWhiteSpace(urunAdi))
        {
            MessageBox.Show("Lütfen ürün adını girin.");
            txtUrunAdi.Focus();
            return;
        }

        if (cmbKategori.SelectedItem is not ComboBoxItem seçiliKategori)
        {
            MessageBox.Show("Lütfen bir kategori seçin.");
            return;
        }

        // Strips the ₺ sign and turns commas into dots before invariant parsing, so "120,50 ₺"
        // becomes 120.50; negative prices are rejected below.
        string fiyatMetni = txtFiyat.Text.Trim().Replace("₺", "").Replace(',', '.');

        if (!decimal.TryParse(fiyatMetni, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal fiyat) || fiyat < 0)
        {
            MessageBox.Show("Geçerli bir fiyat girin. Örnek: 120 veya 120,50");
            txtFiyat.Focus();
            return;
        }

        string kategori = seçiliKategori.Content?.ToString() ?? "Diğer";

        try
        {
            Veritabani.UrunKaydet(urunAdi, kategori, fiyat);

            // The product is added to the list only after UrunKaydet returns without throwing, so
            // a failed save leaves the grid unchanged.
            UrunListesi.Insert(0, new Urun
            {
                UrunAdi = urunAdi,
                Kategori = kategori,
                Fiyat = fiyat
            });

            txtUrunAdi.Clear();
            txtFiyat.Clear();
            cmbKategori.SelectedIndex = 0;
            txtUrunAdi.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ürün kaydedilemedi: " + ex.Message);
        }
    }
}
