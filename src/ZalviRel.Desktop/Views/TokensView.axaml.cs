/*
 * Avalonia user control that builds its layout from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalviRel.Desktop.Views;

public partial class TokensView : UserControl
{
    public TokensView()
    {
        InitializeComponent();
    }
}
