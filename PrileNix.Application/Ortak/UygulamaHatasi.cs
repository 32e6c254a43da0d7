namespace PrileNix.Application.Ortak;

/// <summary>Kullanıcıya olduğu gibi gösterilen uygulama hatası.</summary>
public sealed class UygulamaHatasi : Exception
{
    public UygulamaHatasi(string mesaj) : base(mesaj) { }
}
