using Avalonia.Controls;

namespace ZalviRel.Desktop.Views;

/// <summary>Ayarlar sayfası — View, code-behind minimal (XAML bindings ViewModel'a).</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML, whose compiled bindings expect a SettingsViewModel
    /// DataContext.
    /// </summary>
    public SettingsView() { InitializeComponent(); }
}
