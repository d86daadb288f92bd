using ZalviRel.Desktop;
using ZalviRel.Desktop.Bridge.SingleInstance;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Tests.Desktop;

/// <summary>A second start and its arguments: the Unix socket hand-over and the links the running program acts on.</summary>
[Collection("Desktop")]
public sealed class SingleInstanceTests
{
    [Fact]
    public Task Second_start_hands_its_links_and_files_to_the_running_program_which_refuses_bad_links() => DesktopSession.RunAsync(async () =>
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (file, other) = (Path.Combine(dir, "a b.txt"), Path.Combine(dir, "b.txt"));
        File.WriteAllText(file, "ZalviRel");
        File.WriteAllText(other, "ZalviRel");
        var main = DesktopSession.Program;
        var window = DesktopSession.Desktop.MainWindow!;
        var sign = (SignViewModel)main.Pages.Single(p => p.Tag == "Sign").View;
        main.SelectedPage = main.Pages.Single(p => p.Tag == "Settings");
        window.Hide();

        var running = App.SingleInstance!;
        using var second = SingleInstanceMutex.CreateWithSuffix(DesktopSession.SingleInstanceSuffix);
        Assert.True(running.TryAcquire());
        try
        {
            Assert.False(second.TryAcquire());
            string[] refused =
            [
                "zalvirel://sign?path=" + Uri.EscapeDataString(Path.Combine(dir, "..", Path.GetFileName(dir), "a b.txt")),
                "zalvirel://sign?path=" + dir + "/%252e%252e/a%20b.txt",
                "zalvirel://open?path=" + Uri.EscapeDataString(file),
                "zalvirel://session/..%2F..%2Fetc",
                // A network share's form (//host/share/...) is refused before the file is looked for.
                "zalvirel://sign?path=" + Uri.EscapeDataString("/" + other),
            ];
            Assert.All(refused, arg => Assert.True(second.ForwardToRunningInstance([arg])));
            // The links are handed over one after another, so once this one is queued the refused ones are done.
            Assert.True(second.ForwardToRunningInstance(["zalvirel://sign?path=" + Uri.EscapeDataString(file)]));
            await DesktopSession.UntilAsync(() => sign.Items.Count > 0);
            Assert.Equal(file, Assert.Single(sign.Items).Path);
            Assert.Equal(("Sign", true), (main.SelectedPage!.Tag, window.IsVisible));

            Assert.True(second.ForwardToRunningInstance([other]));
            await DesktopSession.UntilAsync(() => sign.Items.Count == 2);
            window.Hide();
            Assert.True(second.ForwardToRunningInstance(["zalvirel://show"]));
            await DesktopSession.UntilAsync(() => window.IsVisible);
        }
        finally
        {
            running.Dispose();
        }

        // Once the running copy has ended, a forward fails and the next start becomes the running copy.
        Assert.False(second.ForwardToRunningInstance(["zalvirel://show"]));
        using (var next = SingleInstanceMutex.CreateWithSuffix(DesktopSession.SingleInstanceSuffix))
            Assert.True(next.TryAcquire());
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), $".zalvirel-desktop-{DesktopSession.SingleInstanceSuffix}.sock.lock"));
    });
}
