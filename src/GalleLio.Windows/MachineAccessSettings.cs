/*
 * Value-equal immutable settings; omitted trailing values default to null ids and clipboard
 * sharing on.
 */
using GalleLio.Core;

namespace GalleLio.Windows;

public sealed record MachineAccessSettings(
    bool Enabled,
    PasswordCredential Credential,
    string OwnerSid,
    string? DeviceId = null,
    string? RestartNonce = null,
    bool ClipboardEnabled = true);
