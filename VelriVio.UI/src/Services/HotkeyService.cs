/*
 * Registers Ctrl+Alt+H as a system-wide hotkey and calls the supplied action on each press. Start
 * picks a listener for Windows, or for Linux with DISPLAY set, and runs it on a background thread,
 * because both listeners block while waiting for events. The action runs on that thread, not the
 * UI thread, so any UI work it does has to be marshalled there.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace VelriVio.UI.Services;

/// <summary>
/// The global hotkey Ctrl+Alt+H, which toggles the window: RegisterHotKey on Windows, XGrabKey on
/// X11; elsewhere there is none.
/// </summary>
public sealed class HotkeyService
{
    private readonly ILogger<HotkeyService> _logger;
    private readonly Action _onPressed;

    private HotkeyService(ILogger<HotkeyService> logger, Action onPressed)
    {
        _logger = logger;
        _onPressed = onPressed;
    }

    public static HotkeyService Create(ILogger<HotkeyService> logger, Action onPressed) => new(logger, onPressed);

    /// <summary>Listens on a background thread of its own.</summary>
    public void Start()
    {
        // Linux without DISPLAY, and every other OS, get no listener; Start only logs in that
        // case.
        ThreadStart? listen = OperatingSystem.IsWindows() ? ListenWindows
            : OperatingSystem.IsLinux() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ? ListenX11
            : null;
        if (listen is null)
        {
            _logger.LogInformation("No global hotkey available on this platform");
            return;
        }
        new Thread(listen) { IsBackground = true, Name = "Hotkey" }.Start();
    }

    // ── Windows ─────────────────────────────────────────────────

    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000, VkH = 0x48, WmHotkey = 0x0312;

    /// <summary>
    /// Managed layout of the Win32 MSG structure that GetMessage fills; the loop reads only
    /// Message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X, Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, IntPtr hWnd, uint min, uint max);

    /// <summary>
    /// ModNoRepeat keeps auto-repeat from firing the action while the keys are held. Because the
    /// hotkey is tied to this thread, registration and the message loop must stay on the same
    /// thread.
    /// </summary>
    private void ListenWindows()
    {
        // Registered without a window, the hotkey posts WM_HOTKEY to this thread's queue.
        if (!RegisterHotKey(IntPtr.Zero, 1, ModControl | ModAlt | ModNoRepeat, VkH))
        {
            // Registration fails when another program already owns the combination. The error code
            // is logged and the thread ends.
            _logger.LogWarning("RegisterHotKey failed ({Error}); Ctrl+Alt+H is taken", Marshal.GetLastWin32Error());
            return;
        }
        _logger.LogInformation("Global hotkey Ctrl+Alt+H registered");
        // GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop. Every message
        // other than WM_HOTKEY is read and ignored.
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            if (msg.Message == WmHotkey) _onPressed();
    }

    // ── X11 ─────────────────────────────────────────────────────

    private const uint ControlMask = 1 << 2, Mod1Mask = 1 << 3, LockMask = 1 << 1, Mod2Mask = 1 << 4;
    private const int KeyPress = 2, GrabModeAsync = 1;
    /// <summary>
    /// Keysym of lowercase h, which is converted below to the keycode of the current keyboard map.
    /// </summary>
    private const ulong XkH = 0x68;

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(IntPtr display, ulong keysym);

    [DllImport("libX11.so.6")]
    private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents,
        int pointerMode, int keyboardMode);

    [DllImport("libX11.so.6")]
    private static extern int XNextEvent(IntPtr display, byte[] xevent);

    private void ListenX11()
    {
        // A display connection of its own, used by this thread alone.
        var display = XOpenDisplay(IntPtr.Zero);
        // With no reachable X server the failure is logged and the thread ends.
        if (display == IntPtr.Zero)
        {
            _logger.LogWarning("Cannot open the X display; no global hotkey");
            return;
        }
        var root = XDefaultRootWindow(display);
        var keycode = XKeysymToKeycode(display, XkH);
        // Caps Lock and Num Lock are modifiers too, so the key is grabbed with each of them.
        foreach (var extra in new[] { 0u, LockMask, Mod2Mask, LockMask | Mod2Mask })
            XGrabKey(display, keycode, ControlMask | Mod1Mask | extra, root, true, GrabModeAsync, GrabModeAsync);
        _logger.LogInformation("Global hotkey Ctrl+Alt+H grabbed");

        // Each event lands in this buffer, and its type is the int at the start. The key is
        // grabbed only with Ctrl+Alt plus the lock variants, so each KeyPress received here is the
        // hotkey.
        var xevent = new byte[192];
        while (true)
        {
            XNextEvent(display, xevent);
            if (BitConverter.ToInt32(xevent, 0) == KeyPress) _onPressed();
        }
    }
}
