/*
 * Answers the patch_scan command by returning the inventory service's result unchanged. Any args
 * are ignored, and the cancellation token is passed straight through to the service.
 */
using System.Runtime.Versioning;
using Newtonsoft.Json.Linq;
using VelriVio.Core.Interfaces;

namespace VelriVio.Windows.Services.Handlers;

/// <summary>
/// Lists pending and recently installed patches through <see cref="IPatchInventoryService"/>. No args.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsPatchScanHandler : ICommandHandler
{
    private readonly IPatchInventoryService _inventory;

    public string CommandName => "patch_scan";

    public WindowsPatchScanHandler(IPatchInventoryService inventory)
    {
        _inventory = inventory;
    }

    public async Task<object> HandleAsync(JObject? args, CancellationToken cancellationToken) =>
        await _inventory.GetPatchesAsync(cancellationToken);
}
