namespace VelriVio.UI.ViewModels;

/// <summary>Switches the main window's screen.</summary>
public interface INavigator
{
    void GoHome();
    void OpenNewTicket();
    void OpenList();
    void OpenDetail(int ticketId);
}
