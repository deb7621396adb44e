/*
 * Protects saved secrets with the Windows data protection of the account that runs the process:
 * the technician's saved login in the app, the device identity in the installed access's worker.
 */
using System.Security.Cryptography;

namespace GalleLio.Windows;

internal static class WindowsIdentityProtection
{
    private static readonly byte[] Entropy = "GalleLio"u8.ToArray();
    public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
