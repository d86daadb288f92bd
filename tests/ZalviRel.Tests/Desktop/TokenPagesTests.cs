/*
 * Runs the Tokens and Sign pages against the SoftHSM2 token. The Tokens page lists the driver and
 * token, and concurrent scans must not duplicate rows. Signing in the running program writes
 * per-file log lines, and the Sign page produces CAdES, CAdES-T, PAdES and co-signed output that
 * the Verify page accepts. Settings saved by one MainWindowViewModel are read by the next, which
 * is how the TSA chosen in the first block reaches signing.
 */
using Avalonia.Threading;
using ZalviRel.Cades;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Views;
using ZalviRel.Pades;
using ZalviRel.Tests.Timestamping;

namespace ZalviRel.Tests.Desktop;

/// <summary>
/// The Tokens and Sign pages on the SoftHSM2 token of stubs/token/setup.sh (the process starts with
/// its env.sh) and the trust-services stand-in's TSA. The program starts in the token's working
/// directory, where the driver link is.
/// </summary>
[Collection("Desktop")]
public sealed class TokenPagesTests : IDisposable
{
    private const string Label = "ZalviRel Test";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test enters the token working directory
    /// and leaves it in Dispose.
    /// </summary>
    private readonly IDisposable _workDirectory = TestEnvironment.EnterTokenWorkDirectory();

    public void Dispose() => _workDirectory.Dispose();

    /// <summary>
    /// Finds a page by tag and casts its view to the expected model type; a wrong type throws
    /// InvalidCastException.
    /// </summary>
    private static T Page<T>(MainWindowViewModel main, string tag) where T : ViewModelBase =>
        (T)main.Pages.Single(p => p.Tag == tag).View;

    [Fact]
    public Task Tokens_page_lists_the_driver_and_the_token() => DesktopSession.RunAsync(async () =>
    {
        using var main = new MainWindowViewModel();
        var tokens = Page<TokensViewModel>(main, "Tokens");
        main.SelectedPage = main.Pages.Single(p => p.Tag == "Tokens");
        // Selecting the page starts its scan; the wait ends once the page is no longer busy and
        // has found a token.
        await DesktopSession.UntilAsync(() => !tokens.IsBusy && tokens.LiveTokens.Count > 0);

        Assert.Equal("AKİS (TÜBİTAK)", Assert.Single(tokens.Drivers).Name);
        Assert.Contains(tokens.LiveTokens, t => t.Label == Label && t.DriverName == "AKİS (TÜBİTAK)");
    });

    [Fact]
    public Task Token_lists_refreshed_while_another_scan_runs_hold_each_token_once() => DesktopSession.RunAsync(async () =>
    {
        using var main = new MainWindowViewModel();
        // The Sign page is active, and its token watcher's first scan still runs.
        var sign = Page<SignViewModel>(main, "Sign");
        await sign.RefreshTokensCommand.ExecuteAsync(null);
        // Single with a predicate fails if the token appears zero times or more than once.
        Assert.Single(sign.Tokens, t => t.Raw.Slot.Token?.Label == Label);

        // Both activations start while the other's scan runs; each scan replaces the rows.
        var tokens = Page<TokensViewModel>(main, "Tokens");
        // Two activations run together; if either appended rows instead of replacing them, the
        // label would appear twice.
        await Task.WhenAll(tokens.OnActivatedAsync(), tokens.OnActivatedAsync());
        Assert.Single(tokens.LiveTokens, t => t.Label == Label);
    });

