/*
 * Asks the local user to allow an incoming connection and reports the answer through decide. The
 * 30-second deadline is fixed when the window is constructed, not when it is shown. A one-second
 * timer refreshes the countdown and closes the window at zero. Every close, whether by Deny,
 * Escape, timeout or the title bar, calls decide(false).
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalleLio.Windows;

public partial class ConsentWindow : Window
{
    readonly Action<bool> decide;
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DateTime expires = DateTime.UtcNow.AddSeconds(30);

    public ConsentWindow(string address, Action<bool> decide)
    {
        InitializeComponent();
        this.decide = decide;
        Requester.Text = "Solicitação do computador: " + address;
        timer.Tick += (_, _) => UpdateCountdown();
        // Deny starts with focus, so pressing Enter or Space declines.
        Loaded += (_, _) => { DenyButton.Focus(); UpdateCountdown(); timer.Start(); };
        Closed += (_, _) => { timer.Stop(); decide(false); };
    }

    void UpdateCountdown()
    {
        // Ceiling shows 29.2 s left as 30; once expired the value is 0 and the window closes.
        var remaining = Math.Max(0, (int)Math.Ceiling((expires - DateTime.UtcNow).TotalSeconds));
        Countdown.Text = $"A solicitação expira em {remaining} segundos.";
        if (remaining == 0) Close();
    }

    /// <summary>
    /// decide(true) runs before Close, so the callback gets true ahead of the false from the Closed
    /// handler.
    /// </summary>
    void Accept_Click(object sender, RoutedEventArgs e) { decide(true); Close(); }
    void Deny_Click(object sender, RoutedEventArgs e) => Close();

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }
}
