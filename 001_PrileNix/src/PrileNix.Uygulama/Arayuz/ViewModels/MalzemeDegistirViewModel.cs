using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

/// <summary>Alternatif/varsayılan seçim kutusundaki bir satır.</summary>
public sealed partial class MalzemeSecimKutusu(Guid? id, string ad, bool secili) : ObservableObject
{
    /// <summary>Seçenek kimliği; varsayılan malzeme için null.</summary>
    public Guid? Id { get; } = id;

    /// <summary>Seçenek adı.</summary>
    public string Ad { get; } = ad;

    [ObservableProperty]
    private bool _secili = secili;
}
