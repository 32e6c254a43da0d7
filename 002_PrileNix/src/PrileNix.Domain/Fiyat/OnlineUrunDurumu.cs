namespace PrileNix.Domain.Katalog;

/// <summary>Tek bir ürün-boy-seçenek için online kanalda satışa açık olup olmadığı.
/// EksikStokKalemiId doluysa eksik olan stok kalemini gösterir.</summary>
public sealed record OnlineUrunDurumu(Guid UrunId, string UrunAdi, Guid? BoyId, Guid? SecenekId,
    bool Acik, Guid? EksikStokKalemiId);

/// <summary>Önceki ve yeni durum listelerini karşılaştırıp yeni eklenen ya da Acik değeri
/// değişen (UrunId, BoyId, SecenekId) kayıtlarını döner.</summary>
public static class OnlineDurumFarki
{
    public static IReadOnlyList<OnlineUrunDurumu> Degisenler(
        IReadOnlyList<OnlineUrunDurumu> onceki,
        IReadOnlyList<OnlineUrunDurumu> yeni)
    {
        var eskiMap = onceki.ToDictionary(d => (d.UrunId, d.BoyId, d.SecenekId), d => d.Acik);
        var sonuc = new List<OnlineUrunDurumu>();
        foreach (var d in yeni)
        {
            var key = (d.UrunId, d.BoyId, d.SecenekId);
            if (!eskiMap.TryGetValue(key, out var eskiAcik) || eskiAcik != d.Acik)
                sonuc.Add(d);
        }
        return sonuc;
    }
}
