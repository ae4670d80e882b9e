/*
 * Headless Avalonia tests of the UI screens, driven through UiRig and its Agent. They share the
 * agent collection, so xUnit runs them one at a time with the other tests in it. Each test opens
 * tickets through the rig and drives the main view model by its navigation methods and commands.
 * It then waits for the expected screen with ScreenAsync, or for a condition with Until, because
 * loads finish asynchronously. The last test shows a real MainWindow to check which replies raise
 * notification cards.
 */
using System.Text.Json;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using VelriVio.UI.Services;
using VelriVio.UI.Settings;
using VelriVio.UI.ViewModels;
using VelriVio.UI.Views;

namespace VelriVio.Tests.Ui;

[Collection("agent")]
public class ScreenTests
{
    [AvaloniaFact]
    public async Task Home_shows_the_three_newest_tickets_and_the_machine()
    {
        await using var rig = await UiRig.StartAsync();
        // Four tickets are opened in order, so a newest-first home list of three must leave out
        // the oldest.
        foreach (var subject in new[] { "One", "Two", "Three", "Four" }) await rig.OpenTicketAsync(subject);

        rig.Vm.GoHome();
        // The predicate waits until the recent list has loaded its three items.
        var home = await rig.ScreenAsync<HomeViewModel>(h => h.RecentTickets.Count == 3);
        Assert.Equal(["Four", "Three", "Two"], home.RecentTickets.Select(t => t.Subject));
        Assert.Contains(rig.Agent.RustDeskId, rig.Vm.MachineSummary);
        Assert.False(rig.Vm.ShowConnectionBanner);
    }

