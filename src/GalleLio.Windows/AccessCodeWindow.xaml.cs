/*
 * Shows a fixed ID read-only and offers to copy it to the clipboard or to open a WhatsApp share
 * link that carries it. Each failure is reported in the Feedback text rather than thrown.
 */
using System.Windows;
using System.Windows.Input;

namespace GalleLio.Windows;

public partial class AccessCodeWindow : Window
{
    public AccessCodeWindow(string code)
    {
        InitializeComponent();
        Code.Text = code;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(Code.Text);
            Feedback.Text = "ID fixo copiado.";
        }
        catch (Exception error) { Feedback.Text = "Não foi possível copiar: " + error.Message; }
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string message = "MG Connect — ID fixo para suporte remoto autorizado:\n" + Code.Text;
            // Uri.EscapeDataString encodes the line break and accented characters so the whole
            // message travels as one text parameter. UseShellExecute passes the link to the
            // system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://wa.me/?text=" + Uri.EscapeDataString(message)) { UseShellExecute = true });
            // Dropping Topmost lets the window that has just opened come in front of this one.
            Topmost = false;
            Feedback.Text = "Escolha o contato no WhatsApp e confirme o envio.";
        }
        catch (Exception error) { Feedback.Text = "Não foi possível abrir o WhatsApp: " + error.Message + ". Use Copiar ID fixo."; }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
