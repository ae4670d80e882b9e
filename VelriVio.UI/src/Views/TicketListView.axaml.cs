using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelriVio.UI.Views;

/// <summary>
/// Code-behind only loads the XAML; all behavior is in TicketListViewModel bindings.
/// </summary>
public class TicketListView : UserControl
{
    public TicketListView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
