using System.Text;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;

namespace PrileNix.Stubs;

// Fiş yazıcısının yerine geçen düz sınıf: programda fiş WPF ile Windows yazıcısına gider. Bu sınıf tek bir yazıcı
// ("Dosya Yazıcı") tanır ve her fişin metnini, kağıt genişliğine dizerek, verilen klasöre ayrı bir dosya olarak yazar.
public sealed class DosyaYazici : IFisYazicisi
{
    public const string Ad = "Dosya Yazıcı";

    private readonly string _klasor;
    private int _sira;

    public DosyaYazici(string klasor) => _klasor = Directory.CreateDirectory(klasor).FullName;

    public IReadOnlyList<string> YaziciAdlari() => [Ad];

    public Task YazdirAsync(string yaziciAdi, FisBelgesi fis, CancellationToken ct = default)
    {
        if (yaziciAdi != Ad) throw new UygulamaHatasi($"\"{yaziciAdi}\" yazıcısı bulunamadı.");
        var dosya = Path.Combine(_klasor, $"fis-{Interlocked.Increment(ref _sira):D3}.txt");
        return File.WriteAllTextAsync(dosya, Metin(fis), ct);
    }

    /// <summary>Yazılan fişlerin metinleri, basılış sırasıyla.</summary>
    public IReadOnlyList<string> Fisler() => [.. Directory.GetFiles(_klasor, "fis-*.txt").Order().Select(File.ReadAllText)];

    // 58 mm kağıda 32, 80 mm kağıda 48 karakter sığar.
    private static string Metin(FisBelgesi fis)
    {
        var genislik = fis.KagitMm < 80 ? 32 : 48;
        var metin = new StringBuilder();
        foreach (var s in fis.Satirlar)
            metin.AppendLine(s.Cizgi ? new string('-', genislik)
                : s.Ortali ? s.Sol.PadLeft((genislik + s.Sol.Length) / 2)
                : s.Sag.Length == 0 ? s.Sol
                : s.Sol.PadRight(Math.Max(genislik - s.Sag.Length, s.Sol.Length + 1)) + s.Sag);
        return metin.ToString();
    }
}
