/*
 * Immutable status snapshot compared by value; every field is required at construction.
 */
using System;

namespace GalleLio.Windows;

public sealed record MachineAccessStatus(
    DateTimeOffset At,
    uint Session,
    bool Available,
    bool Connected,
    string Message);
