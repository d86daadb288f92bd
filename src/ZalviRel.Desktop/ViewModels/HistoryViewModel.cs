/*
 * Keeps an observable copy of the history service's entries for the history page, rebuilt on each
 * Changed event; its commands clear that history or open an entry's signed output file or folder,
 * reporting through the status callback.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>The history page: signed files, newest first.</summary>
public partial class HistoryViewModel : ViewModelBase
{
    private readonly HistoryService _history;
    private readonly Action<string> _setStatus;

    public ObservableCollection<HistoryEntry> Entries { get; } = new();

    public HistoryViewModel(HistoryService history, Action<string> setStatus)
    {
        _history = history;
        _setStatus = setStatus;
        // Signing adds rows from a worker thread, so the list is rebuilt on the UI thread.
        _history.Changed += () => Dispatcher.UIThread.Post(Refresh);
        Refresh();
    }

    /// <summary>
    /// Rebuilds the whole list rather than merging, so rows keep the service's order.
    /// </summary>
    private void Refresh()
    {
        Entries.Clear();
        foreach (var e in _history.Entries)
            Entries.Add(e);
    }

    [RelayCommand]
    private void Clear()
    {
        _history.Clear();
        _setStatus("Tarihçe temizlendi.");
    }

    /// <summary>
    /// Uses the output path, not the input; a failed entry with no output path reports that the
    /// file was not found.
    /// </summary>
    [RelayCommand]
    private void OpenFile(HistoryEntry entry) => FileActions.Open(entry.OutputPath, _setStatus);

    [RelayCommand]
    private void OpenFolder(HistoryEntry entry) => FileActions.RevealInFolder(entry.OutputPath, _setStatus);
}
