/*
 * An Avalonia dialog driven by a RedirectSignViewModel. Once it opens, it loads that model's
 * tokens and focuses the PIN box. Escape, the cancel button and closing the window all call the
 * model's Cancel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Desktop.Views;

public partial class RedirectSignDialog : Window
{
    public RedirectSignDialog()
    {
        InitializeComponent();

        // DataContext is only read here, so it must be set before the window opens. Focus moves to
        // PinBox only after token loading finishes.
        Opened += async (_, _) =>
        {
            if (DataContext is RedirectSignViewModel vm)
                await vm.LoadTokensAsync();

            this.FindControl<TextBox>("PinBox")?.Focus();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is RedirectSignViewModel vm)
            {
                vm.Cancel();
                // Close raises Closing, so Cancel runs again on this path.
                Close();
            }
        };
        // Pencere kapatılırsa (X düğmesi vb.) bekleyen talebi reddet —
        // tarayıcı cevap alamazsa sonsuza kadar beklemesin.
        Closing += (_, _) =>
        {
            if (DataContext is RedirectSignViewModel vm) vm.Cancel();
        };
    }

    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is RedirectSignViewModel vm) vm.Cancel();
        // As with Escape, Closing calls Cancel a second time.
        Close();
    }
}
