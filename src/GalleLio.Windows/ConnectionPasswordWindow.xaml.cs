/*
 * Dialog that returns either a connection password or a request for the remote user's consent. The
 * connect and consent buttons both close with DialogResult true, and the caller tells them apart
 * by ConnectionPassword, which stays empty on the consent path. A saved password is prefilled with
 * Remember ticked.
 */
using System.Windows;
using System.Windows.Input;
using GalleLio.Core;

namespace GalleLio.Windows;

public partial class ConnectionPasswordWindow : Window
{
    public string ConnectionPassword { get; private set; } = "";
    public bool RememberPassword => Remember.IsChecked == true;

    public ConnectionPasswordWindow(string name, SavedConnectionPassword? saved = null)
    {
        InitializeComponent();
        Computer.Text = name;
        if (saved is not null) { Password.Password = saved.Password; Remember.IsChecked = true; }
    }

    void Password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter with an empty box asks for consent instead of submitting.
        if (Password.Password.Length == 0) Consent_Click(sender, e);
        else Password_Click(sender, e);
    }

    void Password_Click(object sender, RoutedEventArgs e)
    {
        // An empty password is refused; focus returns to the box and the dialog stays open.
        if (Password.Password.Length == 0) { Password.Focus(); return; }
        ConnectionPassword = Password.Password;
        Password.Clear();
        DialogResult = true;
    }

    void Consent_Click(object sender, RoutedEventArgs e)
    {
        Password.Clear();
        DialogResult = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
