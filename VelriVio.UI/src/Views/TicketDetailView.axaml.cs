using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelriVio.UI.Views;

// Detail view of one ticket. It shows a header (back button, ticket number, subject and
// status badge), the message thread, a reply box and the "Mark resolved" and "Send reply"
// buttons.
//
// The action bar (reply / mark resolved) is visible only while the ticket is not closed. A
// closed ticket shows a hint instead: the user sees the conversation but cannot send a
// reply. While an action runs, the reply box and the buttons are disabled.
public partial class TicketDetailView : UserControl
{
	public TicketDetailView()
	{
		// Without this call the control stays empty, because the header, thread and action bar
		// exist only in the markup.
		InitializeComponent();
	}

	/// <summary>
	/// Loads the markup whose x:Class names this type, so renaming the class or namespace must be
	/// mirrored there.
	/// </summary>
	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
