using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Brarivo.Core;
using Brarivo.Core.Auth;
using Brarivo.Core.Configuration;
using Brarivo.Core.Logging;
using Microsoft.Extensions.Logging;
using VelneTia.ViewModels;
using VelneTia.Views;

namespace VelneTia;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            LauncherConfig config;
            try
            {
                config = LauncherConfig.Load(Path.Combine(AppContext.BaseDirectory, LauncherConfig.FileName));
            }
            catch (LauncherException ex)
            {
                desktop.MainWindow = new FatalErrorWindow(ex.Title, ex.Advice);
                base.OnFrameworkInitializationCompleted();
                return;
            }

            var paths = AppPaths.Default;
            var loggerFactory = LoggerFactory.Create(logging => logging.AddProvider(new FileLoggerProvider(paths.Logs)));
            var host = new LauncherHost(config, paths, new FileTokenStore(paths.Tokens), loggerFactory);
            var main = new MainViewModel(host) { ExitApplication = () => desktop.Shutdown() };
            desktop.MainWindow = new MainWindow { DataContext = main };
            var instance = SingleInstance.Listen(main);
            desktop.Exit += (_, _) =>
            {
                instance.Dispose();
                host.Dispose();
                loggerFactory.Dispose();
            };
            Dispatcher.UIThread.Post(() => _ = main.StartAsync(args));
        }

        base.OnFrameworkInitializationCompleted();
    }
}
