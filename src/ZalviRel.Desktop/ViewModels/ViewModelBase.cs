/*
 * Base for view models: change notification from ObservableObject, plus activation hooks that
 * default to completed tasks.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalviRel.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public virtual Task OnActivatedAsync() => Task.CompletedTask;
    public virtual Task OnDeactivatedAsync() => Task.CompletedTask;
}
