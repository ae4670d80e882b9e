/*
 * Tests the agent's IPC methods against the stub backend: enrollment from the code file and by
 * hand, opening tickets with a diagnostics bundle, listing, reading, replying to and closing
 * tickets, backend errors passed back to the caller, and machine.context. Each test starts its own
 * AgentRig, and the "agent" collection runs the tests one at a time.
 */
using System.IO.Compression;
using System.Text.Json;

namespace VelriVio.Tests.Agent;

[Collection("agent")]
public class AgentTests
{
    [Fact]
    public async Task Enrolls_from_the_code_file_and_reports_status_and_manual_enroll()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();

        // By the time the socket exists, the agent has redeemed CODE-1 and deleted the code file.
        Assert.False(File.Exists(rig.Dir.File("state/enrollment.code")));
        var status = await ipc.ResultAsync("enrollment.status");
        Assert.True(status.GetProperty("enrolled").GetBoolean());
        Assert.Equal(rig.RustDeskId, status.GetProperty("rustDeskId").GetString());

        // CODE-2 is still unused, but the backend refuses it because this RustDesk ID is already
        // enrolled. ResultAsync succeeds here, so enrollment.enroll reports the refusal inside its
        // result, not as a failed IPC call.
        var again = await ipc.ResultAsync("enrollment.enroll", new { code = "CODE-2" });
        Assert.Equal("This machine is already registered to another account.", again.GetProperty("error").GetString());
        // An unknown code is refused by the backend, and the result carries ok = false with the
        // agent's own wording.
        var unknown = await ipc.ResultAsync("enrollment.enroll", new { code = "NOPE" });
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("Enrollment code invalid or expired — generate a new one in the portal.", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Refused_code_file_is_removed_and_tickets_need_the_token()
    {
        // The backend refuses "WRONG", yet the code file is still removed and the agent stays
        // unenrolled.
        await using var rig = await AgentRig.StartAsync(codeFile: "WRONG");
        using var ipc = await rig.ConnectAsync();

        Assert.False(File.Exists(rig.Dir.File("state/enrollment.code")));
        Assert.False((await ipc.ResultAsync("enrollment.status")).GetProperty("enrolled").GetBoolean());
        // CallAsync is used because this reply is expected to fail, and ResultAsync would throw.
        var reply = await ipc.CallAsync("tickets.list");
        Assert.StartsWith("Agent token not provisioned", reply.GetProperty("error").GetString());

        // CODE-1 is still unused, because the only attempt so far used "WRONG". After enrollment,
        // tickets.list returns an empty array, not an error.
        Assert.True((await ipc.ResultAsync("enrollment.enroll", new { code = "CODE-1" })).GetProperty("ok").GetBoolean());
        Assert.Equal(0, (await ipc.ResultAsync("tickets.list")).GetArrayLength());
    }

    [Fact]
    public async Task Open_with_diagnostics_uploads_the_bundle_to_the_first_message()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();

        var detail = await ipc.ResultAsync("tickets.open", new
        {
            subject = "Printer", body = "It jams", priority = "HIGH", category = "TECHNICAL",
            contactName = "Ann", contactEmail = "ann@example.com", attachDiagnostics = true,
        });
        Assert.Equal("OPEN", detail.GetProperty("summary").GetProperty("status").GetString());

        // The support listing shows fields the agent's own views leave out, such as contact_name
        // and rustdesk_id, which the backend takes from the X-RustDesk-ID header.
        var ticket = (await rig.SupportTicketsAsync())[0];
        Assert.Equal(("Ann", rig.RustDeskId), (ticket.GetProperty("contact_name").GetString(), ticket.GetProperty("rustdesk_id").GetString()));
        var attachment = Assert.Single(ticket.GetProperty("attachments").EnumerateArray());
        Assert.True(attachment.GetProperty("is_diagnostic_bundle").GetBoolean());
        // The bundle must belong to the ticket's first message, the one created together with the
        // ticket.
        Assert.Equal(ticket.GetProperty("messages")[0].GetProperty("id").GetInt32(), attachment.GetProperty("message_id").GetInt32());

        var zip = new ZipArchive(await rig.Support.GetStreamAsync($"support/attachments/{attachment.GetProperty("id").GetInt32()}"));
        // Checks the exact set of archive entries and their order.
        Assert.Equal(["manifest.json", "hardware.json", "os.json", "network.json", "agent-recent.log", "system-events.txt",
            "rustdesk-status.json"], zip.Entries.Select(e => e.FullName));
        Assert.Contains(rig.RustDeskId, new StreamReader(zip.GetEntry("rustdesk-status.json")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task Lists_gets_replies_and_closes_tickets_and_passes_on_backend_errors()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();
        foreach (var subject in new[] { "First", "Second" })
            await ipc.ResultAsync("tickets.open", new { subject, body = "b", priority = "LOW", category = "TECHNICAL", attachDiagnostics = false });

        var list = await ipc.ResultAsync("tickets.list");
        // The backend sorts by last message time, newest first, so "Second", opened later, comes
        // first.
        Assert.Equal(["Second", "First"], list.EnumerateArray().Select(t => t.GetProperty("subject").GetString()));
        var id = list[1].GetProperty("id").GetInt32();

        // The IPC result uses camelCase names such as authorType, while the backend itself answers
        // in snake_case.
        var message = await ipc.ResultAsync("tickets.message", new { ticketId = id, body = "More detail" });
        Assert.Equal("CLIENT", message.GetProperty("authorType").GetString());
        var detail = await ipc.ResultAsync("tickets.get", new { ticketId = id });
        Assert.Equal(["b", "More detail"], detail.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("body").GetString()));
        var closed = await ipc.ResultAsync("tickets.close", new { ticketId = id });
        Assert.Equal("RESOLVED", closed.GetProperty("summary").GetProperty("status").GetString());

        // For ticket 999 the backend answers 404 with detail "Ticket not found", and the agent
        // passes that text on as the IPC error.
        var missing = await ipc.CallAsync("tickets.get", new { ticketId = 999 });
        Assert.False(missing.GetProperty("ok").GetBoolean());
        Assert.Equal("Ticket not found", missing.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Machine_context_carries_the_rustdesk_id()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();
        var ctx = await ipc.ResultAsync("machine.context");
        Assert.Equal(rig.RustDeskId, ctx.GetProperty("rustDeskId").GetString());
        Assert.Equal(Environment.MachineName, ctx.GetProperty("hostname").GetString());
        Assert.Equal(JsonValueKind.Null, ctx.GetProperty("alias").ValueKind);
    }
}
