/*
 * Where this program meets the outside: the computer's own identifier for the licensing service,
 * and the relay address, set by the GALLELIO_RELAY environment variable (for example
 * ws://127.0.0.1:5080/relay for the stand-in) and passed to every RelayConnection and LicensingApi
 * call; unset means the built-in relay.
 */
using Microsoft.Win32;

namespace GalleLio.Windows;

internal static class MachineIdentity
{
    /// <summary>Windows' own identifier of this installation.</summary>
    public static string Read() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            ?? throw new IOException("Identificador do computador indisponível.");
}

internal static class RelayAddress
{
    public static readonly Uri? Endpoint = Environment.GetEnvironmentVariable("GALLELIO_RELAY") is { Length: > 0 } value ? new Uri(value) : null;
}
