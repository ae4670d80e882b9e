/*
 * Starts the Avalonia desktop UI with one instance per user. Main first tries to reach a running
 * instance over a named pipe; if that works, it exits. Otherwise it starts a background listener
 * on the same pipe and then the app. Each connection to the listener invokes
 * App.OnShowFromOtherInstance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Avalonia;

namespace VelriVio.UI;

public static class Program
{
    /// <summary>Set by <c>--minimized</c>, which the agent's autostart entry passes.</summary>
    public static bool LaunchedAsMinimized { get; private set; }

    /// <summary>One UI per user: a second start asks the running one, over this pipe, to show its window.</summary>
    private static readonly string InstancePipeName = "VelriVio.UI." + Environment.UserName;

    [STAThread]
    public static void Main(string[] args)
    {
        LaunchedAsMinimized = args.Contains("--minimized");
        if (AskRunningInstanceToShow()) return;
        new Thread(ListenForOtherInstances) { IsBackground = true, Name = "SingleInstance" }.Start();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    private static bool AskRunningInstanceToShow()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstancePipeName, PipeDirection.Out);
            // Waits at most 500 ms. A timeout or IO error means nothing is listening, so this
            // process becomes the running instance.
            pipe.Connect(500);
            pipe.WriteByte(1);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    private static void ListenForOtherInstances()
    {
        while (true)
        {
            // Allows one server instance at a time, recreated after each client, so every later
            // start is served in turn.
            using var pipe = new NamedPipeServerStream(InstancePipeName, PipeDirection.In, 1);
            pipe.WaitForConnection();
            pipe.ReadByte();
            App.OnShowFromOtherInstance?.Invoke();
        }
    }
}
