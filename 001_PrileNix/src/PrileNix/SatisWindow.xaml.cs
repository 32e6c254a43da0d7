/*
 * Runs a point-of-sale screen backed by SQLite. It loads products into Urunler, filters them into
 * GorunenUrunler by the selected category, and has the cashier pick a variant through two modal
 * choices: first the type, then the size. The chosen variant goes into the Sepet cart. Every cart
 * change ends in SepetBilgisiGuncelle, which rebinds the grid and recomputes the labels.
 * Completing a sale opens the payment window. In one transaction it then ensures the sales tables
 * exist, writes the sale header and its lines, and deducts each line's recipe ingredients from
 * stock, so any failure undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace PrileNix;

public partial class SatisWindow : Window
{
    /// <summary>
    /// Urunler holds every product read from the database in name order; GorunenUrunler is refilled
    /// from it whenever the active category changes.
    /// </summary>
    public ObservableCollection<UrunSecenegi> Urunler { get; } = new();
    public ObservableCollection<UrunSecenegi> GorunenUrunler { get; } = new();
    /// <summary>
    /// Always starts with "Tümü", followed by the distinct non-blank product categories in sorted
    /// order.
    /// </summary>
    public ObservableCollection<string> Kategoriler { get; } = new();
    /// <summary>
    /// Holds one line per product and variant pair, because SepeteEkle merges repeat additions into
    /// the existing line.
    /// </summary>
    public ObservableCollection<SepetSatiri> Sepet { get; } = new();

    /// <summary>
    /// "Tümü" is the sentinel for no filtering; GorunenUrunleriFiltrele compares against this exact
    /// string.
    /// </summary>
    private string _aktifKategori = "Tümü";

    /// <summary>
    /// One ingredient row of a variant's recipe, used only while ReceteStoktanDus deducts stock.
    /// </summary>
    private sealed class ReceteSatiri
    {
        public string MalzemeAdi { get; set; } = "";
        public decimal Miktar { get; set; }
        public string Birim { get; set; } = "";
    }

    public SatisWindow()
    {
        InitializeComponent();

        // The window is its own binding source, so XAML can bind to the public collections.
        DataContext = this;
        dgSepet.ItemsSource = Sepet;

        // Fills products, categories and the visible list first; then SepetBilgisiGuncelle shows
        // zero totals for the empty cart.
        UrunleriYukle();
        SepetBilgisiGuncelle();
    }

    /// <summary>
    /// Clears all three collections, reads the products sorted by name, rebuilds the category list
    /// and reapplies the current filter, so calling it again replaces the data rather than
    /// appending to it.
    /// </summary>
    private void UrunleriYukle()
    {
        Urunler.Clear();
        GorunenUrunler.Clear();
        Kategoriler.Clear();

        using var conn = new SqliteConnection(Veritabani.BaglantiDizesi);
        conn.Open();

        using var cmd = conn.CreateCommand();

        cmd.CommandText =
        @"
                SELECT Id, UrunAdi, Kategori
                FROM Urunler
                ORDER BY UrunAdi;";

        using var reader = cmd.ExecuteReader();

        // Product images are looked up by id in this folder, e.g. product 7 maps to 7.jpg.
        var gorselKlasoru = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "PrileNix",
            "UrunGorselleri");

        while (reader.Read())
        {
            var id = reader.GetInt32(0);

            // A NULL category becomes "Diğer", so the product still gets a category button.
            var kategori =
                reader.IsDBNull(2)
                ? "Diğer"
                : reader.GetString(2);

            var gorselYolu = Path.Combine(
                gorselKlasoru,
                $"{id}.jpg");
            
            // An empty ImagePath means the product has no image file.
            var imagePath =
                File.Exists(gorselYolu)
                    ? gorselYolu
                    : "";
            
            Urunler.Add(new UrunSecenegi
            {
                Id = id,
                UrunAdi = reader.GetString(1),
                Kategori = kategori,
                ImagePath = imagePath
            });
        }

        // "Tümü" goes in first so it leads the list; Distinct is case-sensitive, so categories
        // that differ only in case stay separate entries.
        Kategoriler.Add("Tümü");

        foreach (var kategori in Urunler
                     .Select(x => x.Kategori)
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct()
                     .OrderBy(x => x))
        {
            Kategoriler.Add(kategori);
        }

        GorunenUrunleriFiltrele();
    }
    
    /// <summary>
    /// The clicked button's Tag carries the category name; clicks from anything but a button with a
    /// Tag are ignored.
    /// </summary>
    private void Kategori_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        if (button.Tag is null)
            return;

        _aktifKategori = button.Tag.ToString()
                         ?? "Tümü";

        GorunenUrunleriFiltrele();
    }
    /// <summary>
    /// Refills the same collection instance so bound controls keep their binding; category matching
    /// is exact and case-sensitive, and product name order from Urunler is kept.
    /// </summary>
    private void GorunenUrunleriFiltrele()
    {
        GorunenUrunler.Clear();

        var urunler =
            _aktifKategori == "Tümü"
                ? Urunler
                : Urunler.Where(x =>
                    x.Kategori == _aktifKategori);

        foreach (var urun in urunler)
        {
            GorunenUrunler.Add(urun);
        }
    }

    /// <summary>
    /// The card's Tag must be an UrunSecenegi. From its variants this derives the types, asks for a
    /// type, then a size among that type's variants, and adds one unit of the chosen variant to the
    /// cart. Closing a dialog or an empty result at any step stops without changes.
    /// </summary>
    private void UrunKarti_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not UrunSecenegi urun)
            return;

        var varyantlar = VaryantlariGetir(urun.Id);

        if (varyantlar.Count == 0)
        {
            MessageBox.Show(
                $"{urun.UrunAdi} için varyant tanımlanmamış.",
                "Ürün bilgisi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }
        // Only names starting with "Sıcak -" or "Soğuk -" yield a type; others return "" and are
        // dropped, e.g. "Sıcak - Small", "Soğuk - Large" and "Tek" give the options Sıcak and
        // Soğuk.
        var turSecenekleri = varyantlar
            .Select(v => VaryantTuruBul(v.VaryantAdi))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (turSecenekleri.Count == 0)
        {
            MessageBox.Show(
                $"{urun.UrunAdi} için önce boy bazlı varyantları tanımlamalısın.\n\n" +
                "Örnek varyant adları:\n" +
                "Sıcak - Small\n" +
                "Sıcak - Medium\n" +
                "Sıcak - Large\n" +
                "Soğuk - Small\n" +
                "Soğuk - Medium\n" +
                "Soğuk - Large\n\n" +
                "Her boyun fiyatını ve reçetesini kendi varyantına gir.",
                "Boy varyantları eksik",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var secilenTur = SecimPenceresiGoster(
            urun.UrunAdi,
            "İçecek türünü seçin",
            turSecenekleri);

        // Null here means the dialog was cancelled or closed.
        if (string.IsNullOrWhiteSpace(secilenTur))
            return;

        var secilenTurVaryantlari = varyantlar
            .Where(v => string.Equals(
                VaryantTuruBul(v.VaryantAdi),
                secilenTur,
                StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        if (secilenTurVaryantlari.Count == 0)
        {
            MessageBox.Show(
                $"{secilenTur} için boy seçeneği bulunamadı.",
                "Boy seçimi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Each caption pairs the size with the price, e.g. a "Sıcak - Medium" variant priced 45
        // gives "Medium - 45.00 ₺" using the current culture's separators.
        var boyBasliklari = secilenTurVaryantlari
            .Select(v =>
                $"{VaryantBoyunuBul(v.VaryantAdi)} - {v.Fiyat:N2} ₺")
            .ToList();

        var secilenBoy = SecimPenceresiGoster(
            $"{urun.UrunAdi} - {secilenTur}",
            "Boy seçin",
            boyBasliklari);

        if (string.IsNullOrWhiteSpace(secilenBoy))
            return;

        // The picked caption is mapped back to its variant by position; captions and
        // secilenTurVaryantlari share the same order, and with identical captions IndexOf returns
        // the first.
        var secilenIndex = boyBasliklari.IndexOf(secilenBoy);

        // Rejects a result that is not one of the offered captions.
        if (secilenIndex < 0 || secilenIndex >= secilenTurVaryantlari.Count)
            return;

        SepeteEkle(
            urun,
            secilenTurVaryantlari[secilenIndex],
            1);
    }
    
    /// <summary>
    /// Matches the prefix including " -", culture-aware and ignoring case, so "soğuk - Large"
    /// yields "Soğuk"; any other name yields "".
    /// </summary>
    private static string VaryantTuruBul(string varyantAdi)
    {
        if (varyantAdi.StartsWith(
                "Sıcak -",
                StringComparison.CurrentCultureIgnoreCase))
        {
            return "Sıcak";
        }

        if (varyantAdi.StartsWith(
                "Soğuk -",
                StringComparison.CurrentCultureIgnoreCase))
        {
            return "Soğuk";
        }

        return "";
    }

    /// <summary>
    /// Returns the trimmed text after the first hyphen, e.g. "Sıcak - Small" gives "Small" and
    /// "Sıcak - Extra - Large" gives "Extra - Large"; a name without a hyphen is returned whole,
    /// trimmed.
    /// </summary>
    private static string VaryantBoyunuBul(string varyantAdi)
    {
        var tireIndex = varyantAdi.IndexOf('-');

        if (tireIndex < 0)
            return varyantAdi.Trim();

        return varyantAdi
            .Substring(tireIndex + 1)
            .Trim();
    }

    /// <summary>
    /// Builds a modal window in code with one button per option and blocks until it closes. It
    /// returns the clicked option's string, or null on İptal or when the window is closed.
    /// </summary>
    private string? SecimPenceresiGoster(
        string baslik,
        string aciklama,
        List<string> secenekler)
    {
        // Captured by the button handlers and left null unless an option button is clicked.
        string? secim = null;

        var pencere = new Window
        {
            Title = baslik,
            Owner = this,
            Width = 430,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            ShowInTaskbar = false
        };

        var root = new StackPanel
        {
            Margin = new Thickness(20)
        };

        root.Children.Add(new TextBlock
        {
            Text = aciklama,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.SaddleBrown,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var butonlarPanel = new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };

        foreach (var secenek in secenekler)
        {
            var btn = new Button
            {
                Content = secenek,
                MinWidth = 150,
                MinHeight = 58,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(14, 10, 14, 10),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(
                    Color.FromRgb(121, 85, 61)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Each handler records its own list element, so the returned string is reference- and
            // value-equal to an entry of secenekler, which the caller's IndexOf relies on.
            btn.Click += (_, _) =>
            {
                secim = secenek;
                pencere.DialogResult = true;
                pencere.Close();
            };

            butonlarPanel.Children.Add(btn);
        }

        root.Children.Add(butonlarPanel);

        var iptalButton = new Button
        {
            Content = "İptal",
            Width = 90,
            Padding = new Thickness(10, 7, 10, 7),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 5, 0, 0)
        };

        iptalButton.Click += (_, _) =>
        {
            pencere.DialogResult = false;
            pencere.Close();
        };

        root.Children.Add(iptalButton);

        pencere.Content = root;
        pencere.ShowDialog();

        return secim;
    }

    /// <summary>
    /// Loads a product's variants through a parameterized query ordered by Id, which sets the order
    /// of the type and size buttons. Fiyat goes through Convert.ToDecimal because SQLite may hand
    /// back the stored price as an integer or a real.
    /// </summary>
    private List<VaryantSecenegi> VaryantlariGetir(int urunId)
    {
        var liste = new List<VaryantSecenegi>();

        using var conn = new SqliteConnection(Veritabani.BaglantiDizesi);
        conn.Open();

        using var cmd = conn.CreateCommand();

        cmd.CommandText =
        @"
                SELECT Id, VaryantAdi, Fiyat
                FROM Varyantlar
                WHERE UrunId = $urunId
                ORDER BY Id;";

        cmd.Parameters.AddWithValue("$urunId", urunId);

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            liste.Add(new VaryantSecenegi
            {
                Id = reader.GetInt32(0),
                VaryantAdi = reader.GetString(1),
                Fiyat = Convert.ToDecimal(reader.GetValue(2))
            });
        }

        return liste;
    }

    /// <summary>
    /// Adds to an existing line with the same product and variant instead of adding a duplicate.
    /// The remove and re-add moves that line to the bottom, e.g. [A×1, B×1] plus A becomes [B×1,
    /// A×2].
    /// </summary>
    private void SepeteEkle(
        UrunSecenegi urun,
        VaryantSecenegi varyant,
        int adet)
    {
        var mevcut = Sepet.FirstOrDefault(x =>
            x.UrunId == urun.Id &&
            x.VaryantId == varyant.Id);

        if (mevcut is not null)
        {
            mevcut.Adet += adet;
            
            Sepet.Remove(mevcut);
            Sepet.Add(mevcut);
        }
        else
        {
            Sepet.Add(new SepetSatiri
            {
                UrunId = urun.Id,
                UrunAdi = urun.UrunAdi,
                VaryantId = varyant.Id,
                VaryantAdi = varyant.VaryantAdi,
                BirimFiyat = varyant.Fiyat,
                Adet = adet
            });
        }

        SepetBilgisiGuncelle();
    }

    /// <summary>
    /// Removes the grid's selected cart line, or asks the user to select one first.
    /// </summary>
    private void SepettenCikar_Click(object sender, RoutedEventArgs e)
    {
        var secili = dgSepet.SelectedItem as SepetSatiri;

        if (secili is null)
        {
            MessageBox.Show("Önce sepetten çıkarılacak ürünü seç.");
            return;
        }

        Sepet.Remove(secili);
        SepetBilgisiGuncelle();
    }

    /// <summary>
    /// Setting ItemsSource to null and back makes the grid rebuild its rows, so changed Adet and
    /// Tutar values appear; SepetSatiri itself raises no change notifications.
    /// </summary>
    private void SepetBilgisiGuncelle()
    {
        dgSepet.ItemsSource = null;
        dgSepet.ItemsSource = Sepet;

        ToplamiGuncelle();
    }

    /// <summary>
    /// The count label shows total units, not lines, e.g. lines of 2 and 3 units show "5".
    /// </summary>
    private void ToplamiGuncelle()
    {
        var genelToplam = Sepet.Sum(x => x.Tutar);

        txtSepetAdedi.Text = Sepet.Sum(x => x.Adet).ToString();
        txtGenelToplam.Text = $"{genelToplam:N2} ₺";
    }

    /// <summary>
    /// The payment window receives the cart and a callback that sets odemeYontemi. The sale
    /// proceeds only if that window returns true and a non-blank method was set. Discount and note
    /// are read from the window afterwards and validated before any database work.
    /// </summary>
    private void SatisiTamamla_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (Sepet.Count == 0)
        {
            MessageBox.Show("Sepet boş.");
            return;
        }

        var odemeYontemi = "";

        var odemeWindow = new OdemeWindow(
            Sepet,
            yontem => odemeYontemi = yontem,
            "Demo Kasiyer")
        {
            Owner = this
        };

        var dialogResult = odemeWindow.ShowDialog();

        if (dialogResult != true)
            return;

        if (string.IsNullOrWhiteSpace(odemeYontemi))
        {
            MessageBox.Show("Ödeme yöntemi seçilmedi.");
            return;
        }

        var indirim = odemeWindow.Indirim;
        var siparisNotu = odemeWindow.SiparisNotu;

        var araToplam = Sepet.Sum(x => x.Tutar);
        // E.g. a subtotal of 120.00 with a discount of 20.00 stores a Toplam of 100.00.
        var genelToplam = araToplam - indirim;

        // The discount may equal the subtotal, which gives a zero total; negative or larger
        // discounts abort before anything is written.
        if (indirim < 0 || indirim > araToplam)
        {
            MessageBox.Show("İndirim tutarı geçersiz.");
            return;
        }

        using var conn = new SqliteConnection(Veritabani.BaglantiDizesi);

        conn.Open();

        // Schema changes, the header, every line and every stock update share this transaction, so
        // they commit or roll back together.
        using var transaction = conn.BeginTransaction();

        try
        {
            SatisTablolariniHazirla(conn, transaction);

            long satisId;

            using (var insertSatis = conn.CreateCommand())
            {
                insertSatis.Transaction = transaction;

                // The INSERT returns no rows, so ExecuteScalar yields last_insert_rowid from the
                // SELECT. That is the new sale Id used by detail rows and stock movement
                // descriptions.
                insertSatis.CommandText =
                @"
                    INSERT INTO Satislar
                    (Tarih, Toplam, OdemeYontemi, Indirim, SiparisNotu)
                    VALUES
                    ($tarih, $toplam, $odeme, $indirim, $not);

                    SELECT last_insert_rowid();";

                // Local time stored as text in a fixed year-first format, so it sorts correctly as
                // a string.
                insertSatis.Parameters.AddWithValue(
                    "$tarih",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // The decimal amounts are converted to double because these columns are REAL.
                insertSatis.Parameters.AddWithValue(
                    "$toplam",
                    (double)genelToplam);

                insertSatis.Parameters.AddWithValue(
                    "$odeme",
                    odemeYontemi);

                insertSatis.Parameters.AddWithValue(
                    "$indirim",
                    (double)indirim);

                insertSatis.Parameters.AddWithValue(
                    "$not",
                    siparisNotu);

                satisId = Convert.ToInt64(
                    insertSatis.ExecuteScalar());
            }

            // Each line is written and its stock deducted right away, so a missing recipe or short
            // stock on a later line also rolls back the earlier lines.
            foreach (var satir in Sepet)
            {
                using var insertDetay = conn.CreateCommand();

                insertDetay.Transaction = transaction;

                insertDetay.CommandText =
                @"
                    INSERT INTO SatisDetaylari
                    (SatisId, UrunId, VaryantId, UrunAdi,
                     VaryantAdi, Adet, BirimFiyat, Tutar)
                    VALUES
                    ($satisId, $urunId, $varyantId, $urunAdi,
                     $varyantAdi, $adet, $fiyat, $tutar);";

                insertDetay.Parameters.AddWithValue(
                    "$satisId",
                    satisId);

                insertDetay.Parameters.AddWithValue(
                    "$urunId",
                    satir.UrunId);

                insertDetay.Parameters.AddWithValue(
                    "$varyantId",
                    satir.VaryantId);

                insertDetay.Parameters.AddWithValue(
                    "$urunAdi",
                    satir.UrunAdi);

                insertDetay.Parameters.AddWithValue(
                    "$varyantAdi",
                    satir.VaryantAdi);

                insertDetay.Parameters.AddWithValue(
                    "$adet",
                    satir.Adet);

                insertDetay.Parameters.AddWithValue(
                    "$fiyat",
                    (double)satir.BirimFiyat);

                insertDetay.Parameters.AddWithValue(
                    "$tutar",
                    (double)satir.Tutar);

                insertDetay.ExecuteNonQuery();

                ReceteStoktanDus(
                    conn,
                    transaction,
                    satir.VaryantId,
                    satir.Adet,
                    satisId);
            }

            // The cart is cleared only after a successful commit; on failure it stays intact for
            // another attempt.
            transaction.Commit();

            Sepet.Clear();
            SepetBilgisiGuncelle();

            MessageBox.Show(
                $"Satış tamamlandı.\n\n" +
                $"Satış No: {satisId}\n" +
                $"Ödeme: {odemeYontemi}\n" +
                $"Ara toplam: {araToplam:N2} ₺\n" +
                $"İndirim: {indirim:N2} ₺\n" +
                $"Ödenecek: {genelToplam:N2} ₺",
                "Satış başarılı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failing rollback is swallowed so the user still sees the original error message.
            try
            {
                transaction.Rollback();
            }
            catch
            {
            }

            MessageBox.Show(
                "Satış kaydedilemedi. İşlem geri alındı.\n\n" +
                ex.Message,
                "Satış hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Creates Satislar and SatisDetaylari if absent, reads Satislar's existing columns, and adds
    /// any of the three payment columns it lacks. It runs on every sale and only alters the table
    /// when a column is missing.
    /// </summary>
    private static void SatisTablolariniHazirla(
        SqliteConnection conn,
        SqliteTransaction transaction)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = transaction;

            cmd.CommandText =
            @"
                    CREATE TABLE IF NOT EXISTS Satislar
                    (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Tarih TEXT NOT NULL,
                        Toplam REAL NOT NULL,
                        OdemeYontemi TEXT NOT NULL
                            DEFAULT 'Belirtilmemiş',
                        Indirim REAL NOT NULL DEFAULT 0,
                        SiparisNotu TEXT NOT NULL DEFAULT ''
                    );

                    CREATE TABLE IF NOT EXISTS SatisDetaylari
                    (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        SatisId INTEGER NOT NULL,
                        UrunId INTEGER NOT NULL,
                        VaryantId INTEGER NOT NULL,
                        UrunAdi TEXT NOT NULL,
                        VaryantAdi TEXT NOT NULL,
                        Adet INTEGER NOT NULL,
                        BirimFiyat REAL NOT NULL,
                        Tutar REAL NOT NULL
                    );";

            cmd.ExecuteNonQuery();
        }
        // Case-insensitive, matching how SQLite treats column names.
        var mevcutKolonlar = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        using (var pragmaCmd = conn.CreateCommand())
        {
            pragmaCmd.Transaction = transaction;
            pragmaCmd.CommandText = "PRAGMA table_info(Satislar);";

            using var reader = pragmaCmd.ExecuteReader();

            while (reader.Read())
            {
                // PRAGMA table_info satır yapısı:
                // cid, name, type, notnull, dflt_value, pk
                // name değeri 1. sütundadır.
                mevcutKolonlar.Add(reader.GetString(1));
            }
        }

        // Each Tanim is appended verbatim to ALTER TABLE; SQLite only allows adding a NOT NULL
        // column with a non-null default, which these definitions provide for existing rows.
        var eksikKolonlar = new[]
        {
            new
            {
                Ad = "OdemeYontemi",
                Tanim = "TEXT NOT NULL DEFAULT 'Belirtilmemiş'"
            },
            new
            {
                Ad = "Indirim",
                Tanim = "REAL NOT NULL DEFAULT 0"
            },
            new
            {
                Ad = "SiparisNotu",
                Tanim = "TEXT NOT NULL DEFAULT ''"
            }
        };

        foreach (var kolon in eksikKolonlar)
        {
            if (mevcutKolonlar.Contains(kolon.Ad))
                continue;

            using var alterCmd = conn.CreateCommand();
            alterCmd.Transaction = transaction;
            alterCmd.CommandText =
                $"ALTER TABLE Satislar ADD COLUMN {kolon.Ad} {kolon.Tanim};";

            alterCmd.ExecuteNonQuery();
        }
    }
    
    /// <summary>
    /// For one cart line, loads the variant's recipe, merges duplicate ingredients, and for each
    /// ingredient finds its stock card, checks the unit and quantity, subtracts the amount and logs
    /// a movement. Every problem throws InvalidOperationException, which makes the caller roll back
    /// the whole sale.
    /// </summary>
    private static void ReceteStoktanDus(
        SqliteConnection conn,
        SqliteTransaction transaction,
        int varyantId,
        int adet,
        long satisId)
    {
        if (adet <= 0)
            throw new InvalidOperationException(
                "Satış adedi geçersiz.");

        var receteSatirlari = new List<ReceteSatiri>();

        using (var receteCmd = conn.CreateCommand())
        {
            receteCmd.Transaction = transaction;
            receteCmd.CommandText =
            @"
                    SELECT MalzemeAdi, Miktar, Birim
                    FROM ReceteMalzemeleri
                    WHERE VaryantId = $varyantId
                    ORDER BY Id;";
            receteCmd.Parameters.AddWithValue(
                "$varyantId",
                varyantId);

            using var reader = receteCmd.ExecuteReader();

            while (reader.Read())
            {
                receteSatirlari.Add(new ReceteSatiri
                {
                    MalzemeAdi = reader.GetString(0).Trim(),
                    Miktar = Convert.ToDecimal(reader.GetValue(1)),
                    Birim = reader.GetString(2).Trim()
                });
            }
        }

        // A variant without a recipe cannot be sold.
        if (receteSatirlari.Count == 0)
        {
            throw new InvalidOperationException(
                "Bu ürün varyantına reçete tanımlanmamış. " +
                "Reçete Yönetimi ekranından bu varyantın reçetesini oluşturun.");
        }

        var ayniSatirlariBirlestir = receteSatirlari
            .GroupBy(x =>
                $"{x.MalzemeAdi.Trim().ToUpperInvariant()}\u001F" +
                x.Birim.Trim().ToUpperInvariant())
            .Select(g => new ReceteSatiri
            {
                MalzemeAdi = g.First().MalzemeAdi,
                Birim = g.First().Birim,
                Miktar = g.Sum(x => x.Miktar)
            })
            .ToList();

        foreach (var satir in ayniSatirlariBirlestir)
        {
            // Validation runs on the merged totals, not on individual recipe rows.
            if (string.IsNullOrWhiteSpace(satir.MalzemeAdi) ||
                string.IsNullOrWhiteSpace(satir.Birim) ||
                satir.Miktar <= 0)
            {
                throw new InvalidOperationException(
                    "Reçetede geçersiz hammadde adı, birim veya miktar var.");
            }

            // E.g. 150 ml per unit times 2 units requires 300 ml.
            var toplamGerekenMiktar =
                satir.Miktar * adet;

            long stokId;
            decimal mevcutMiktar;
            string stokBirimi;

            using (var stokCmd = conn.CreateCommand())
            {
                stokCmd.Transaction = transaction;
                // SQLite's NOCASE folds only ASCII letters, so names differing in case of
                // non-ASCII letters do not match; LIMIT 1 takes a single card when several match.
                stokCmd.CommandText =
                @"
                        SELECT Id, MevcutMiktar, Birim
                        FROM StokKartlari
                        WHERE MalzemeAdi = $ad COLLATE NOCASE
                        LIMIT 1;";
                stokCmd.Parameters.AddWithValue(
                    "$ad",
                    satir.MalzemeAdi);

                using var reader =
                    stokCmd.ExecuteReader();

                if (!reader.Read())
                {
                    throw new InvalidOperationException(
                        $"'{satir.MalzemeAdi}' için stok kartı bulunamadı.");
                }

                stokId = reader.GetInt64(0);
                mevcutMiktar =
                    Convert.ToDecimal(reader.GetValue(1));
                stokBirimi =
                    reader.GetString(2).Trim();
            }

            // Units are compared as trimmed text, ignoring case, with no conversion, so a recipe
            // in "g" against a card in "kg" throws.
            if (!string.Equals(
                    stokBirimi,
                    satir.Birim,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"'{satir.MalzemeAdi}' birimleri uyuşmuyor. " +
                    $"Stok birimi: {stokBirimi}, reçete birimi: {satir.Birim}.");
            }

            // E.g. 250 ml in stock against 300 ml required throws, undoing the entire sale.
            if (mevcutMiktar < toplamGerekenMiktar)
            {
                throw new InvalidOperationException(
                    $"'{satir.MalzemeAdi}' için stok yetersiz.\n" +
                    $"Mevcut: {mevcutMiktar} {stokBirimi}\n" +
                    $"Gereken: {toplamGerekenMiktar} {stokBirimi}");
            }

            using (var updateStok = conn.CreateCommand())
            {
                updateStok.Transaction = transaction;
                // The subtraction happens in SQL against the row's current value rather than
                // writing back the value read earlier.
                updateStok.CommandText =
                @"
                        UPDATE StokKartlari
                        SET MevcutMiktar = MevcutMiktar - $miktar
                        WHERE Id = $stokId;";
                updateStok.Parameters.AddWithValue(
                    "$miktar",
                    (double)toplamGerekenMiktar);
                updateStok.Parameters.AddWithValue(
                    "$stokId",
                    stokId);

                updateStok.ExecuteNonQuery();
            }

            using (var insertHareket = conn.CreateCommand())
            {
                insertHareket.Transaction = transaction;
                // Logs the positive quantity with type 'Satış' and a description linking sale and
                // variant, e.g. "Satış #42 - varyant ID: 7".
                insertHareket.CommandText =
                @"
                        INSERT INTO StokHareketleri
                            (StokId, HareketTuru, Miktar, Aciklama, Tarih)
                        VALUES
                            ($stokId, 'Satış', $miktar, $aciklama, $tarih);";
                insertHareket.Parameters.AddWithValue(
                    "$stokId",
                    stokId);
                insertHareket.Parameters.AddWithValue(
                    "$miktar",
                    (double)toplamGerekenMiktar);
                insertHareket.Parameters.AddWithValue(
                    "$aciklama",
                    $"Satış #{satisId} - varyant ID: {varyantId}");
                insertHareket.Parameters.AddWithValue(
                    "$tarih",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                insertHareket.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Product data for one card; ImagePath is empty when no image file was found.
    /// </summary>
    public class UrunSecenegi
    {
        public int Id { get; set; }

        public string UrunAdi { get; set; } = "";

        public string Kategori { get; set; } = "";

        public string ImagePath { get; set; } = "";
    }

    /// <summary>
    /// One variant of a product; Fiyat is the unit price copied into the cart line.
    /// </summary>
    public class VaryantSecenegi
    {
        public int Id { get; set; }

        public string VaryantAdi { get; set; } = "";

        public decimal Fiyat { get; set; }
    }

    /// <summary>
    /// Cart line holding the names and unit price as they were when added. Tutar is computed from
    /// BirimFiyat and Adet, and there are no change notifications, so the display relies on
    /// SepetBilgisiGuncelle rebinding.
    /// </summary>
    public class SepetSatiri
    {
        public int UrunId { get; set; }
        public int VaryantId { get; set; }
        public string UrunAdi { get; set; } = "";
        public string VaryantAdi { get; set; } = "";
        public decimal BirimFiyat { get; set; }
        public int Adet { get; set; }

        public decimal Tutar => BirimFiyat * Adet;
    }
}
