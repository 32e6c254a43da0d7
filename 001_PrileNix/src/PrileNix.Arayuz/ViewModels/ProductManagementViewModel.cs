/*
 * Observable row holding one option's editable name, which raises change notifications when the
 * name is edited.
 */
using PrileNix.Domain.Ortak;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrileNix.Arayuz.ViewModels;

public sealed partial class SecenekSatirModeli : ObservableObject
{
    public SecenekSatirModeli() { }

    [ObservableProperty]
    private string _ad = "";
}
