using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelriVio.UI.Views;

/// <summary>
/// Code-behind only loads the XAML; all behavior is in HomeViewModel bindings.
/// </summary>
public class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
