/*
 * Stand-in for a computer's clipboard: keeps its text or file paths in memory. Files written to it
 * are the received copies themselves, as a desktop clipboard would list them.
 */
using GalleLio.Core;

namespace GalleLio.Stubs;

public sealed class MemoryClipboardAgent : IClipboardAgent
{
    public ClipboardContent Content { get; set; } = new();

    public Task<ClipboardContent> ReadAsync(CancellationToken ct) => Task.FromResult(Content);
    public Task SetTextAsync(string text, CancellationToken ct) { Content = new ClipboardContent(text); return Task.CompletedTask; }
    public Task SetFilesAsync(string[] paths, CancellationToken ct) { Content = new ClipboardContent(Files: paths); return Task.CompletedTask; }
}
