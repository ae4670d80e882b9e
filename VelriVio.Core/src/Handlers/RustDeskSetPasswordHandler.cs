using Newtonsoft.Json.Linq;
using VelriVio.Core.Interfaces;
using VelriVio.Core.Services;

namespace VelriVio.Core.Handlers;

/// <summary>
/// Sets RustDesk's permanent password through <see cref="SetRustDeskPasswordFlow"/>.
/// Args: { "password": "..." }. A failed verification fails the command with the flow's message.
/// </summary>
public class RustDeskSetPasswordHandler : ICommandHandler
{
    private readonly IRustDeskPasswordApplier _applier;

    public string CommandName => "rustdesk_set_password";

    public RustDeskSetPasswordHandler(IRustDeskPasswordApplier applier)
    {
        _applier = applier;
    }

    public async Task<object> HandleAsync(JObject? args, CancellationToken cancellationToken)
    {
        var password = args?["password"]?.ToString();
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("rustdesk_set_password: password is required");

        var (ok, error) = await SetRustDeskPasswordFlow.RunAsync(_applier, password, cancellationToken);
        if (!ok) throw new InvalidOperationException(error);
        return new { verified = true };
    }
}
