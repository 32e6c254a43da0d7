using System;
using System.IO;
using System.Threading;

namespace PrileNix.Infrastructure;

/// <summary>
/// Yedekten geri yükleme, aynı süreç içinde canlı bağlantının dosyayı kilitlemesi
/// nedeniyle uygulanamaz. Çözüm iki aşamalıdır:
///
///   1) Yedek dosyası önce "&lt;veritabanı&gt;.geriyukle" olarak hazırlanır.
///   2) Uygulama bir sonraki başlangıcında - bağlantı açılmadan önce - bu dosya
///      varsa veritabanı üzerine geçirilir (<see cref="BekleyeniUygula"/>).
///
/// SQLite'ın eşzamanlı yazım kipinde veritabanı üç dosyadan oluşur: ana dosya,
/// günlük (-wal) ve paylaşımlı bellek indisi (-shm). Yalnız ana
/// dosyayı değiştirmek, WAL ile tutarsızlık yaratır; bu yüzden yardımcı dosyalar
/// da silinir.
/// </summary>
public static class YedekGeriYukleme
{
    public static string BekleyenYol(string veritabaniYolu)
    {
        return veritabaniYolu + ".geriyukle";
    }

    /// <summary>
    /// Bekleyen bir geri yükleme varsa uygular. Bağlantı kurulmadan
    /// çağrılmalıdır; aksi hâlde dosya kilitli olur ve başarısız olur.
    /// </summary>
    public static bool BekleyeniUygula(string veritabaniYolu, int denemeSayisi = 20, int beklemeMs = 500)
    {
        string bekleyen = BekleyenYol(veritabaniYolu);
        if (!File.Exists(bekleyen))
        {
            return false;
        }

        // Özgün dosya kaldırılmadan önce güvenlik kopyası olarak kenara alınır.
        string guvenlik = veritabaniYolu + ".eski";

        int deneme = 0;
        while (true)
        {
            try
            {
                // Önce özgün dosya güvenlik kopyası olarak geçirilir. Böylece geri
                // yükleme sırasında beklenmedik bir hata olursa veri yerinden gitmez.
                // Bekleyen dosya önceki denemede yerine geçtiyse yalnız yardımcı dosyalar kalmıştır.
                if (File.Exists(veritabaniYolu) && File.Exists(bekleyen))
                {
                    if (File.Exists(guvenlik))
                    {
                        File.Delete(guvenlik);
                    }
                    File.Move(veritabaniYolu, guvenlik);
                }

                if (File.Exists(bekleyen))
                {
                    File.Move(bekleyen, veritabaniYolu);
                }

                // Çakışan günlük/indis dosyaları kaldırılır; yoksa SQLite yanlış
                // durumdan devam etmeye çalışır.
                foreach (string ek in new[] { "-wal", "-shm", "-journal" })
                {
                    string ekYol = veritabaniYolu + ek;
                    if (File.Exists(ekYol))
                    {
                        File.Delete(ekYol);
                    }
                }

                // Başarı durumunda güvenlik kopyası artık gereksizdir.
                if (File.Exists(guvenlik))
                {
                    File.Delete(guvenlik);
                }

                return true;
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
            {
                // Başka bir süreç ya da yedekleme yazılımı dosyayı anlık tutuyor olabilir.
                if (deneme >= denemeSayisi - 1)
                {
                    // Olabilecek en kötü durum: ne eski ne yeni veri kalmaması. Eski
                    // dosya zaten geçirildiyse ve özgün yerinde yoksa geri alınır.
                    try
                    {
                        if (!File.Exists(veritabaniYolu) && File.Exists(guvenlik))
                        {
                            File.Move(guvenlik, veritabaniYolu);
                        }
                    }
                    catch (Exception)
                    {
                        // Geri alınamadı; olanlar üstteki hata ile raporlanır.
                    }

                    throw;
                }

                Thread.Sleep(beklemeMs);
                deneme++;
            }
        }
    }
}
