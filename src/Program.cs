using Avalonia;
using CydaRo.DJConnector.Windows.Services;

namespace CydaRo.DJConnector.Windows;

public static class Program
{
    /// <summary>
    /// With --self-test the connector checks run without a window and their result is the exit
    /// code; otherwise the desktop window starts.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--self-test"))
            return SelfTestRunner.RunAsync().GetAwaiter().GetResult();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
