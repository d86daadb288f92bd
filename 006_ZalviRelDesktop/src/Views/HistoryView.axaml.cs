using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviRel.Desktop.ViewModels;
namespace ZalviRel.Desktop.Views;
public class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(
        bool loadXaml = true
    )
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
