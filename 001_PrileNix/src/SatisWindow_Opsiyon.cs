/*
 * Edits option groups and their options stored in SQLite. The group list is reloaded from
 * OpsiyonGruplari after each insert. Selecting a group loads its rows from Opsiyonlar by GrupId
 * into the second list. Every query opens its own connection from Veritabani.BaglantiDizesi and
 * disposes it at the end of the method.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace PrileNix;

public partial class OpsiyonWindow : Window
{
    public OpsiyonWindow()
    {
        InitializeComponent();

        // Called before GruplariYukle, so the first query runs only after this call.
        Veritabani.Olustur();

        GruplariYukle();
    }

    private void GruplariYukle()
    {
        // Clearing first makes each call a full reload; it also drops the current selection, which
        // raises SelectionChanged with no selected group.
        lstGruplar.Items.Clear();

        using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
        baglanti.Open();

        using var cmd = baglanti.CreateCommand();
        cmd.CommandText = "SELECT Id, GrupAdi FROM OpsiyonGruplari ORDER BY GrupAdi";

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Rows become GrupItem objects, so the list shows the name while the Id stays
            // available for the option queries.
            lstGruplar.Items.Add(new GrupItem
            {
                Id = r.GetInt32(0),
                Ad = r.GetString(1)
            });
        }
    }

    private void GrupEkle_Click(object sender, RoutedEventArgs e)
    {
        // The text is trimmed, so stored names carry no leading or trailing spaces.
        string ad = txtGrupAdi.Text.Trim();

        if (string.IsNullOrWhiteSpace(ad))
        {
            MessageBox.Show("Grup adını girin.");
            return;
        }

        using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
        baglanti.Open();

        using var cmd = baglanti.CreateCommand();
        // The name is passed as a parameter, so quotes or other characters in it are stored as
        // typed.
        cmd.CommandText = "INSERT INTO OpsiyonGruplari (GrupAdi) VALUES ($ad)";
        cmd.Parameters.AddWithValue("$ad", ad);
        cmd.ExecuteNonQuery();

        txtGrupAdi.Clear();
        // Reloading shows the new group in name order; the previous selection is not restored.
        GruplariYukle();
    }

    private void OpsiyonEkle_Click(object sender, RoutedEventArgs e)
    {
        // Options need a group Id, so nothing is inserted without a selected GrupItem.
        if (lstGruplar.SelectedItem is not GrupItem grup)
        {
            MessageBox.Show("Önce bir opsiyon grubu seçin.");
            return;
        }

        string ad = txtOpsiyonAdi.Text.Trim();

        if (string.IsNullOrWhiteSpace(ad))
        {
            MessageBox.Show("Seçenek adını girin.");
            return;
        }

        using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
        baglanti.Open();

        using var cmd = baglanti.CreateCommand();
        cmd.CommandText = "INSERT INTO Opsiyonlar (GrupId, OpsiyonAdi) VALUES ($grupId, $ad)";
        cmd.Parameters.AddWithValue("$grupId", grup.Id);
        cmd.Parameters.AddWithValue("$ad", ad);
        cmd.ExecuteNonQuery();

        txtOpsiyonAdi.Clear();
        // Only the selected group's options are reloaded; the group list stays as it is.
        OpsiyonlariYukle(grup.Id);
    }

    private void lstGruplar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // lstOpsiyonlar can still be null if this handler fires before that field is assigned
        // during InitializeComponent.
        if (lstOpsiyonlar is null)
        {
            return;
        }

        // A cleared selection is not a GrupItem, so in that case the options list keeps its
        // previous rows.
        if (lstGruplar.SelectedItem is GrupItem grup)
        {
            OpsiyonlariYukle(grup.Id);
        }
    }

    private void OpsiyonlariYukle(int grupId)
    {
        lstOpsiyonlar.Items.Clear();

        using var baglanti = new SqliteConnection(Veritabani.BaglantiDizesi);
        baglanti.Open();

        using var cmd = baglanti.CreateCommand();
        // Rows are ordered by Id rather than by name, so options appear in Id order.
        cmd.CommandText = "SELECT OpsiyonAdi FROM Opsiyonlar WHERE GrupId = $id ORDER BY Id";
        cmd.Parameters.AddWithValue("$id", grupId);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lstOpsiyonlar.Items.Add(r.GetString(0));
        }
    }

    private class GrupItem
    {
        public int Id { get; set; }

        public string Ad { get; set; } = "";

        /// <summary>
        /// The list box displays each item through ToString, so this sets the text shown for every
        /// group.
        /// </summary>
        public override string ToString()
        {
            return Ad;
        }
    }
}
