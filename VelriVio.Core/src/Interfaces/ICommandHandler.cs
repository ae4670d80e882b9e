using Newtonsoft.Json.Linq;

namespace VelriVio.Core.Interfaces;

/// <summary>Handles one generic_command by name; the result is sent back as the command's JSON.</summary>
public interface ICommandHandler
{
    string CommandName { get; }
    Task<object> HandleAsync(JObject? args, CancellationToken cancellationToken);
}
