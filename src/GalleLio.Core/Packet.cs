/*
 * The one message every Wire carries. JSON packets fill the fields a kind needs; screen and audio
 * bodies arrive as kind "screen" or "audio" with the raw bytes in Data.
 */
namespace GalleLio.Core;

/// <param name="X">Pointer fraction or transferred bytes.</param>
/// <param name="Pressed">Button or key state, or a flag of the kind.</param>
public sealed record Packet(string Kind, string? Text = null, byte[]? Data = null, string? Name = null, long Size = 0,
    string? Hash = null, double X = 0, double Y = 0, int Code = 0, bool Pressed = false, string? Id = null);
