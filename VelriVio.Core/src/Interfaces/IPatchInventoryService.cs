/*
 * Declares an async lookup of the machine's patches as PatchInfo entries.
 */
using VelriVio.Core.Models;

namespace VelriVio.Core.Interfaces;

public interface IPatchInventoryService
{
    Task<List<PatchInfo>> GetPatchesAsync(CancellationToken cancellationToken = default);
}
