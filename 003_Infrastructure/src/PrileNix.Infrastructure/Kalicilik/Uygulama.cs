namespace PrileNix.Infrastructure.Kalicilik
{
    public sealed class AyarKaydi
    {
        public string Anahtar { get; set; } = "";
        public string Deger { get; set; } = "";
    }
}
