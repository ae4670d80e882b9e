/*
 * Avalonia user control whose constructor loads its layout from the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelriVio.UI.Views;

public class NewTicketView : UserControl
{
    public NewTicketView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
