/*
 * Code-behind for the Sign page's file picker; the picked local paths are handed to
 * AddFilesCommand.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Desktop.Views;

/// <summary>The Sign page; the file picker lives here, the rest binds to <see cref="SignViewModel"/>.</summary>
public partial class SignView : UserControl
{
    public SignView()
    {
        InitializeComponent();
    }

    private async void OnAddFilesClick(object? sender, RoutedEventArgs e)
    {
        // Returns without showing a picker if the DataContext is not a SignViewModel or there is
        // no top level.
        if (DataContext is not SignViewModel vm || TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions { Title = "İmzalanacak dosyalar", AllowMultiple = true });
        // Files with no local path are dropped. A cancelled picker still sends an empty list to
        // the command.
        vm.AddFilesCommand.Execute(files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }
}
