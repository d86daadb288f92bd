/*
 * Shows the real main window and checks that the five pages come in a fixed order and that
 * selecting each one puts the matching view type into the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Views;

namespace ZalviRel.Tests.Desktop;

[Collection("Desktop")]
public sealed class MainWindowTests
{
    [Fact]
    public Task Start_shows_the_main_window_with_a_view_for_each_page() => DesktopSession.RunAsync(() =>
    {
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.Equal(["Sign", "Verify", "Tokens", "History", "Settings"], vm.Pages.Select(p => p.Tag));
        Type[] views = [typeof(SignView), typeof(VerifyView), typeof(TokensView), typeof(HistoryView), typeof(SettingsView)];
        foreach (var (page, view) in vm.Pages.Zip(views))
        {
            vm.SelectedPage = page;
            // Runs queued dispatcher work so the view for the newly selected page is built before
            // the visual tree is searched.
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(window.GetVisualDescendants(), v => v.GetType() == view);
        }
        window.Close();
    });
}
