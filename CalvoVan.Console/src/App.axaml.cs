/*
 * Loads the application's XAML and, once the framework is ready, gives a classic desktop lifetime
 * a main window bound to a new MainViewModel.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CalvoVan.Console.ViewModels;
using CalvoVan.Console.Views;

namespace CalvoVan.Console;

/// <summary>The console application: one main window over <see cref="MainViewModel"/>.</summary>
public sealed class App : Application
{
    /// <inheritdoc />
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no window is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }

        // The base call comes after MainWindow is set.
        base.OnFrameworkInitializationCompleted();
    }
}
