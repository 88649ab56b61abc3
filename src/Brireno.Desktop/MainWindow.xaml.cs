/*
 * Hosts the main window: it receives its view model by injection, draws content into the title
 * bar, opens at a default size and stops the overlapped window from being resized below a minimum.
 */
#pragma warning disable CS0105 // Suppress warning for duplicate using statement in global using directives.
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.UI.Text;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace Brireno.Desktop
{
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// Gets the main window's view model.
        /// </summary>
        public MainWindowViewModel ViewModel {get;}
        private static readonly SizeInt32 DefaultSize = new(720, 960);
        private static readonly SizeInt32 MinimumSize = new(600, 760);

        public MainWindow(MainWindowViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            Title = "Brireno App";
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);
            AppWindow.Resize(DefaultSize);
            // Subscribed after the initial resize, so that first resize is not checked against the
            // minimum.
            AppWindow.Changed += AppWindowChanged;
            // Not awaited: the constructor returns while the connection check runs, and the view
            // model reports its result later through property changes.
            ViewModel.InitializeAsync();
        }

        private void AppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // Only size changes in the overlapped presenter are handled, so other presenter kinds
            // are never forced to the minimum.
            if (!args.DidSizeChange || sender.Presenter.Kind != AppWindowPresenterKind.Overlapped) return;

            var size = sender.Size;
            if (size.Width >= MinimumSize.Width && size.Height >= MinimumSize.Height) return;

            // Each axis is clamped separately: a 500 by 900 window becomes 600 by 900, keeping the
            // height that already met its minimum.
            sender.Resize(new(Math.Max(size.Width, MinimumSize.Width), Math.Max(size.Height, MinimumSize.Height)));
        }
    }
}
