/*
 * Starts the WPF application. It sets Turkish culture for threads and for WPF element language,
 * installs a UI-thread exception handler and applies the saved theme. Then, inside one try block,
 * it prepares the per-user data folder, runs the pending backup step on the database file, builds
 * the dependency container into the static Hizmetler, prepares the database, shows the main window
 * bound to the screen manager and starts that manager. A failure anywhere in that chain is logged
 * to a file, reported in a message box and closes the application.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application;
using PrileNix.Arayuz;
using PrileNix.Arayuz.Ortak;
using PrileNix.Infrastructure;
using System.Windows.Markup;

namespace PrileNix
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Static so code outside the container can resolve services; it stays null until OnStartup
        /// assigns it after the container is built, so reading it earlier yields null.
        /// </summary>
        public static IServiceProvider Hizmetler { get; private set; } = null!;

        /// <summary>
        /// Log file under the per-user local application data folder, in the same folder that
        /// startup creates; HataYaz appends to it.
        /// </summary>
        private static readonly string HataDosyasi =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "PrileNix",
                "hata.log");

        /// <summary>
        /// Declared async void because WPF calls OnStartup as an override with no task to await;
        /// failures after an await are caught by the try block below, not by the caller.
        /// </summary>
        protected override async void OnStartup(
            StartupEventArgs e)
        {
            base.OnStartup(e);

            var turkiyeKultursu =
                new System.Globalization.CultureInfo("tr-TR");

            // The defaults only affect threads created later, so the two lines below set the
            // culture of the already running UI thread as well.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = turkiyeKultursu;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = turkiyeKultursu;

            Thread.CurrentThread.CurrentCulture = turkiyeKultursu;
            Thread.CurrentThread.CurrentUICulture = turkiyeKultursu;

            // WPF bindings format numbers and dates by the element's Language rather than the
            // thread culture, so this default makes bound values use tr-TR too.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(turkiyeKultursu.IetfLanguageTag)));

            // Setting Handled to true keeps the application running after an unhandled UI-thread
            // exception instead of letting it terminate.
            DispatcherUnhandledException += (_, args) =>
            {
                HataYaz(
                    args.Exception);

                MessageBox.Show(
                    "Beklenmeyen bir hata oluştu:\n" + args.Exception.Message,
                    "Dranetix POS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                args.Handled = true;
            };

            TemaYoneticisi.Uygula(TemaYoneticisi.SonSecimKoyuMu());

            try
            {
                var uygulamaKlasoru =
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "PrileNix");

                Directory.CreateDirectory(uygulamaKlasoru);

                var dbYolu =
                    Path.Combine(
                        uygulamaKlasoru,
                        "kafe.db");

                FotografDeposu.Klasor =
                    Path.Combine(uygulamaKlasoru, "Fotograflar");

                // Runs on the database path before the container is built and before the database
                // is prepared.
                PrileNix.Infrastructure.YedekGeriYukleme.BekleyeniUygula(dbYolu);

                var servisler =
                    new ServiceCollection();

                servisler
                    .UygulamaEkle()
                    .AltyapiEkle(dbYolu);

                servisler.ArayuzEkle();

                Hizmetler =
                    servisler.BuildServiceProvider();

                // Must follow BuildServiceProvider because it works on the built provider; the
                // window is shown only after it completes.
                await Hizmetler
                    .VeritabaniniHazirlaAsync();

                var ekranYoneticisi =
                    Hizmetler.GetRequiredService<EkranYoneticisi>();

                var anaPencere =
                    new AnaPencere
                    {
                        DataContext = ekranYoneticisi
                    };

                MainWindow = anaPencere;
                anaPencere.Show();

                // Started after Show so the window is already visible while the screen manager
                // starts.
                await ekranYoneticisi.BaslatAsync();
            }
            catch (Exception ex)
            {
                HataYaz(ex);

                MessageBox.Show(
                    "Uygulama başlatılamadı:\n" + ex.Message,
                    "Dranetix POS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // A failed startup leaves no usable window, so the application is closed.
                Shutdown();
            }
        }

        private static void HataYaz(Exception ex)
        {
            // Errors while writing the log are swallowed, so logging never throws out of the
            // exception handlers that call it.
            try
            {
                File.AppendAllText(HataDosyasi,
                    DateTime.Now + Environment.NewLine +
                    ex + Environment.NewLine +
                    "------" +
                    Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
