/*
 * Lets the technician pick a room and computer to connect to, and edit the rooms and computers
 * held by a RoomStore at the given path. Every edit goes to the store first, then Refresh reloads
 * the list and rebinds both the connect pickers and the edit pickers. Store errors are caught per
 * click and shown in Feedback. SaveDeviceWindow saves one connected computer into an existing or
 * new room.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalleLio.Core;

namespace GalleLio.Windows;

public partial class RoomsWindow : Window
{
    private readonly RoomStore store;
    /// <summary>
    /// These are set only by Connect_Click, just before DialogResult closes the dialog, so a caller
    /// reads them after ShowDialog returns true.
    /// </summary>
    public RoomComputer? SelectedComputer { get; private set; }
    public string? SelectedRoomId { get; private set; }

    /// <summary>Abre o painel principal e escolhe uma empresa/computador.</summary>
    public RoomsWindow(string path)
    {
        InitializeComponent();
        // Calls WindowWorkArea.Fit with 720, the XAML width, once loaded and again after every DPI
        // change.
        Loaded += (_, _) => WindowWorkArea.Fit(this, 720d);
        DpiChanged += (_, _) => WindowWorkArea.Fit(this, 720d);
        store = new RoomStore(path);
        Refresh();
    }

    private void Refresh(string? roomId = null)
    {
        var previous = (AccessRooms.SelectedItem as AccessRoom)?.Id;
        var rooms = store.Load();
        Rooms.ItemsSource = rooms;
        AccessRooms.ItemsSource = rooms;
        // The connect room falls back from the requested roomId to the previous pick, then to the
        // first room. For example, Refresh() after an import keeps room B only if B's Id is still
        // in the list; otherwise it picks the first room, or nothing if the list is empty.
        AccessRooms.SelectedItem = rooms.FirstOrDefault(r => r.Id == (roomId ?? previous)) ?? rooms.FirstOrDefault();
        // The edit room is selected only when a roomId is passed, so Refresh() alone leaves it and
        // its computer list empty.
        Rooms.SelectedItem = rooms.FirstOrDefault(r => r.Id == roomId);
    }
    /// <summary>
    /// SelectionChanged can fire during InitializeComponent, before the Computers field is
    /// assigned, hence the guard. Clearing the boxes keeps one room's values from being added or
    /// renamed into another.
    /// </summary>
    private void Room_Changed(object sender, SelectionChangedEventArgs e) { if (Computers is null) return; Computers.ItemsSource = (Rooms.SelectedItem as AccessRoom)?.Computers ?? []; ComputerName.Clear(); ComputerId.Clear(); }
    private void Computer_Changed(object sender, SelectionChangedEventArgs e) { if (Computers.SelectedItem is RoomComputer c) { ComputerName.Text = c.Name; ComputerId.Text = c.DeviceId; } }
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // The room to select is the last entry of the list that Add returns.
        try { var rooms = store.Add(RoomName.Text); RoomName.Clear(); Refresh(rooms[^1].Id); Feedback.Text = "Sala criada e salva neste computador."; }
        catch (Exception ex) { Feedback.Text = ex.Message; }
    }
    private void AddComputer_Click(object sender, RoutedEventArgs e)
    {
        try { var roomId = (Rooms.SelectedItem as AccessRoom)?.Id ?? throw new InvalidOperationException("Escolha uma empresa."); store.AddComputer(roomId, ComputerId.Text, ComputerName.Text); Refresh(roomId); ComputerId.Clear(); ComputerName.Clear(); Feedback.Text = "Computador cadastrado pelo ID fixo."; }
        catch (Exception ex) { Feedback.Text = ex.Message; }
    }
    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        // The new name is the ComputerName text, which Computer_Changed prefilled with the current
        // name. The computer is matched by DeviceId, not by name.
        try { var room = Rooms.SelectedItem as AccessRoom ?? throw new InvalidOperationException("Escolha um computador e informe o novo nome no campo acima."); var computer = Computers.SelectedItem as RoomComputer ?? throw new InvalidOperationException("Escolha um computador e informe o novo nome no campo acima."); store.RenameComputer(room.Id, computer.DeviceId, ComputerName.Text); Refresh(room.Id); Feedback.Text = "Nome atualizado."; }
        catch (Exception ex) { Feedback.Text = ex.Message; }
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        try { var room = Rooms.SelectedItem as AccessRoom ?? throw new InvalidOperationException("Escolha um computador."); var computer = Computers.SelectedItem as RoomComputer ?? throw new InvalidOperationException("Escolha um computador."); store.RemoveComputer(room.Id, computer.DeviceId); Refresh(room.Id); Feedback.Text = "Cadastro removido desta sala. O ID do equipamento continua o mesmo."; }
        catch (Exception ex) { Feedback.Text = ex.Message; }
    }
    /// <summary>
    /// This reads the top pickers, not the edit pickers.
    /// </summary>
    private void Connect_Click(object sender, RoutedEventArgs e) { if (AccessRooms.SelectedItem is not AccessRoom room || AccessComputers.SelectedItem is not RoomComputer computer) { Feedback.Text = "Escolha um computador para conectar."; return; } SelectedComputer = computer; SelectedRoomId = room.Id; DialogResult = true; }
    private void AccessRoom_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (AccessComputers is null) return;
        AccessComputers.ItemsSource = (AccessRooms.SelectedItem as AccessRoom)?.Computers ?? [];
        // Resetting the selection and disabling Conectar on each room change stops Connect_Click
        // from using a computer from the previous room.
        AccessComputers.SelectedIndex = -1;
        DeviceSummary.Text = "Escolha o dispositivo desejado.";
        AccessConnect.IsEnabled = false;
    }
    private void AccessComputer_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceSummary is null) return;
        var c = AccessComputers.SelectedItem as RoomComputer;
        DeviceSummary.Text = c is null ? "Escolha o dispositivo desejado." : $"{c.Name}\nID: {c.DeviceId}";
        AccessConnect.IsEnabled = c is not null;
    }
    private void Export_Click(object sender, RoutedEventArgs e) { try { var d = new SaveFileDialog { FileName = "GalleLio-empresas-" + DateTime.Now.ToString("yyyyMMdd") + ".json", Filter = "Backup FENTEDOR Connect (*.json)|*.json" }; if (d.ShowDialog(this) != true) return; store.ExportTo(d.FileName); Feedback.Text = "Backup salvo com empresas e computadores. Não inclui senhas."; } catch (Exception ex) { Feedback.Text = "Não foi possível salvar o backup: " + ex.Message; } }
    /// <summary>
    /// Restoring needs both the file dialog and a Yes answer, and the prompt defaults to No.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e) { try { var d = new OpenFileDialog { Filter = "Backup FENTEDOR Connect (*.json)|*.json" }; if (d.ShowDialog(this) != true) return; if (MessageBox.Show(this, "Restaurar este backup substituirá a lista atual de empresas e computadores. Deseja continuar?", "Restaurar cadastros", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return; store.ImportFrom(d.FileName); Refresh(); Feedback.Text = "Empresas e computadores restaurados."; } catch (Exception ex) { Feedback.Text = "Não foi possível restaurar: " + ex.Message; } }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>Salva o computador atual e escolhe a sala/pasta.</summary>
public partial class SaveDeviceWindow : Window
{
    private readonly RoomStore store;
    private readonly string id;
    private readonly string fingerprint;
    public SaveDeviceWindow(string path, string deviceId, string name, string pin)
    {
        InitializeComponent();
        store = new RoomStore(path);
        id = deviceId; fingerprint = pin;
        // Index 0 is a placeholder with an empty Id that means a new room should be created. It is
        // preselected, and Company_Changed and Save_Click both test for that empty Id.
        Company.ItemsSource = new[] { new AccessRoom("", "＋ Criar nova sala", null) }.Concat(store.Load()).ToArray();
        Company.SelectedIndex = 0;
        DeviceId.Text = deviceId; ComputerName.Text = name;
    }
    /// <summary>
    /// The guard is there because this can run during InitializeComponent, before NewCompany
    /// exists. The new-name field is visible only for the placeholder.
    /// </summary>
    private void Company_Changed(object sender, SelectionChangedEventArgs e) { if (NewCompany is null) return; var v = (Company.SelectedItem as AccessRoom)?.Id == "" ? Visibility.Visible : Visibility.Collapsed; NewCompany.Visibility = NewLabel.Visibility = v; }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try {
            var room = Company.SelectedItem as AccessRoom ?? throw new InvalidOperationException("Escolha a sala.");
            // The placeholder maps to a null room Id, and the constructor's pin goes along as
            // fingerprint. On an exception, DialogResult is not set and the window stays open.
            store.SaveConnected(room.Id == "" ? null : room.Id, NewCompany.Text, id, ComputerName.Text, fingerprint);
            DialogResult = true;
        } catch (Exception ex) { Feedback.Text = ex.Message; }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
