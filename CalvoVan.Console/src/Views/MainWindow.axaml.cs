using Avalonia.Controls;

namespace CalvoVan.Console.Views;

/// <summary>The console's one window: the connection bar and the Network Map and Investigate tabs.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Creates the window.</summary>
    public MainWindow() => InitializeComponent();
}