    [AvaloniaFact]
    public async Task New_ticket_refuses_an_empty_subject_keeps_the_contact_and_cools_down()
    {
        await using var rig = await UiRig.StartAsync();
        rig.Vm.OpenNewTicket();
        var form = await rig.ScreenAsync<NewTicketViewModel>();
        form.Body = "The printer jams";
        // Only Body is filled, so submit stops at validation and no ticket is created.
        await form.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Please fill in both Subject and Description.", form.ErrorMessage);

        (form.Subject, form.ContactName, form.ContactEmail, form.AttachDiagnostics) = ("Printer", "Ann", "ann@example.com", false);
        await form.SubmitCommand.ExecuteAsync(null);
        var detail = await rig.ScreenAsync<TicketDetailViewModel>(d => d.Summary is not null);
        Assert.Equal("Printer", detail.Summary!.Subject);
        // The stored ticket is read back from the support side to confirm the contact fields
        // reached it.
        var stored = (await rig.Agent.SupportTicketsAsync())[0];
        Assert.Equal(("Ann", "ann@example.com"), (stored.GetProperty("contact_name").GetString(), stored.GetProperty("contact_email").GetString()));

        rig.Vm.OpenNewTicket();
        // Waiting for a form other than the first one ensures a new view model is checked; its
        // contact fields come prefilled from the last submit.
        var next = await rig.ScreenAsync<NewTicketViewModel>(f => f != form);
        Assert.Equal(("Ann", "ann@example.com"), (next.ContactName, next.ContactEmail));
        // UiSettings.Load reads the saved value, so the contact name was persisted and not only
        // kept in memory.
        Assert.Equal("Ann", UiSettings.Load().ContactName);
        (next.Subject, next.Body) = ("Again", "Again");
        await next.SubmitCommand.ExecuteAsync(null);
        // A second ticket right after the first is refused with a wait message, and only its
        // prefix is compared.
        Assert.StartsWith("You just created a ticket. Please wait ", next.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task List_shows_every_ticket_and_opens_one()
    {
        await using var rig = await UiRig.StartAsync();
        var first = await rig.OpenTicketAsync("First");
        await rig.OpenTicketAsync("Second");

        rig.Vm.OpenList();
        var list = await rig.ScreenAsync<TicketListViewModel>(l => l.Tickets.Count == 2);
        // The list shows tickets newest first.
        Assert.Equal(["Second", "First"], list.Tickets.Select(t => t.Subject));
        list.OpenTicketCommand.Execute(first);
        var detail = await rig.ScreenAsync<TicketDetailViewModel>(d => d.Summary is not null);
        Assert.Equal("First", detail.Summary!.Subject);
        // Back from detail returns to the list, and home from the list returns to the home screen.
        detail.GoBackCommand.Execute(null);
        (await rig.ScreenAsync<TicketListViewModel>()).GoHomeCommand.Execute(null);
        await rig.ScreenAsync<HomeViewModel>();
    }

    [AvaloniaFact]
    public async Task Detail_sends_a_reply_and_marks_resolved()
    {
        await using var rig = await UiRig.StartAsync();
        rig.Vm.OpenDetail(await rig.OpenTicketAsync("Slow disk"));
        // A newly opened ticket shows one message.
        var detail = await rig.ScreenAsync<TicketDetailViewModel>(d => d.Messages.Count == 1);

        detail.NewReply = "It got worse";
        await detail.SendReplyCommand.ExecuteAsync(null);
        // The reply is sent asynchronously, so both the added message and the cleared input are
        // awaited.
        await UiRig.Until(() => detail.Messages.Count == 2 && detail.NewReply == "");
        // Replies sent from this screen are tagged CLIENT.
        Assert.Equal(("CLIENT", "It got worse"), (detail.Messages[1].AuthorType, detail.Messages[1].Body));

        await detail.MarkResolvedCommand.ExecuteAsync(null);
        await UiRig.Until(() => detail.IsClosed);
        // Marking resolved closes the ticket and sets its status to RESOLVED.
        Assert.Equal("RESOLVED", detail.Summary!.Status);
    }

    [AvaloniaFact]
    public async Task Toast_for_a_ticket_not_on_screen_opens_it_and_none_for_the_one_on_screen()
    {
        await using var rig = await UiRig.StartAsync();
        // Waits for the agent to be online before the window and notifications are set up.
        await rig.Agent.WaitOnlineAsync(rig.Raw);
        var window = new MainWindow { DataContext = rig.Vm };
        window.Show();
        var opened = new List<int>();
        // The open callback records the id before it navigates, so the test can check which ticket
        // a click opened.
        new NotificationService(rig.Vm.Tickets, rig.Vm.Settings, id => { opened.Add(id); rig.Vm.OpenDetail(id); },
            NullLogger<NotificationService>.Instance).AttachTo(window);
        var onScreen = await rig.OpenTicketAsync("On screen");
        var other = await rig.OpenTicketAsync("Other");
        rig.Vm.OpenDetail(onScreen);
        var detail = await rig.ScreenAsync<TicketDetailViewModel>(d => d.Messages.Count == 1);
        // Cards are found by walking the window's visual tree; each card's Content is the
        // INotification that was shown.
        NotificationCard[] Cards() => window.GetVisualDescendants().OfType<NotificationCard>().ToArray();

        // A support-side reply to the ticket on screen updates the detail view but raises no card.
        await rig.Agent.Support.PostAsync($"support/tickets/{onScreen}/reply", JsonContent("On it"));
        await UiRig.Until(() => detail.Messages.Count == 2);
        Assert.Empty(Cards());

        // A reply to another ticket raises exactly one card, and invoking its OnClick opens that
        // ticket.
        await rig.Agent.Support.PostAsync($"support/tickets/{other}/reply", JsonContent("Done"));
        await UiRig.Until(() => Cards().Length == 1);
        ((INotification)Cards()[0].Content!).OnClick!();
        Assert.Equal([other], opened);
        await rig.ScreenAsync<TicketDetailViewModel>(d => d.Summary?.Subject == "Other");
        window.Close();
    }

    /// <summary>
    /// Support replies are posted as a JSON object with a single body field.
    /// </summary>
    private static StringContent JsonContent(string body) =>
        new(JsonSerializer.Serialize(new { body }), System.Text.Encoding.UTF8, "application/json");
}
