namespace GalleLio.Core;

/// <param name="File">Nome do arquivo.</param>
/// <param name="Sha256">SHA-256 do arquivo.</param>
public sealed record UpdateInfo(string Version, string File, long Size, string Sha256, string Notes = "");
