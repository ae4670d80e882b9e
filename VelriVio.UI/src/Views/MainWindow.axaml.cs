using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelriVio.UI.Views;

/// <summary>
/// The support window: machine summary, connection banner and the current screen.
/// </summary>
public class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
