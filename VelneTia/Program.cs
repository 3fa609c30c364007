using Avalonia;

namespace VelneTia;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A launcher is already running: it takes these arguments (a sign-in callback, say) and comes to the front.
        if (SingleInstance.TryHandOff(args))
            return;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
