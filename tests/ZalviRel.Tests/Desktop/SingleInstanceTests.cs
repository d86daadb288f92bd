using ZalviRel.Desktop.Bridge.SingleInstance;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Tests.Desktop;

/// <summary>A second start and its arguments: the Unix socket hand-over and the links the running copy acts on.</summary>
[Collection("Desktop")]
public sealed class SingleInstanceTests
{
    [Fact]
    public async Task Second_start_hands_its_arguments_to_the_running_copy()
    {
        var suffix = "test-" + Guid.NewGuid().ToString("N");
        using var first = SingleInstanceMutex.CreateWithSuffix(suffix);
        using var second = SingleInstanceMutex.CreateWithSuffix(suffix);
        var received = new TaskCompletionSource<string[]>();
        first.IncomingArgs += args => received.TrySetResult(args);

        Assert.True(first.TryAcquire());
        Assert.False(second.TryAcquire());
        Assert.True(second.ForwardToRunningInstance(["zalvirel://show", "/tmp/a b.pdf"]));
        Assert.Equal(["zalvirel://show", "/tmp/a b.pdf"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // Once the running copy has ended, a forward fails and the next start becomes the running copy.
        first.Dispose();
        Assert.False(second.ForwardToRunningInstance(["zalvirel://show"]));
        using (var next = SingleInstanceMutex.CreateWithSuffix(suffix))
            Assert.True(next.TryAcquire());
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), $".zalvirel-desktop-{suffix}.sock.lock"));
    }

    [Fact]
    public Task Sign_link_and_file_path_queue_the_file_on_the_sign_page_and_bad_links_are_refused() => DesktopSession.RunAsync(() =>
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "a b.txt");
        File.WriteAllText(file, "ZalviRel");
        using var main = new MainWindowViewModel();
        main.SelectedPage = main.Pages.Single(p => p.Tag == "Settings");

        var link = ZalviRelProtocolArgs.Parse(["zalvirel://sign?path=" + Uri.EscapeDataString(file)]);
        var path = ZalviRelProtocolArgs.Parse([file]);
        Assert.Equal((ProtocolAction.SignFile, file), (link.Action, link.Path));
        Assert.Equal((ProtocolAction.FilePath, file), (path.Action, path.Path));
        main.OpenFilesForSigning([link.Path!]);

        Assert.Equal("Sign", main.SelectedPage!.Tag);
        Assert.Equal(file, Assert.Single(((SignViewModel)main.SelectedPage.View).Items).Path);
        Assert.Equal(ProtocolAction.ShowMainWindow, ZalviRelProtocolArgs.Parse(["zalvirel://show"]).Action);
        string[] refused =
        [
            "zalvirel://sign?path=" + Uri.EscapeDataString(Path.Combine(dir, "..", Path.GetFileName(dir), "a b.txt")),
            "zalvirel://sign?path=" + dir + "/%252e%252e/a%20b.txt",
            "zalvirel://open?path=" + Uri.EscapeDataString(file),
            "zalvirel://session/..%2F..%2Fetc",
        ];
        Assert.All(refused, arg => Assert.Equal(ProtocolAction.Unknown, ZalviRelProtocolArgs.Parse([arg]).Action));
    });
}
