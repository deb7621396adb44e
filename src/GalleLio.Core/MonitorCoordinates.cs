/*
 * Turns a point given as 0-to-1 fractions of one monitor into coordinates on a 0–65535 scale
 * across a larger area. It also tags monitor references with an epoch that changes on every
 * desktop switch, so references made before the switch stop matching.
 */
namespace GalleLio.Core;

public sealed record DesktopMonitor(string Id, string Name, int Left, int Top, int Width, int Height, bool Primary);

public static class MonitorCoordinates
{
    public static (int DestinationX, int DestinationY) Map(DesktopMonitor monitor, int left, int top, int width, int height, double x, double y)
    {
        if (width < 2 || height < 2 || monitor.Width < 1 || monitor.Height < 1 || !double.IsFinite(x) || !double.IsFinite(y) || x is < 0 or > 1 || y is < 0 or > 1)
            throw new InvalidDataException("Posição inválida.");
        // Example: Left 1920, Width 1920, x 0.5 gives 0.5*1919 = 959.5, which rounds to even as
        // 960, so absoluteX is 2880.
        var absoluteX = monitor.Left + (int)Math.Round(x * (monitor.Width - 1));
        var absoluteY = monitor.Top + (int)Math.Round(y * (monitor.Height - 1));
        // The point is offset into the area, clamped to its bounds, then scaled: with left 0 and
        // width 3840, 2880/3839*65535 rounds to 49164.
        return ((int)Math.Round(Math.Clamp(absoluteX - left, 0, width - 1) / (double)(width - 1) * 65535),
            (int)Math.Round(Math.Clamp(absoluteY - top, 0, height - 1) / (double)(height - 1) * 65535));
    }
}

public sealed class DesktopSurface
{
    private readonly object gate = new();
    private string current = "";
    private string epoch = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns true only when the desktop really changes, and only then is a new epoch made.
    /// </summary>
    public bool Enter(string desktop)
    {
        if (string.IsNullOrWhiteSpace(desktop)) throw new ArgumentException("Área inválida.", nameof(desktop));
        lock (gate)
        {
            if (current == desktop) return false;
            current = desktop;
            epoch = Guid.NewGuid().ToString("N");
            return true;
        }
    }

    public string Bind(string monitor) { lock (gate) return monitor + "@" + epoch; }
    /// <summary>
    /// A value from Bind fails here once Enter has switched desktops, because its epoch part no
    /// longer matches.
    /// </summary>
    public bool Accept(string? packetId, string monitor) => packetId == Bind(monitor);
}
