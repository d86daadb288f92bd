/*
 * Changes the theme, a timestamp authority, the history limit and developer mode through the
 * Settings page of a shown main window, then opens a new MainWindowViewModel and checks what it
 * reads back. It also checks several other outcomes: the settings file never holds the password
 * text, a history limit of one keeps only the newest row, clearing the bridge PIN cache empties
 * it, and deleting the active TSA stops it being active.
 */
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using ZalviRel.Desktop;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Services;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Views;

namespace ZalviRel.Tests.Desktop;

[Collection("Desktop")]
public sealed class SettingsPageTests
{
    [Fact]
    public Task Settings_page_keeps_theme_tsa_providers_and_options_across_a_restart() => DesktopSession.RunAsync(() =>
    {
        string settingsFile;
        using (var main = new MainWindowViewModel())
        {
            // Shown in the window, so the TSA list's selection is bound as in the program.
            var window = new MainWindow { DataContext = main };
            window.Show();
            main.SelectedPage = main.Pages.Single(p => p.Tag == "Settings");
            Dispatcher.UIThread.RunJobs();
            var settings = (SettingsViewModel)main.SelectedPage.View;
            settingsFile = settings.SettingsPath;
            settings.Theme = AppTheme.Light;
            // Setting the theme applies it at once to the running application, not only to the
            // stored settings.
            Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);

            settings.NewTsaCommand.Execute(null);
            (settings.EditName, settings.EditUrl, settings.EditUsername, settings.EditPassword) =
                ("Yerel TSA", "http://127.0.0.1:9/tsa", "kullanici", "gizli-parola");
            settings.SaveTsaCommand.Execute(null);
            settings.MakeActiveTsaCommand.Execute(null);
            // The active provider's display name gets a star prefix.
            Assert.Contains(settings.TimestampAuthorities, e => e.DisplayName == "★ Yerel TSA");
            settings.MaxHistoryEntries = 1;
            settings.DeveloperMode = true;

            // Puts one PIN in the shared bridge cache so the clear command has something to
            // remove.
            App.BridgePin.Set(BridgePinCache.BuildKey("driver", 0, "serial"), "1234");
            settings.ClearBridgePinCacheCommand.Execute(null);
            Assert.Equal(0, App.BridgePin.Count);
            window.Close();
        }

        // The restarted model reads the password back through GetPassword, yet the file text does
        // not contain it, so it is stored in another form.
        Assert.DoesNotContain("gizli-parola", File.ReadAllText(settingsFile));

        using (var restarted = new MainWindowViewModel())
        {
            var current = restarted.Settings.Current;
            Assert.Equal((AppTheme.Light, 1, true), (current.Theme, current.MaxHistoryEntries, current.DeveloperMode));
            var active = restarted.Settings.GetActiveTsa()!;
            Assert.Equal(("Yerel TSA", "kullanici", "gizli-parola"), (active.Name, active.Username, active.GetPassword()));

            var history = new HistoryService(restarted.Settings);
            history.Add(new HistoryEntry { InputPath = "a.txt" });
            history.Add(new HistoryEntry { InputPath = "b.txt" });
            // With MaxHistoryEntries set to 1, the second Add drops the first row.
            Assert.Equal("b.txt", Assert.Single(history.Entries).InputPath);

            var settings = (SettingsViewModel)restarted.Pages.Single(p => p.Tag == "Settings").View;
            settings.SelectedTsa = settings.TimestampAuthorities.Single(e => e.Config.Name == "Yerel TSA");
            settings.DeleteTsaCommand.Execute(null);
            Assert.DoesNotContain(settings.TimestampAuthorities, e => e.Config.Name == "Yerel TSA");
            Assert.NotEqual("Yerel TSA", restarted.Settings.GetActiveTsa()?.Name);
        }
    });
}
