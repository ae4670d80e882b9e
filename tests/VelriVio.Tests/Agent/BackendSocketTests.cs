/*
 * Tests the agent's backend WebSocket. Commands posted to the stub backend's support side travel
 * to the agent and back, and support replies are pushed to an IPC connection that has subscribed
 * to events. Each test waits until machine.context reports online, because support/commands
 * answers 404 while no agent socket is connected, and AgentRig.CommandAsync would then throw.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VelriVio.Tests.Agent;

[Collection("agent")]
public class BackendSocketTests
{
    [Fact]
    public async Task Commands_round_trip_through_the_dispatcher()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();
        await rig.WaitOnlineAsync(ipc);

        // The smartctl stub reports a single disk, and the scan returns it as one array entry.
        var scan = await rig.CommandAsync("smart_scan");
        Assert.True(scan.GetProperty("success").GetBoolean());
        var disk = Assert.Single(scan.GetProperty("result").EnumerateArray());
        Assert.Equal(("STUB-0001", "/dev/sda", "passed"), (disk.GetProperty("drive_serial").GetString(),
            disk.GetProperty("drive_device").GetString(), disk.GetProperty("smart_status").GetString()));

        // Start, status, abort and status run in sequence. The Running and LastResult values
        // depend on state the smartctl stub keeps between calls, in the file the rig names in
        // SMARTCTL_STUB_STATE.
        var started = await rig.CommandAsync("smart_self_test", new { serial = "STUB-0001", test_type = "short" });
        Assert.True(started.GetProperty("success").GetBoolean());
        var status = await rig.CommandAsync("smart_self_test_status", new { serial = "STUB-0001" });
        Assert.True(status.GetProperty("result").GetProperty("Running").GetBoolean());
        await rig.CommandAsync("smart_self_test_abort", new { serial = "STUB-0001" });
        status = await rig.CommandAsync("smart_self_test_status", new { serial = "STUB-0001" });
        Assert.Equal("Aborted by host", status.GetProperty("result").GetProperty("LastResult").GetString());

        // Command failures still come back with HTTP success and an "error" field in the
        // command_result data, since AgentRig.CommandAsync would throw on an error status.
        var missing = await rig.CommandAsync("smart_self_test_status", new { serial = "NO-SUCH" });
        Assert.Equal("No disk with serial 'NO-SUCH' found", missing.GetProperty("error").GetString());
        var noArgs = await rig.CommandAsync("smart_self_test", new { serial = "STUB-0001" });
        Assert.Equal("smart_self_test: test_type is required", noArgs.GetProperty("error").GetString());
        // An unknown name yields success = false, not a missing reply.
        var unknown = await rig.CommandAsync("reboot_now");
        Assert.False(unknown.GetProperty("success").GetBoolean());
        Assert.Equal("Unknown command: reboot_now", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Password_is_verified_while_the_service_runs_and_refused_when_it_does_not()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();
        await rig.WaitOnlineAsync(ipc);

        // The RustDesk service process must be running for the new password to be confirmed. The
        // test then checks that the config file holds exactly that password.
        rig.StartRustDeskService();
        var set = await rig.CommandAsync("rustdesk_set_password", new { password = "N3w-secret" });
        Assert.True(set.GetProperty("success").GetBoolean());
        Assert.Equal("password = 'N3w-secret'", File.ReadAllText(rig.Dir.File("rustdesk/RustDesk.toml")).Trim());

        // With the service stopped, the same command is refused, and the refusal text is checked
        // word for word.
        rig.StopRustDeskService();
        var refused = await rig.CommandAsync("rustdesk_set_password", new { password = "Other-1" });
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("Nu s-a putut confirma parola nouă: serviciul RustDesk nu rulează", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Support_reply_reaches_a_subscribed_connection()
    {
        await using var rig = await AgentRig.StartAsync();
        using var ipc = await rig.ConnectAsync();
        await rig.WaitOnlineAsync(ipc);
        // The subscription must come before the reply, or the pushed event has no connection to go
        // to.
        Assert.True((await ipc.ResultAsync("events.subscribe")).GetBoolean());
        var id = (await ipc.ResultAsync("tickets.open", new { subject = "S", body = "B", priority = "LOW", category = "TECHNICAL" }))
            .GetProperty("summary").GetProperty("id").GetInt32();

        (await rig.Support.PostAsJsonAsync($"support/tickets/{id}/reply", new { body = "On it" })).EnsureSuccessStatusCode();
        // The backend sends ticket.message_added to this machine's socket, and the agent relays it
        // as an "event" frame whose payload carries the ticket id.
        var evt = await ipc.NextAsync();
        Assert.Equal(("event", "ticket.message_added", id), (evt.GetProperty("kind").GetString(), evt.GetProperty("type").GetString(),
            evt.GetProperty("payload").GetProperty("ticketId").GetInt32()));
    }
}
