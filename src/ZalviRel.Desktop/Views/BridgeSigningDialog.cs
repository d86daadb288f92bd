/*
 * Drives a signing dialog through the BridgeSigningDialogViewModel found in DataContext. On
 * opening it waits for the view model to load tokens, then focuses the PIN box. Escape, the cancel
 * button and closing the window each call Cancel, so one close can call it twice.
 */
#pragma warning disable 1591

namespace ZalviRel.Desktop.Views
{
    using System;
    using System.Runtime;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Diagnostics;
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Controls.Templates;
    using ZalviRel.Desktop.ViewModels;
    
    
    public partial class BridgeSigningDialog : Window
    {
        public BridgeSigningDialog()
        {
            this.InitializeComponent();
            // Focus moves only after the token load finishes, and it also moves when DataContext
            // is not the view model.
            this.Opened += async (_, _) =>
            {
                if (this.DataContext is BridgeSigningDialogViewModel vm)
                {
                    await vm.LoadTokensAsync();
                }

                this.FindControl<TextBox>("PinBox")?.Focus();
            };
            this.KeyDown += (_, e) =>
            {
                // Escape closes the window only when the view model is present.
                if (e.Key == Key.Escape)
                {
                    if (this.DataContext is BridgeSigningDialogViewModel vm)
                    {
                        vm.Cancel();
                        this.Close();
                    }
                }
            };
            // This runs on every close, including closes that Escape or the cancel button started
            // after calling Cancel.
            this.Closing += (_, _) =>
            {
                if (this.DataContext is BridgeSigningDialogViewModel vm)
                {
                    vm.Cancel();
                }
            };
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is BridgeSigningDialogViewModel vm)
            {
                vm.Cancel();
            }

            this.Close();
        }
    }
}
