using Avalonia.Threading;
using ZalviRel.Desktop.Services;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Tests.Desktop;

[Collection("Desktop")]
public sealed class HistoryPageTests
{
    [Fact]
    public Task History_page_lists_new_rows_and_clears_them() => DesktopSession.RunAsync(async () =>
    {
        using var main = new MainWindowViewModel();
        var history = (HistoryViewModel)main.Pages.Single(p => p.Tag == "History").View;

        // Signing writes rows from a worker thread, as SignViewModel does.
        await Task.Run(() => main.History.Add(new HistoryEntry { InputPath = "/tmp/a.txt", Format = "Cades", Success = true }));
        await DesktopSession.UntilAsync(() => history.Entries.Count == 1);
        Assert.Equal("a.txt", history.Entries[0].FileName);

        history.ClearCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(history.Entries);
        using var restarted = new MainWindowViewModel();
        Assert.Empty(restarted.History.Entries);
    });
}
