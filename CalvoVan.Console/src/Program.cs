using Avalonia;

namespace CalvoVan.Console;

/// <summary>Starts the console as an Avalonia desktop application.</summary>
public static class Program
{
    /// <summary>Entry point.</summary>
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>The application builder (also used by the designer).</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
