using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Kimlik;

/// <summary>Çok hızlı kullanıcı değişimi için PIN hem hızlı hem tahmin edilemez olmalı: 4 rakam, tekrar/ardıştan kaçın.</summary>
public static class PinKurali
{
    /// <summary>Yalnızca format: "1234" gibi 4 hane. Geçici PIN gibi yönetici tarafından verilen değerler kalıcı PIN kuralından muaftır.</summary>
    public static void FormatDogrula(string pin)
    {
        if (pin is not { Length: 4 } || !pin.All(char.IsDigit))
            throw new DomainException("PIN 4 haneli rakamlardan oluşmalı.");
    }

    public static void Dogrula(string pin)
    {
        FormatDogrula(pin);
        if (pin.All(c => c == pin[0]))
            throw new DomainException("PIN kolay tahmin edilebilir (aynı rakamlar).");
        if (Ardisik(pin))
            throw new DomainException("PIN kolay tahmin edilebilir (ardışık rakamlar).");
    }

    private static bool Ardisik(string pin)
    {
        var artan = true; var azalan = true;
        for (var i = 1; i < pin.Length; i++)
        {
            var fark = pin[i] - pin[i - 1];
            if (fark != 1) artan = false;
            if (fark != -1) azalan = false;
        }
        return artan || azalan;
    }
}
