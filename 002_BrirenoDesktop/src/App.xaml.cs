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
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace Brireno.Desktop
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        private readonly global::Microsoft.Extensions.Hosting.IHost _host;

        /// <summary>
        /// Gets the root <see cref="Window"/> of the application.
        /// </summary>
        private global::Microsoft.UI.Xaml.Window _window;

        /// <summary>
        /// Initializes the singleton application object. This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();

            var builder = global::Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<Brireno.Ipc.IAgentPipeClient, Brireno.Ipc.AgentPipeClient>(builder.Services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Brireno.Desktop.IDesktopStrings, global::Brireno.Desktop.DesktopStrings>(builder.Services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Brireno.Desktop.MainWindowViewModel>(builder.Services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Brireno.Desktop.MainWindow>(builder.Services);
            _host = builder.Build();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override async void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            await _host.StartAsync();
            _window = _host.Services.GetRequiredService<MainWindow>();
            _window.Closed += WindowClosed;
            _window.Activate();
        }

        private async void WindowClosed(object sender, global::Microsoft.UI.Xaml.WindowEventArgs args)
        {
            await _host.StopAsync(TimeSpan.FromSeconds(3));
            _host.Dispose();
        }
    }
}
