/*
 * Avalonia user control whose constructor loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace ZalviRel.Desktop.Views;

public partial class CertificateChainView : UserControl
{
    public CertificateChainView()
    {
        InitializeComponent();
    }
}
