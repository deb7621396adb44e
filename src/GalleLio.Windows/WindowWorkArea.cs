/*
 * Fits a WPF window to its screen's work area, converted from device pixels to WPF units, then
 * caps its size and clamps its position inside that area.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace GalleLio.Windows;

internal static class WindowWorkArea
{
    public static void Fit(Window window, double desiredHeight = 720)
    {
        WinForms.Screen screen = WinForms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
        // Without a presentation source, the identity matrix leaves pixel values unscaled.
        Matrix fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;
        Point topLeft = fromDevice.Transform(new Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
        Vector size = fromDevice.Transform(new Vector(screen.WorkingArea.Width, screen.WorkingArea.Height));

        window.SizeToContent = SizeToContent.Manual;
        window.MinWidth = 0;
        window.MinHeight = 0;
        // The 24 leaves a 12-unit margin on each side, matching the clamps below.
        window.MaxWidth = Math.Max(200, size.X - 24);
        window.MaxHeight = Math.Max(200, size.Y - 24);
        window.Width = Math.Min(window.Width, window.MaxWidth);
        window.Height = Math.Min(desiredHeight, window.MaxHeight);
        // For example, with a work area at 0 that is 1000 wide and a window 800 wide, Left ends
        // between 12 and 188.
        window.Left = Math.Clamp(window.Left, topLeft.X + 12, topLeft.X + size.X - window.Width - 12);
        window.Top = Math.Clamp(window.Top, topLeft.Y + 12, topLeft.Y + size.Y - window.Height - 12);
    }
}
