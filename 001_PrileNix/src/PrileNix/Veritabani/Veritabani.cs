/*
 * Central access to one local SQLite file: it builds a per-user path under
 * LocalApplicationData\PrileNix, exposes the connection string the windows use, creates the full
 * schema idempotently and inserts products. No connection is kept; each method opens and disposes
 * its own. On a fresh machine Olustur must run before any other query, since it creates both the
 * folder and the tables.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace PrileNix
{
    public static class Veritabani
    {
        /// <summary>
        /// Computed once when the class is first used; differs per Windows user because it comes
        /// from the local application data folder.
        /// </summary>
        private static readonly string Klasor =
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "PrileNix");

        private static readonly string VeritabaniYolu =
            Path.Combine(Klasor, "fenmetro.db");

        /// <summary>
        /// Only Data Source is set, so Microsoft.Data.Sqlite's default read-write-create mode
        /// applies and the first Open creates an empty file if none exists.
        /// </summary>
        public static string BaglantiDizesi =>
            $"Data Source={VeritabaniYolu}";

        public static void Olustur()
        {
            // Does nothing if the folder already exists; Open would fail if the folder were
            // missing.
            Directory.CreateDirectory(Klasor);

            using var baglanti = new SqliteConnection(BaglantiDizesi);
            baglanti.Open();

            using var komut = baglanti.CreateCommand();
            // All eight CREATE statements run in one ExecuteNonQuery, ordered so every referenced
            // table precedes the tables that reference it. IF NOT EXISTS makes repeat calls
            // harmless, but an existing table is never altered even if its definition here
            // differs. The composite key of UrunOpsiyonGruplari is what lets INSERT OR IGNORE in
            // VaryantWindow detect a repeat link.
            komut.CommandText = @"
                CREATE TABLE IF NOT EXISTS Urunler (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    UrunAdi TEXT NOT NULL,
                    Kategori TEXT NOT NULL,
                    Fiyat REAL NOT NULL
                );

                CREATE TABLE IF NOT EXISTS OpsiyonGruplari (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    GrupAdi TEXT NOT NULL,
                    CokluSecim INTEGER NOT NULL DEFAULT 0,
                    Zorunlu INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS Opsiyonlar (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    GrupId INTEGER NOT NULL,
                    OpsiyonAdi TEXT NOT NULL,
                    FOREIGN KEY (GrupId) REFERENCES OpsiyonGruplari(Id)
                );

                CREATE TABLE IF NOT EXISTS UrunOpsiyonGruplari (
                    UrunId INTEGER NOT NULL,
                    GrupId INTEGER NOT NULL,
                    PRIMARY KEY (UrunId, GrupId),
                    FOREIGN KEY (UrunId) REFERENCES Urunler(Id),
                    FOREIGN KEY (GrupId) REFERENCES OpsiyonGruplari(Id)
                );

                CREATE TABLE IF NOT EXISTS Varyantlar (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    UrunId INTEGER NOT NULL,
                    VaryantAdi TEXT NOT NULL,
                    Fiyat REAL NOT NULL,
                    FOREIGN KEY (UrunId) REFERENCES Urunler(Id)
                );

                CREATE TABLE IF NOT EXISTS ReceteMalzemeleri (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VaryantId INTEGER NOT NULL,
                    MalzemeAdi TEXT NOT NULL,
                    Miktar REAL NOT NULL,
                    Birim TEXT NOT NULL,
                    FOREIGN KEY (VaryantId) REFERENCES Varyantlar(Id)
                );

                CREATE TABLE IF NOT EXISTS StokKartlari (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    MalzemeAdi TEXT NOT NULL UNIQUE,
                    Birim TEXT NOT NULL,
                    MevcutMiktar REAL NOT NULL DEFAULT 0,
                    KritikSeviye REAL NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS StokHareketleri (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StokId INTEGER NOT NULL,
                    HareketTuru TEXT NOT NULL,
                    Miktar REAL NOT NULL,
                    Aciklama TEXT,
                    Tarih TEXT NOT NULL,
                    FOREIGN KEY (StokId) REFERENCES StokKartlari(Id)
                );
            ";

            komut.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one Urunler row with bound parameters, so names containing quotes are stored as
        /// typed. UrunAdi has no UNIQUE constraint, so two calls with the same name create two rows
        /// with distinct AUTOINCREMENT Ids; Fiyat lands in a REAL column.
        /// </summary>
        public static void UrunKaydet(
            string urunAdi,
            string kategori,
            decimal fiyat)
        {
            using var baglanti = new SqliteConnection(BaglantiDizesi);
            baglanti.Open();

            using var komut = baglanti.CreateCommand();
            komut.CommandText = @"
                INSERT INTO Urunler (UrunAdi, Kategori, Fiyat)
                VALUES ($ad, $kategori, $fiyat);";

            komut.Parameters.AddWithValue("$ad", urunAdi);
            komut.Parameters.AddWithValue("$kategori", kategori);
            komut.Parameters.AddWithValue("$fiyat", fiyat);

            komut.ExecuteNonQuery();
        }
    }
}
