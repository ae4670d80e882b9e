namespace VelriVio.Core.Interfaces;

/// <summary>Receives buffered script output; stream is "stdout" or "stderr".</summary>
public delegate void ScriptOutputChunkCallback(string stream, string chunk);
