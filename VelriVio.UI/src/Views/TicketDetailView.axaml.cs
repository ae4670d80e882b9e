using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelriVio.UI.Views;

// Agent-Detailansicht eines Tickets. Die Ansicht zeigt einen Header (Zurück-Button,
// Identifier, Subject und Status-Badge), den Comment-Thread, eine Reply-Box sowie
// die Buttons „Mark resolved" und „Send reply".
//
// Action-Bar (Reply / Mark resolved) ist nur sichtbar, solange das Ticket nicht
// geschlossen ist. Bei geschlossenem Ticket erscheint stattdessen ein Hinweis –
// der Operator sieht die Konversation, kann aber keine Antwort absenden. Während
// eine Aktion läuft, sind Reply-Box und Buttons gesperrt.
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
