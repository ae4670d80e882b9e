/*
 * Declares checks, registration and removal of named machine-wide autostart commands.
 */
namespace VelriVio.Core.Services;

/// <summary>The machine-wide autostart entries.</summary>
public interface IAutostartRegistry
{
    bool IsRegistered(string valueName);
    void Register(string valueName, string command);
    void Unregister(string valueName);
}
