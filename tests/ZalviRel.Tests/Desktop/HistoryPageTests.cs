/*
 * Checks that the History page shows rows that HistoryService wrote before the window model
 * started, and that clearing them lasts: a fresh MainWindowViewModel created after the clear reads
 * an empty list.
 */
using ZalviRel.Desktop.Services;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Tests.Desktop;

[Collection("Desktop")]
public sealed class HistoryPageTests
{
    /// <summary>
    /// Finds the page by its tag and casts its view; Single throws if the tag is missing or
    /// repeated.
    /// </summary>
    private static HistoryViewModel Page(MainWindowViewModel main) => (HistoryViewModel)main.Pages.Single(p => p.Tag == "History").View;

    [Fact]
    public Task History_page_lists_the_rows_and_clears_them() => DesktopSession.RunAsync(async () =>
    {
        // A row an earlier session wrote (the Sign page test checks the rows a signing writes).
        new HistoryService(new SettingsService()).Add(new HistoryEntry { InputPath = "/tmp/a.txt", Format = "Cades", Success = true });
        using var main = new MainWindowViewModel();
        var history = Page(main);
        Assert.Equal("a.txt", Assert.Single(history.Entries).FileName);

        history.ClearCommand.Execute(null);
        // Clearing may finish after Execute returns, so the test waits for the list to empty
        // before opening a second model.
        await DesktopSession.UntilAsync(() => history.Entries.Count == 0);
        using var restarted = new MainWindowViewModel();
        Assert.Empty(Page(restarted).Entries);
    });
}
