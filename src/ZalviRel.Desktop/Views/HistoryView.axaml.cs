/*
 * Code-behind for an Avalonia user control whose constructor only loads its paired XAML markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviRel.Desktop.ViewModels;
namespace ZalviRel.Desktop.Views;
public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        // Builds the control's content from its XAML; anything touching child controls must come
        // after this.
        InitializeComponent();
    }
}
