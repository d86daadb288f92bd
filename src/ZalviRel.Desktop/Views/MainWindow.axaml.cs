using Avalonia.Controls;

namespace ZalviRel.Desktop.Views;

/// <summary>
/// Tek pencereli UI — kapatılınca gizlenir.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Pencere kapatılırken çıkış istenmediyse Hide() — tepsi mantığı.</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!App.IsExitRequested)
        {
            // Without cancelling, the window would close for good despite Hide.
            e.Cancel = true;
            Hide();
        }
        // Base runs after Cancel is set, so Closing handlers see it.
        base.OnClosing(e);
    }
}