    [Fact]
    public Task Sign_all_in_the_running_program_logs_each_file_start_and_done() => DesktopSession.RunAsync(async () =>
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logged.txt");
        File.WriteAllText(file, "ZalviRel log");
        // Uses DesktopSession's shared program model instead of creating a new one.
        var main = DesktopSession.Program;
        var sign = Page<SignViewModel>(main, "Sign");
        main.OpenFilesForSigning([file]);
        await sign.RefreshTokensCommand.ExecuteAsync(null);
        sign.SelectedToken = sign.Tokens.Single(t => t.Raw.Slot.Token?.Label == Label);
        sign.Pin = "123456";
        await sign.SignAllCommand.ExecuteAsync(null);

        Assert.True(File.Exists(file + ".p7s"), main.StatusText);
        var log = string.Concat(Directory.GetFiles(DesktopLog.Directory).Select(File.ReadAllText));
        // The byte count of 12 matches the text written above: eight letters, a space and three
        // more letters.
        Assert.Contains("sign.file start name=logged.txt bytes=12", log);
        Assert.Contains("sign.file done name=logged.txt format=Cades", log);
        // Clears the items so the shared program does not keep this file for later tests.
        sign.ClearAllCommand.Execute(null);
    });

    [Fact]
    public Task Sign_page_signs_cades_cades_t_cosign_and_pades_and_each_output_verifies() => DesktopSession.RunAsync(async () =>
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var txt = Path.Combine(dir, "note.txt");
        var pdf = Path.Combine(dir, "report.pdf");
        var p7s = Path.Combine(dir, "contract.p7s");
        File.WriteAllText(txt, "ZalviRel note");
        File.WriteAllBytes(pdf, PdfComposer.ComposeFromText("Rapor", "İmzalanacak rapor"));
        // A CAdES signature made outside the program with the test certificate, used later as the
        // input for co-signing.
        File.WriteAllBytes(p7s, new CadesSigner().Sign("contract"u8.ToArray(), TestCertificates.Signer));

        // The stand-in TSA becomes the active provider in Settings; signing runs after a restart.
        using (var first = new MainWindowViewModel())
        {
            // Saving the entry and making it active stores it as the active provider; the using
            // block disposes this model before the second one reads the settings.
            var settings = Page<SettingsViewModel>(first, "Settings");
            (settings.EditName, settings.EditUrl, settings.EditUsername, settings.EditPassword) =
                ("Stand-in TSA", TrustServicesStandIn.Server.BasicTsaUrl.ToString(), "tsa-user", "tsa-password");
            settings.SaveTsaCommand.Execute(null);
            settings.MakeActiveTsaCommand.Execute(null);
        }

        using var main = new MainWindowViewModel();
        // Shown in the window, so the token and certificate lists are bound as in the program.
        var window = new MainWindow { DataContext = main };
        window.Show();
        var sign = Page<SignViewModel>(main, "Sign");
        var verify = Page<VerifyViewModel>(main, "Verify");
        main.OpenFilesForSigning([txt, pdf]);
        // The first wait lets the page's own watcher finish a scan; the explicit refresh then
        // gives a current list.
        await DesktopSession.UntilAsync(() => sign.Tokens.Count > 0);
        await sign.RefreshTokensCommand.ExecuteAsync(null);
        sign.SelectedToken = sign.Tokens.Single(t => t.Raw.Slot.Token?.Label == Label);

        // A wrong PIN shows an error and signs nothing.
        sign.Pin = "000000";
        // Loading certificates with the wrong PIN puts the token's CKR_PIN_INCORRECT error into
        // the status text.
        await sign.LoadCertificatesCommand.ExecuteAsync(null);
        Assert.Contains("CKR_PIN_INCORRECT", main.StatusText);
        // Clears the status so the next assert shows that SignAll reports the error on its own.
        main.SetStatus("");
        await sign.SignAllCommand.ExecuteAsync(null);
        Assert.Contains("CKR_PIN_INCORRECT", main.StatusText);
        Assert.False(File.Exists(txt + ".p7s"));
        var history = Page<HistoryViewModel>(main, "History");
        // A failed signing adds no history row; the final count of five successful rows depends on
        // this.
        Assert.Empty(history.Entries);

        sign.Pin = "123456";
        await sign.LoadCertificatesCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("CN=ZalviRel Stand-in Signer, O=ZalviRel Stand-in", Assert.Single(sign.Certificates).Subject);

        async Task SignAllAsync()
        {
            await sign.SignAllCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
        }

        // The Sign page hands each output over to the Verify page.
        async Task<VerifySignerInfo> VerifyOutputAsync(int item)
        {
            sign.VerifyOutputCommand.Execute(sign.Items[item]);
            // VerifyOutputCommand switches the selected page to Verify and starts verifying; the
            // helper awaits that command's running task.
            Assert.Same(verify, main.SelectedPage!.View);
            await verify.VerifyCommand.ExecutionTask!;
            Dispatcher.UIThread.RunJobs();
            Assert.True(verify.IsValid, verify.Summary);
            return verify.Signers[0];
        }

        await SignAllAsync();
        Assert.Equal(txt + ".p7s", sign.Items[0].OutputPath);
        // Without a timestamp, the first signature carries no TSA time.
        Assert.Null((await VerifyOutputAsync(0)).TsaTime);

        // Back on the Sign page its token watcher lists the tokens again; the chosen one stays.
        var listed = sign.Tokens[0];
        main.SelectedPage = main.Pages.Single(p => p.View == sign);
        // Waits until the first listed token object is replaced, which shows the watcher rebuilt
        // the list, then checks that the selection still has the same label.
        await DesktopSession.UntilAsync(() => !ReferenceEquals(sign.Tokens.FirstOrDefault(), listed));
        Assert.Equal(Label, sign.SelectedToken?.Raw.Slot.Token?.Label);

        sign.AddTimestamp = true;
        await SignAllAsync();
        Assert.NotNull((await VerifyOutputAsync(0)).TsaTime);
        // PDF output gets a -signed suffix next to the input instead of a .p7s extension.
        Assert.Equal(Path.Combine(dir, "report-signed.pdf"), sign.Items[1].OutputPath);
        var pades = await VerifyOutputAsync(1);
        Assert.Equal("PAdES-B-T", pades.PadesLevel);
        Assert.NotNull(pades.TsaTime);

        sign.ClearAllCommand.Execute(null);
        main.OpenFilesForSigning([p7s]);
        sign.CoSignMode = true;
        await SignAllAsync();
        // Co-signing a .p7s writes a -cosigned file whose signature holds the earlier signer and
        // the new one.
        Assert.Equal(Path.Combine(dir, "contract-cosigned.p7s"), sign.Items[0].OutputPath);
        await VerifyOutputAsync(0);
        Assert.Equal(2, verify.Signers.Count);

        // Five successful rows: two from the first SignAll, two from the timestamped one and one
        // from co-signing.
        await DesktopSession.UntilAsync(() => history.Entries.Count(e => e.Success) == 5);
        window.Close();
    });
}
