/*
 * Tests PIN rules and login state on Kullanici: PinKurali format checks, lockout after wrong
 * attempts, temporary PINs from a manager, PIN change and the passive flag. Every test uses a
 * fresh cashier with PIN 1357 and a hasher that only prefixes "#", so stored values are
 * predictable.
 */
using PrileNix.Domain.Kimlik;
using static PrileNix.Tests.Domain.Ornek;

namespace PrileNix.Tests.Domain;

public sealed class KullaniciTestleri
{
    private sealed class DuzHasher : IParolaHasher
    {
        public string Hashle(string metin) => "#" + metin;
        public bool Dogrula(string hash, string metin) => hash == "#" + metin;
    }

    private static readonly DuzHasher H = new();

    private static Kullanici Kasiyer() => Kullanici.Olustur(Guid.NewGuid(), "Can", "can", RolTuru.Kasiyer, "1357", H);

    /// <summary>
    /// Each try uses 2468, which is not the cashier's PIN, so every call fails and counts as a
    /// wrong attempt.
    /// </summary>
    private static void YanlisDene(Kullanici k, int kez)
    {
        for (var i = 0; i < kez; i++) Assert.False(k.PinIleGirisYap("2468", H, T0));
    }

    /// <summary>
    /// Wrong length, four equal digits, and ascending or descending runs are each rejected with
    /// their own message.
    /// </summary>
    [Theory]
    [InlineData("123", "PIN 4 haneli rakamlardan oluşmalı.")]
    [InlineData("7777", "PIN kolay tahmin edilebilir (aynı rakamlar).")]
    [InlineData("3456", "PIN kolay tahmin edilebilir (ardışık rakamlar).")]
    [InlineData("6543", "PIN kolay tahmin edilebilir (ardışık rakamlar).")]
    public void Pin_dort_rakam_olmali_ayni_ya_da_ardisik_rakamlar_reddedilir(string pin, string mesaj) =>
        Assert.Equal(mesaj, Hata(() => PinKurali.Dogrula(pin)));

    [Fact]
    public void Bes_yanlis_pinden_sonra_giris_bes_dakika_kilitlenir()
    {
        var k = Kasiyer();
        // Four wrong tries leave the account open. The fifth locks it and raises exactly one
        // KullaniciKilitlendi.
        YanlisDene(k, 4);
        Assert.False(k.KilitliMi(T0));
        YanlisDene(k, 1);

        Assert.IsType<KullaniciKilitlendi>(Assert.Single(k.DomainEvents));
        // At 4 minutes even the correct PIN throws and PinDogruMu returns false. At exactly 5
        // minutes login succeeds.
        Assert.Equal("Çok fazla yanlış deneme. Giriş geçici olarak kilitli.",
            Hata(() => k.PinIleGirisYap("1357", H, T0.AddMinutes(4))));
        Assert.False(k.PinDogruMu("1357", H, T0.AddMinutes(4)));
        Assert.True(k.PinIleGirisYap("1357", H, T0.AddMinutes(5)));
    }

    [Fact]
    public void Dogru_pin_yanlis_deneme_sayacini_sifirlar()
    {
        var k = Kasiyer();
        YanlisDene(k, 4);
        // A correct login resets the count, so one more wrong try leaves YanlisPinSayisi at 1, not
        // 5.
        Assert.True(k.PinIleGirisYap("1357", H, T0));
        YanlisDene(k, 1);
        Assert.False(k.KilitliMi(T0));
        Assert.Equal(1, k.YanlisPinSayisi);
    }

    [Fact]
    public void Gecici_pin_yalniz_bicime_bakar_kilidi_acar_ve_yirmi_dort_saat_gecerlidir()
    {
        var k = Kasiyer();
        YanlisDene(k, 5);
        Assert.Equal("PIN 4 haneli rakamlardan oluşmalı.", Hata(() => k.GeciciPinVer("111", Guid.NewGuid(), H, T0)));
        // "1111" would fail the equal-digit rule but is accepted as a temporary PIN. Granting it
        // also clears the lock from the five wrong tries.
        k.GeciciPinVer("1111", Guid.NewGuid(), H, T0);

        Assert.False(k.KilitliMi(T0));
        // Login at exactly 24 hours works and sets PinDegismeli. One second later the temporary
        // PIN has expired.
        Assert.True(k.PinIleGirisYap("1111", H, T0.AddHours(24)));
        Assert.True(k.PinDegismeli);
        Assert.Equal("Geçici PIN'in süresi doldu. Yöneticiden yeni PIN iste.",
            Hata(() => k.PinIleGirisYap("1111", H, T0.AddHours(24).AddSeconds(1))));
    }

    [Fact]
    public void Pin_degisimi_eski_pini_ister_kurala_uyar_ve_gecici_pin_zorunlulugunu_kaldirir()
    {
        var k = Kasiyer();
        Assert.Equal("Mevcut PIN yanlış.", Hata(() => k.PinDegistir("2468", "2580", H)));
        Assert.Equal("Yeni PIN eskisiyle aynı olamaz.", Hata(() => k.PinDegistir("1357", "1357", H)));
        k.GeciciPinVer("1111", Guid.NewGuid(), H, T0);
        // The new PIN must pass PinKurali even when it replaces a temporary one.
        Assert.Equal("PIN kolay tahmin edilebilir (aynı rakamlar).", Hata(() => k.PinDegistir("1111", "0000", H)));

        k.PinDegistir("1111", "2580", H);
        Assert.False(k.PinDegismeli);
        // Two days later 2580 still works, so the 24-hour expiry no longer applies after the
        // change.
        Assert.True(k.PinIleGirisYap("2580", H, T0.AddDays(2)));
    }

    [Fact]
    public void Pasif_kullanici_giremez_patron_pasif_yapilamaz()
    {
        var k = Kasiyer();
        k.PasifYap();
        Assert.Equal("Kullanıcı pasif.", Hata(() => k.PinIleGirisYap("1357", H, T0)));
        // A passive user can still be made Patron, after which PasifYap is refused.
        k.PatronYap();
        Assert.Equal("Patron hesabı pasif yapılamaz.", Hata(k.PasifYap));
    }
}
