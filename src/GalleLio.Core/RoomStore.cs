/*
 * Stores named rooms of remote computers as a JSON array in one file. Every public operation first
 * reads the whole file through Load, validates or changes the data in memory, then writes the
 * whole array back through Save. Save replaces the file in one step and keeps the previous file as
 * a ".bak" copy. Import checks an entire backup before anything is written, so invalid input
 * leaves the store unchanged. Device IDs go through DeviceIdentity.NormalizeId before they are
 * stored, so later lookups can match them by exact string equality.
 */
using System.Text.Json;

namespace GalleLio.Core;

/// <summary>
/// DeviceId is unique within one room. Fingerprint stays null until it is first remembered; after
/// that it is always 64 hex characters.
/// </summary>
public sealed record RoomComputer(string DeviceId, string Name, string? Fingerprint = null);

/// <summary>
/// Computers can be null in stored JSON, and every method here treats null as an empty list.
/// </summary>
public sealed record AccessRoom(string Id, string Name, RoomComputer[]? Computers = null);

public sealed class RoomStore(string path)
{
    /// <summary>
    /// Ignores case and accents, and compares runs of digits as numbers. For example, "Sala 2"
    /// sorts before "Sala 10", and "Área" sorts next to "area".
    /// </summary>
    public static readonly StringComparer NameOrder = StringComparer.Create(new System.Globalization.CultureInfo("pt-BR"),
        System.Globalization.CompareOptions.IgnoreCase |
        System.Globalization.CompareOptions.IgnoreNonSpace |
        System.Globalization.CompareOptions.NumericOrdering);

    /// <summary>
    /// A missing file or a JSON null gives an empty array, and malformed JSON throws from the
    /// deserializer. Rooms and their computers come back sorted by name. Ordinal Id and DeviceId
    /// break ties, so equal names still get a fixed order.
    /// </summary>
    public AccessRoom[] Load()
    {
        AccessRoom[] rooms = File.Exists(path)
            ? JsonSerializer.Deserialize<AccessRoom[]>(File.ReadAllText(path)) ?? []
            : [];
        return rooms
            .Select(room => room with { Computers = (room.Computers ?? []).OrderBy(c => c.Name, NameOrder).ThenBy(c => c.DeviceId, StringComparer.Ordinal).ToArray() })
            .OrderBy(room => room.Name, NameOrder)
            .ThenBy(room => room.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns the trimmed name, so "  Loja  " becomes "Loja". A name that is empty after trimming,
    /// longer than 80 characters, or contains any control character throws.
    /// </summary>
    private static string ValidateName(string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl))
            throw new InvalidDataException("Informe um nome entre 1 e 80 caracteres.");
        return name;
    }

