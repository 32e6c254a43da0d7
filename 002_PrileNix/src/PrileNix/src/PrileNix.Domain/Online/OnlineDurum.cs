/*
 * Progress states of an online order, from new to delivered or cancelled.
 */
namespace PrileNix.Domain.Online;

public enum OnlineDurum
{
    Yeni,
    Hazirlaniyor,
    Hazir,
    YolaCikti,
    Teslim,
    Iptal
}
