/*
 * Animates a width by stepping a spring model on each WPF render frame and handing every result to
 * the apply callback.
 */
using System.Windows;
using System.Windows.Media;

namespace GalleLio.Windows;

// Critically damped spring for the sidebar width. It snaps to the exact
// target to avoid an endless asymptotic animation.
public sealed class SidebarMotion : IDisposable
{
  private readonly Action<double> apply;
  private double position = 270, velocity, target = 270;
  private DateTime last;
  private bool running;
  public SidebarMotion(Action<double> apply) => this.apply = apply;
  public void MoveTo(double width)
  {
    target = width;
    if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast)
    {
      Dispose();
      position = target;
      velocity = 0;
      apply(position);
      return;
    }
    // A MoveTo call during a running animation only changes the target that Render is heading for.
    if (running) return;
    running = true;
    last = DateTime.UtcNow;
    CompositionTarget.Rendering += Render;
  }
  private void Render(object? sender, EventArgs e)
  {
    // Elapsed time is capped at 50 ms and integrated in steps of at most 8 ms, so a stalled frame
    // cannot overshoot. For example, a 20 ms frame runs steps of 8, 8 and 4 ms.
    double delta = Math.Clamp((DateTime.UtcNow - last).TotalSeconds, 0, 0.05);
    last = DateTime.UtcNow;
    while (delta > 0)
    {
      double step = Math.Min(delta, 0.008);
      const double frequency = 26;
      double acceleration = -frequency * frequency * (position - target) - 2 * frequency * velocity;
      velocity += acceleration * step;
      position += velocity * step;
      delta -= step;
    }
    // Only the width that is applied is clamped to 76–270; the spring's own position may
    // overshoot.
    apply(Math.Clamp(position, 76, 270));
    if (Math.Abs(position - target) < 0.15 && Math.Abs(velocity) < 1)
    {
      position = target;
      velocity = 0;
      apply(target);
      Dispose();
    }
  }
  public void Dispose()
  {
    if (running) CompositionTarget.Rendering -= Render;
    running = false;
  }
}