    /// <summary>
    /// The temporary file sits next to the target under a unique name. The final Move therefore
    /// replaces the file in one step, and the finally block deletes the temporary file only if that
    /// Move never ran. The array is returned as passed in, without sorting, so an appended item
    /// stays last until the next Load.
    /// </summary>
    private AccessRoom[] Save(AccessRoom[] rooms)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(rooms));
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return rooms;
    }

    /// <summary>
    /// Writes an indented, sorted copy of the current store and leaves the store file untouched.
    /// </summary>
    public void ExportTo(string destination) =>
        File.WriteAllText(destination, JsonSerializer.Serialize(Load(), new JsonSerializerOptions { WriteIndented = true }));
    /// <summary>
    /// Replaces the whole store rather than merging into it. The limits are 4 MiB per file, 100
    /// rooms with unique Ids, and 200 computers per room with unique DeviceIds. Any violation
    /// throws before Save runs.
    /// </summary>
    public AccessRoom[] ImportFrom(string source)
    {
        if (new FileInfo(source).Length > 4 * 1024 * 1024) throw new InvalidDataException("Backup muito grande.");
        var rooms = JsonSerializer.Deserialize<AccessRoom[]>(File.ReadAllText(source))
            ?? throw new InvalidDataException("Backup inválido.");
        // The null check runs before the Id projection because || short-circuits, so a null entry
        // is rejected instead of faulting inside Select.
        if (rooms.Length > 100 || rooms.Any(r => r is null) || rooms.Select(r => r.Id).Distinct().Count() != rooms.Length)
            throw new InvalidDataException("Lista de empresas inválida.");
        foreach (var room in rooms)
        {
            ValidateName(room.Name);
            if (string.IsNullOrWhiteSpace(room.Id) || room.Id.Length > 80)
                throw new InvalidDataException("Empresa inválida.");
            var computers = room.Computers ?? [];
            if (computers.Length > 200 || computers.Any(c => c is null) ||
                computers.Select(c => c.DeviceId).Distinct().Count() != computers.Length)
                throw new InvalidDataException("Lista de computadores inválida.");
            foreach (var computer in computers)
            {
                // The ID must already be in normalized form, because the other methods compare
                // normalized IDs by exact equality.
                if (DeviceIdentity.NormalizeId(computer.DeviceId) != computer.DeviceId)
                    throw new InvalidDataException("ID inválido no backup.");
                ValidateName(computer.Name);
                if (computer.Fingerprint is not null &&
                    (computer.Fingerprint.Length != 64 || !computer.Fingerprint.All(Uri.IsHexDigit)))
                    throw new InvalidDataException("Identidade inválida no backup.");
            }
        }
        // Null computer lists are written as empty arrays, and names as ValidateName trims them.
        return Save(rooms.Select(r => r with { Name = r.Name.Trim(), Computers = (r.Computers ?? []).Select(c => c with { Name = c.Name.Trim() }).ToArray() }).ToArray());
    }
    /// <summary>
    /// The duplicate check ignores only case, not accents. The new room Id is a 32-character hex
    /// GUID.
    /// </summary>
    public AccessRoom[] Add(string name)
    {
        name = ValidateName(name);
        var rooms = Load();
        if (rooms.Length >= 100) throw new IOException("Limite de 100 salas.");
        if (rooms.Any(room => room.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Já existe uma sala com esse nome.");
        return Save([.. rooms, new AccessRoom(Guid.NewGuid().ToString("N"), name, [])]);
    }

    /// <summary>
    /// Loads the store, applies update to one room's computers, and saves. An exception thrown by
    /// update aborts the operation before anything is written.
    /// </summary>
    private AccessRoom[] Change(string roomId, Func<RoomComputer[], RoomComputer[]> update)
    {
        var rooms = Load();
        if (!rooms.Any(r => r.Id == roomId)) throw new InvalidDataException("Escolha uma sala existente.");
        return Save(rooms.Select(room => room.Id != roomId ? room : room with { Computers = update(room.Computers ?? []) }).ToArray());
    }

    /// <summary>
    /// The duplicate check works on the normalized ID and applies only within this room. The same
    /// device can appear in other rooms.
    /// </summary>
    public AccessRoom[] AddComputer(string roomId, string deviceId, string name)
    {
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        name = ValidateName(name);
        return Change(roomId, computers =>
        {
            if (computers.Length >= 200) throw new IOException("Limite de 200 computadores por sala.");
            if (computers.Any(c => c.DeviceId == deviceId)) throw new InvalidDataException("Este ID já está cadastrado nesta sala.");
            return [.. computers, new RoomComputer(deviceId, name)];
        });
    }

    /// <summary>
    /// A null roomId creates a new room that holds this computer, and only in that case is
    /// newRoomName validated. Otherwise the computer is inserted, or updated if its ID already
    /// exists.
    /// </summary>
    public AccessRoom[] SaveConnected(string? roomId, string newRoomName, string deviceId, string name, string fingerprint)
    {
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        name = ValidateName(name);
        if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))
            throw new InvalidDataException("Identidade inválida.");
        var rooms = Load();
        if (roomId is null)
        {
            newRoomName = ValidateName(newRoomName);
            if (rooms.Length >= 100 || rooms.Any(r => r.Name.Equals(newRoomName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Sala já existente ou limite de salas atingido. Escolha uma sala existente.");
            return Save([.. rooms, new AccessRoom(Guid.NewGuid().ToString("N"), newRoomName,
                [new RoomComputer(deviceId, name, fingerprint)])]);
        }
        return Change(roomId, computers =>
        {
            var existing = computers.FirstOrDefault(c => c.DeviceId == deviceId);
            // A stored fingerprint that differs from the remote one blocks the save. A missing or
            // equal fingerprint lets the name and fingerprint be overwritten.
            if (existing?.Fingerprint is not null && existing.Fingerprint != fingerprint)
                throw new InvalidDataException("A identidade salva diverge da identidade remota.");
            if (existing is not null)
                return computers.Select(c => c.DeviceId == deviceId ? new RoomComputer(deviceId, name, fingerprint) : c).ToArray();
            if (computers.Length >= 200) throw new IOException("Limite de computadores por sala atingido.");
            return [.. computers, new RoomComputer(deviceId, name, fingerprint)];
        });
    }

    /// <summary>
    /// Matches deviceId exactly without normalizing it. An unknown ID changes nothing, but the file
    /// is still rewritten.
    /// </summary>
    public AccessRoom[] RenameComputer(string roomId, string deviceId, string name)
    {
        name = ValidateName(name);
        return Change(roomId, computers => computers.Select(c => c.DeviceId != deviceId ? c : c with { Name = name }).ToArray());
    }
    /// <summary>
    /// An absent ID leaves the list as it is, and the file is still rewritten.
    /// </summary>
    public AccessRoom[] RemoveComputer(string roomId, string deviceId) =>
        Change(roomId, computers => computers.Where(c => c.DeviceId != deviceId).ToArray());
    /// <summary>
    /// Sets the fingerprint only when none is stored or when it already matches. A mismatch throws,
    /// so nothing is saved.
    /// </summary>
    public AccessRoom[] RememberFingerprint(string roomId, string deviceId, string fingerprint)
    {
        if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit)) throw new InvalidDataException("Identidade inválida.");
        return Change(roomId, computers => computers.Select(c =>
        {
            if (c.DeviceId != deviceId) return c;
            if (c.Fingerprint is not null && c.Fingerprint != fingerprint)
                throw new InvalidDataException("A identidade salva diverge da identidade remota.");
            return c with { Fingerprint = fingerprint };
        }).ToArray());
    }
}
