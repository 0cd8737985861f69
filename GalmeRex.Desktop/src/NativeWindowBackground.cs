/*
 * Gives Windows windows a fixed solid background brush at the native class level, so the window
 * class paints that color rather than its default. A single brush is created once per process and
 * shared by every call. IsApplied checks that the window class currently holds that brush, and it
 * always reports success on other platforms.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System.Runtime.InteropServices;

namespace GalmeRex.Desktop;

internal static class NativeWindowBackground
{
    /// <summary>
    /// Zero on other platforms, which IsApplied treats as not applied on Windows.
    /// </summary>
    private static readonly nint brush = OperatingSystem.IsWindows() ? CreateSolidBrush(0x171615) : 0;
    [DllImport("gdi32.dll", EntryPoint = "CreateSolidBrush")]
    private static extern nint CreateSolidBrush(uint color);
    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern nint SetClassLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern nint GetClassLongPtr(nint window, int index);

    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindows()) return;
        var platformHandle = window.TryGetPlatformHandle();
        // Without a native handle there is nothing to set, so the call does nothing.
        if (platformHandle is null) return;
        const int backgroundBrush = -10;
        SetClassLongPtr(platformHandle.Handle, backgroundBrush, brush);
    }

    public static bool IsApplied(Window window)
    {
        if (!OperatingSystem.IsWindows()) return true;
        const int backgroundBrush = -10;
        var handle = window.TryGetPlatformHandle()!.Handle;
        return GetClassLongPtr(handle, backgroundBrush) == brush && brush != 0;
    }
}
