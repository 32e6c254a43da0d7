using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Arayuz.Ortak;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Kart kalemindeki bir malzeme: seçenekleri ve şu anda hangisinin seçili olduğu.</summary>
public sealed class KartMalzemeSatiri
{
    /// <summary>Kart kaleminin özet bilgisi.</summary>
    public ReceteKalemiOzeti Kalem { get; }

    /// <summary>Alternatif değiştirme kutuları.</summary>
    public ObservableCollection<MalzemeSecimKutusu> Secenekler { get; } = [];

    public KartMalzemeSatiri(ReceteKalemiOzeti kalem)
    {
        Kalem = kalem;
        if (kalem.Alternatifler.Count == 0)
        {
            return;
        }

        Secenekler.Add(new MalzemeSecimKutusu(null, kalem.Ad, true)); // varsayılan önce
        foreach (var alternatif in kalem.Alternatifler)
        {
            Secenekler.Add(new MalzemeSecimKutusu(alternatif.Id, alternatif.Ad, false));
        }
    }

    /// <summary>Alternatifi var mı?</summary>
    public bool AlternatifVar => Kalem.Alternatifler.Count > 0;

    /// <summary>Şu anda seçili kutu; yoksa null.</summary>
    public MalzemeSecimKutusu? SeciliKutu => Secenekler.FirstOrDefault(s => s.Secili);

    /// <summary>Satırın ekrandaki başlığı.</summary>
    public string Baslik
    {
        get
        {
            var kutu = SeciliKutu;
            return kutu is null || !kutu.Id.HasValue
                ? Kalem.Ad
                : Kalem.Ad + ": " + kutu.Ad;
        }
    }

    /// <summary>Satırın altındaki miktar bilgisi.</summary>
    public string Alt
    {
        get
        {
            var kutu = SeciliKutu;
            return kutu is null || !kutu.Id.HasValue
                ? Kalem.MiktarMetni
                : Kalem.MiktarMetni + " · " + Kalem.Ad + " yerine seçildi";
        }
    }
}

/// <summary>Karttaki isteğe bağlı ekstra malzeme satırı.</summary>
public sealed partial class KartEkstraSatiri : ObservableObject
{
    /// <summary>İsteğe bağlı malzeme satırı.</summary>
    public EkstraOzeti Ekstra { get; }

    [ObservableProperty]
    private bool _secili;

    public KartEkstraSatiri(EkstraOzeti ekstra) => Ekstra = ekstra;

    /// <summary>Malzemenin adı.</summary>
    public string Ad => Ekstra.Ad;

    /// <summary>Malzemenin alt yazısı.</summary>
    public string Alt => Ekstra.Fiyat.SifirMi ? Ekstra.MiktarMetni : $"{Ekstra.MiktarMetni} · +{Ekstra.Fiyat}";
}
