/*
 * Builds a view for a view model by swapping "ViewModel" for "View" in its full type name and
 * instantiating that type by reflection; Match limits this to ViewModelBase instances.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Desktop;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" in the name is replaced, including in the namespace:
        // ZalviRel.Desktop.ViewModels.MainViewModel becomes ZalviRel.Desktop.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Without an assembly name this searches only the executing assembly and the core library,
        // so views must live in this assembly.
        var type = Type.GetType(name);

        if (type is not null)
        {
            // Requires a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
