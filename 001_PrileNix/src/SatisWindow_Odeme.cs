/*
 * Runs the payment step for a sales cart: it shows the shared cart rows in a grid, keeps a
 * whole-cart discount, and lets the user pick a payment method. Each payment button goes through
 * Ode, which checks the cart and asks for confirmation. Only after the user confirms does Ode
 * report the chosen method through the caller's callback and then set DialogResult. Totals are
 * recomputed from the cart on every read, so changed rows show up on the next refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;

namespace PrileNix;

public partial class OdemeWindow : Window
{
    /// <summary>
    /// This is the same collection instance the caller passed in, bound directly to the grid, so
    /// the grid and the caller work on the same rows.
    /// </summary>
    private readonly ObservableCollection<SatisWindow.SepetSatiri> _sepet;

    /// <summary>
    /// Receives the chosen method's display name after the user confirms.
    /// </summary>
    private readonly Action<string> _odemeSecildi;

    /// <summary>
    /// Holds the discount in currency units, not as a percentage; Indirim_Click only stores values
    /// between 0 and the gross total at that moment.
    /// </summary>
    private decimal _indirim;

    public decimal Indirim => _indirim;

    public string SiparisNotu => txtNot.Text ?? "";

    private decimal BrutToplam => _sepet.Sum(x => x.Tutar);

    /// <summary>
    /// Net is gross minus discount, e.g. a gross of 150.00 with a 20.00 discount gives 130.00.
    /// </summary>
    private decimal NetToplam => BrutToplam - _indirim;

    public OdemeWindow(
        ObservableCollection<SatisWindow.SepetSatiri> sepet,
        Action<string> odemeSecildi,
        string personelAdi = "Deniz")
    {
        InitializeComponent();

        _sepet = sepet;
        _odemeSecildi = odemeSecildi;

        dgOdeme.ItemsSource = _sepet;

        txtPersonel.Text = "Personel Adı: " + personelAdi;
        txtSaat.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

        // Shows the initial net total, which equals the gross total because the discount starts at
        // 0.
        ToplamGuncelle();
    }

    private void ToplamGuncelle()
    {
        txtToplam.Text = NetToplam.ToString("N2") + " ₺";
        SecilenTutarGuncelle();
    }

    private void SecilenTutarGuncelle()
    {
        // Sums only the selected rows and ignores the discount, e.g. selecting rows of 40 and 25
        // shows 65.00.
        decimal toplam = dgOdeme.SelectedItems.OfType<SatisWindow.SepetSatiri>().Sum(x => x.Tutar);

        txtSecilenTutar.Text = toplam.ToString("N2") + " ₺";
    }

    private void dgOdeme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SecilenTutarGuncelle();
    }

    private void Not_Click(object sender, RoutedEventArgs e)
    {
        string mevcut = txtNot.Text ?? "";
        // InputBox returns an empty string on Cancel, and that value is then stored as the note.
        string yeni = Interaction.InputBox(
            "Sipariş notunu yaz:",
            "Sipariş Notu",
            mevcut);

        txtNot.Text = yeni;
    }

    private void Nakit_Click(object sender, RoutedEventArgs e)
    {
        Ode("Nakit");
    }

    private void KrediKarti_Click(object sender, RoutedEventArgs e)
    {
        Ode("Kredi Kartı");
    }

    private void Diger_Click(object sender, RoutedEventArgs e)
    {
        string[] odemeYontemleri =
        {
            "Multinet",
            "Edenred",
            "Pluxee",
            "Metropol",
            "Setcard",
            "Tokenflex",
            "Trendyol Yemek",
            "Yemeksepeti",
            "Migros Yemek"
        };

        // Builds a 1-based numbered list, so the number typed maps to index no - 1.
        string menu = string.Join(
            Environment.NewLine,
            odemeYontemleri.Select((x, i) => $"{i + 1}. {x}"));

        string secim = Interaction.InputBox(
            menu + Environment.NewLine + Environment.NewLine + "Ödeme yönteminin numarasını gir:",
            "Diğer Ödeme Yöntemleri",
            "1");

        // Non-numeric input, including the empty string from Cancel, ends the handler without a
        // message.
        if (!int.TryParse(secim, out int no))
        {
            return;
        }

        if (no < 1 || no > odemeYontemleri.Length)
        {
            MessageBox.Show("Geçerli bir ödeme yöntemi seç.");
            return;
        }

        Ode(odemeYontemleri[no - 1]);
    }

    private void Indirim_Click(object sender, RoutedEventArgs e)
    {
        string cevap = Interaction.InputBox(
            "İndirim tutarını TL olarak gir:",
            "İndirim",
            _indirim.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")));

        // Cancel or blank input keeps the current discount.
        if (string.IsNullOrWhiteSpace(cevap))
        {
            return;
        }

        cevap = cevap.Trim();

        var kulturTr = CultureInfo.GetCultureInfo("tr-TR");
        var kulturInvariant = CultureInfo.InvariantCulture;

        // Tries the Turkish format first with group separators disallowed, so "12,50" reads as
        // 12.50. "12.50" fails there because the dot is only a group separator in tr-TR, and the
        // invariant fallback then reads it as 12.5.
        bool basarili =
            decimal.TryParse(
                cevap,
                NumberStyles.Number & ~NumberStyles.AllowThousands,
                kulturTr,
                out decimal indirim);

        if (!basarili)
        {
            basarili =
                decimal.TryParse(
                    cevap,
                    NumberStyles.Number,
                    kulturInvariant,
                    out indirim);
        }

        // The upper bound is the gross total, so an accepted discount cannot make the net total
        // negative at the time it is set.
        if (!basarili || indirim < 0 || indirim > BrutToplam)
        {
            MessageBox.Show("İndirim 0 ile sepet toplamı arasında olmalı.");
            return;
        }

        _indirim = indirim;
        ToplamGuncelle();
    }

    private void Ode(string yontem)
    {
        if (_sepet.Count == 0)
        {
            MessageBox.Show("Sepet boş.");
            return;
        }

        // Rechecked at payment time because NetToplam is recomputed from the current cart rows
        // rather than stored together with the discount.
        if (NetToplam < 0)
        {
            MessageBox.Show("İndirim toplam tutardan fazla olamaz.");
            return;
        }

        string mesaj =
            $"Ödeme yöntemi: {yontem}\n" +
            $"Ara toplam: {BrutToplam:N2} ₺\n" +
            $"İndirim: {_indirim:N2} ₺\n" +
            $"Ödenecek: {NetToplam:N2} ₺\n\n" +
            "Satışı tamamlamak istiyor musun?";

        var sonuc = MessageBox.Show(
            mesaj,
            "Ödeme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (sonuc != MessageBoxResult.Yes)
        {
            return;
        }

        // The callback runs before DialogResult is set, so the caller gets the method before the
        // dialog closes.
        _odemeSecildi(yontem);

        DialogResult = true;
    }
}
