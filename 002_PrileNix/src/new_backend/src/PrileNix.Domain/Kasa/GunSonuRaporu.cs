using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Kasa;

/// <summary>Raporun tek satırı — üç-kol şekli (Sistem/Girilen/Fark).</summary>
public sealed record GunSonuSatiri(string Anahtar, Para Sistem, Para Girilen, Para Fark);

/// <summary>Günlük kapatma raporu. <see cref="HesabaAktarilan"/> hesaba aktarılan tutar;
/// <see cref="Devir"/> kasada kalan devreden tutar.</summary>
public sealed record GunSonuRaporu(
    IReadOnlyList<GunSonuSatiri> Satirlar,
    Para ToplamSistem,
    Para ToplamGirilen,
    Para ToplamFark,
    Para? HesabaAktarilan = null,
    Para? Devir = null);
