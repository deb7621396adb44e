/*
 * Signs in with e-mail and password, or creates an account once the registration section is
 * expanded, through LicensingApi for the machine ID given to the constructor. Both buttons and the
 * Enter key in the password box run the same Authenticate path. A Conflict reply to a sign-in is
 * put to the user as a device change, and if they accept, the sign-in is retried with the transfer
 * flag set. On success, Result holds the outcome and setting DialogResult closes the window as
 * accepted.
 */
using System.Windows;
using System.Windows.Input;
using GalleLio.Core;

namespace GalleLio.Windows;

public partial class AccountWindow : Window
{
    private readonly string machine;
    private bool busy;
    public LoginResult Result { get; private set; }

    public AccountWindow(string machineId, string? email = null)
    {
        InitializeComponent();
        Loaded += (_, _) => WindowWorkArea.Fit(this, 640);
        DpiChanged += (_, _) => WindowWorkArea.Fit(this, 640);
        machine = machineId;
        Email.Text = email ?? "";
    }
    private async Task Authenticate(bool register)
    {
        // Async handlers can run again on the UI thread while a request is still awaited, so a
        // second call returns at once.
        if (busy) return;
        busy = true;
        LoginButton.IsEnabled = RegisterButton.IsEnabled = false;
        try
        {
            if (Password.Password.Length < 8) throw new InvalidOperationException("A senha deve ter pelo menos 8 caracteres.");
            // The first "Criar conta" click on a collapsed section only reveals the name and phone
            // fields and stops with a message.
            if (register && !Registration.IsExpanded)
            {
                Registration.IsExpanded = true;
                throw new InvalidOperationException("Informe também seu nome e telefone.");
            }
            try
            {
                Result = register
                    ? await LicensingApi.Register(NameInput.Text, Email.Text, Phone.Text, Password.Password, machine, RelayAddress.Endpoint, KeepSignedIn.IsChecked == true)
                    : await LicensingApi.Login(Email.Text, Password.Password, machine, RelayAddress.Endpoint, false, KeepSignedIn.IsChecked == true);
            }
            catch (LicensingException error) when (!register && error.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // The server's message becomes the prompt, with No as the default. Declining
                // returns through finally and leaves Result unchanged.
                if (MessageBox.Show(this, error.Message, "Trocar dispositivo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    Feedback.Text = "Troca cancelada. O outro dispositivo continua conectado.";
                    return;
                }
                Result = await LicensingApi.Login(Email.Text, Password.Password, machine, RelayAddress.Endpoint, true, KeepSignedIn.IsChecked == true);
            }
            DialogResult = true;
        }
        catch (Exception error) { Feedback.Text = error.Message; }
        finally
        {
            // This runs on every exit path, including cancel and errors, so the typed password
            // never stays in the box.
            Password.Clear();
            busy = false;
            LoginButton.IsEnabled = RegisterButton.IsEnabled = true;
        }
    }
    private async void Login_Click(object sender, RoutedEventArgs e) => await Authenticate(false);

    private async void Register_Click(object sender, RoutedEventArgs e) => await Authenticate(true);
    private async void Password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await Authenticate(false);
        }
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string message = "Olá, preciso de ajuda com minha conta MG Connect: " + Email.Text;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://wa.me/5500000000000?text=" + Uri.EscapeDataString(message))
            { UseShellExecute = true });
        }
        catch (Exception error) { Feedback.Text = error.Message; }
    }
}
