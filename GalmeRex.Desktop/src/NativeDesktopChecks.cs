/*
 * Checks, on Windows only, that the main window's native frame still behaves like a normal
 * resizable window, even though the title bar is drawn inside the client area. Verify reports each
 * result through the caller's check callback as a pass flag and a description. It first reads
 * style bits and hit-test answers for the caption, buttons and left edge. It then steps the window
 * through maximize, minimize, restore and unmaximize. Each step waits briefly before reading the
 * state, and each later check depends on the state the earlier step left.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System.Runtime.InteropServices;

namespace GalmeRex.Desktop;
internal static class NativeDesktopChecks
{
    private struct NativeRect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtrW(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] private static extern nint SendMessageW(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll", EntryPoint = "IsIconic")] private static extern bool IsIconic(nint window);
    /// <summary>
    /// Packs a screen point into one message argument, with Y in the high 16 bits and X in the low
    /// 16 bits. For example, (300, 20) becomes (20 &lt;&lt; 16) | 300 = 1311020.
    /// </summary>
    private static nint Coordinates(PixelPoint point) => (nint)(((point.Y & 0xffff) << 16) | (point.X & 0xffff));
    public static async Task Verify(Window window, Action<bool, string> check)
    {
        if (!OperatingSystem.IsWindows()) return;
        var handle = window.TryGetPlatformHandle()!.Handle;
        // Asks the native window which region the point falls in. The expected codes are the ones
        // paired with each check's label below.
        int Hit(PixelPoint point) => (int)SendMessageW(handle, 0x84, 0, Coordinates(point));
        long style = GetWindowLongPtrW(handle, -16).ToInt64();
        check((style & 0x00040000L) != 0 && (style & 0x00020000L) != 0 && (style & 0x00010000L) != 0, "native resize, minimize and maximize styles retained");
        check(window.IsExtendedIntoWindowDecorations, "title bar is integrated into the client area");
        check(Hit(window.PointToScreen(new Avalonia.Point(300, 20))) == 2, "title bar provides native caption dragging and double-click");
        var buttons = window.GetVisualDescendants().OfType<Button>().ToArray();
        foreach (var (name, result) in new[] { ("PART_MinimizeButton", 8), ("PART_RestoreButton", 9), ("PART_CloseButton", 20) })
        {
            // Single throws if a caption button with that name is missing or appears more than
            // once.
            var button = buttons.Single(b => b.Name == name);
            check(Hit(button.PointToScreen(new Avalonia.Point(button.Bounds.Width / 2, button.Bounds.Height / 2))) == result, $"native caption hit target: {name}");
        }
        GetWindowRect(handle, out var normal);
        // Probes one pixel inside the left edge, halfway down the window.
        check(Hit(new PixelPoint(normal.Left + 1, (normal.Top + normal.Bottom) / 2)) == 10, "native left-edge resize hit target");
        window.WindowState = Avalonia.Controls.WindowState.Maximized;
        await Task.Delay(200);
        GetWindowRect(handle, out var maximized);
        var workingArea = window.Screens.ScreenFromWindow(window)!.WorkingArea;
        // Allows a 24-pixel tolerance on each side of the working area.
        check(window.WindowState == Avalonia.Controls.WindowState.Maximized && maximized.Left >= workingArea.X - 24 && maximized.Top >= workingArea.Y - 24 && maximized.Right <= workingArea.Right + 24 && maximized.Bottom <= workingArea.Bottom + 24, "maximize respects the monitor working area");
        window.WindowState = Avalonia.Controls.WindowState.Minimized;
        await Task.Delay(100);
        check(IsIconic(handle), "native minimize succeeds");
        // Restoring from minimized is expected to return to the earlier maximized state, so a
        // second switch to Normal is needed to unmaximize.
        window.WindowState = Avalonia.Controls.WindowState.Normal;
        await Task.Delay(150);
        check(window.WindowState == Avalonia.Controls.WindowState.Maximized, "native restore preserves the previous maximized state");
        window.WindowState = Avalonia.Controls.WindowState.Normal;
        await Task.Delay(150);
        check(window.WindowState == Avalonia.Controls.WindowState.Normal, "native unmaximize succeeds");
    }
}
