/*
 * Mirrors the API secret and relay key of an OnlinePlatformAyarViewModel into two password boxes
 * and back. On a data-context change it moves its PropertyChanged subscription to the new model
 * and fills both boxes. After that, model changes reach the boxes through the show methods, and
 * box edits reach the model through the change handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PrileNix.Arayuz.ViewModels;

namespace PrileNix.Arayuz.Gorunumler;

public partial class OnlinePlatformAyarGorunumu : UserControl
{
    /// <summary>
    /// True only while code is writing into a box, so the change handlers ignore that write instead
    /// of copying it back into the model.
    /// </summary>
    private bool _esliyor;

    public OnlinePlatformAyarGorunumu()
    {
        InitializeComponent();
        DataContextChanged += VeriBaglamiDegisti;
    }

    // Değerler şifre kutusuna modelden gelir; kutuya yazarken tekrar tetiklenmeyi önlemek için bayrak kullanılır.
    private void VeriBaglamiDegisti(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous model stops a replaced context from still pushing its values
        // into these boxes.
        if (e.OldValue is INotifyPropertyChanged eski) eski.PropertyChanged -= ModelDegisti;
        if (e.NewValue is OnlinePlatformAyarViewModel yeni)
        {
            yeni.PropertyChanged += ModelDegisti;
            SecretiGoster(yeni);
            MigrosAnahtariGoster(yeni);
        }
    }

    private void ModelDegisti(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not OnlinePlatformAyarViewModel vm) return;
        if (e.PropertyName == nameof(OnlinePlatformAyarViewModel.ApiSecret)) SecretiGoster(vm);
        if (e.PropertyName == nameof(OnlinePlatformAyarViewModel.MigrosRelayAnahtari)) MigrosAnahtariGoster(vm);
    }

    // Migros anahtar şifre kutusu — Secret kutusuyla aynı iki-yönlü desen.
    private void MigrosAnahtariGoster(OnlinePlatformAyarViewModel vm)
    {
        // Returning on equal values avoids rewriting the box when the model echoes the user's own
        // edit; a null key compares unequal to an empty box and is written as an empty string.
        if (MigrosAnahtarKutusu.Password == vm.MigrosRelayAnahtari) return;
        _esliyor = true;
        MigrosAnahtarKutusu.Password = vm.MigrosRelayAnahtari ?? "";
        _esliyor = false;
    }

    private void MigrosAnahtarDegisti(object sender, RoutedEventArgs e)
    {
        if (_esliyor) return;
        if (DataContext is OnlinePlatformAyarViewModel vm) vm.MigrosRelayAnahtari = MigrosAnahtarKutusu.Password;
    }

    private void SecretiGoster(OnlinePlatformAyarViewModel vm)
    {
        if (SecretKutusu.Password == vm.ApiSecret) return;
        _esliyor = true;
        SecretKutusu.Password = vm.ApiSecret ?? "";
        _esliyor = false;
    }

    // TextBox yerine PasswordBox: Secret ekranda gizli kalır.
    private void SecretDegisti(object sender, RoutedEventArgs e)
    {
        if (_esliyor) return;
        if (DataContext is OnlinePlatformAyarViewModel vm) vm.ApiSecret = SecretKutusu.Password;
    }
}
