/*
 * Code-behind for the Verify page's two pickers. The signed file goes through SetFileCommand, and
 * the detached content path is assigned directly.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Desktop.Views;

/// <summary>The Verify page; the file pickers live here, the rest binds to <see cref="VerifyViewModel"/>.</summary>
public partial class VerifyView : UserControl
{
    public VerifyView()
    {
        InitializeComponent();
    }

    private async void OnPickFileClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is VerifyViewModel vm && await PickAsync("İmzalı dosya") is { } path)
            vm.SetFileCommand.Execute(path);
    }

    private async void OnPickContentClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is VerifyViewModel vm && await PickAsync("İmzalanan içerik") is { } path)
            vm.DetachedContentPath = path;
    }

    private async Task<string?> PickAsync(string title)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title });
        // Single selection only. A cancelled picker, or a file with no local path, yields null,
        // and then neither handler changes anything.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
