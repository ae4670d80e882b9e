namespace VelriVio.Core.Services;

public interface IProcessKiller
{
    /// <summary>Kills every process of that name and returns how many were killed.</summary>
    int KillByName(string processName, TimeSpan waitForExit);
}
