namespace PrileNix.Application.Servisler;

/// <summary>Satış iadesi. Yöntemleri iade ekranıyla birlikte yazılır; işlemci bu servisten sonra ekranları tazeler.</summary>
public sealed class IadeUygulamaServisi
{
}
