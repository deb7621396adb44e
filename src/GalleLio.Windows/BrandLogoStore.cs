/*
 * Validates, normalises and stores a per-account logo image under local app data. Read loads a
 * file of at most 5 MB. Decode accepts only PNG or JPEG within pixel limits, shrinks the image to
 * at most 1024 pixels on its longest side, and re-encodes it as PNG with a frozen preview. Save
 * and Reset first require the account to pass the paid-logo check, and Load rereads the stored
 * file through Read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace GalleLio.Windows;

internal sealed record BrandLogoCandidate(byte[] Png, BitmapSource Preview);

internal static class BrandLogoStore
{
    static string PathFor(string account)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The file name is the uppercase hex SHA-256 of the account's UTF-8 bytes (64 characters
        // plus .png), so the account text never appears in the path.
        var file = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))) + ".png";
        return Path.Combine(root, "GalleLio", "Branding", file);
    }

    public static BrandLogoCandidate Read(string file)
    {
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Accepts 1 up to 5,242,880 bytes, so the checked cast below cannot overflow.
        if (input.Length <= 0 || input.Length > 5 * 1024 * 1024) throw new IOException("Escolha uma imagem PNG ou JPG de até 5 MB.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        return Decode(bytes);
    }

    static BrandLogoCandidate Decode(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, false);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
        // Other formats WPF can decode, such as BMP or GIF, are rejected here.
        if (decoder is not PngBitmapDecoder and not JpegBitmapDecoder) throw new IOException("Formato não aceito. Use PNG ou JPG.");
        var frame = decoder.Frames[0];
        var width = frame.PixelWidth;
        var height = frame.PixelHeight;
        // A 4096 × 4096 image has 16,777,216 pixels and fails the area limit even though each side
        // fits; 4096 × 3906 passes.
        if (width < 1 || height < 1 || width > 4096 || height > 4096 || (long)width * height > 16_000_000)
            throw new IOException("A imagem deve ter no máximo 4096 pixels por lado e 16 megapixels.");
        BitmapSource image = frame;
        // Caps the longest side at 1024. A 3000 × 2000 image gets scale 0.3413 and becomes about
        // 1024 × 683, while smaller images keep their size.
        var scale = Math.Min(1d, 1024d / Math.Max(width, height));
        if (scale < 1) image = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
        var output = BitmapFrame.Create(image);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(output);
        using var encoded = new MemoryStream();
        encoder.Save(encoded);
        var png = encoded.ToArray();
        using var copy = new MemoryStream(png, false);
        var preview = new BitmapImage();
        preview.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing copy afterwards is fine;
        // Freeze lets the preview be used from other threads.
        preview.CacheOption = BitmapCacheOption.OnLoad;
        preview.StreamSource = copy;
        preview.EndInit();
        preview.Freeze();
        return new BrandLogoCandidate(png, preview);
    }

    public static void Save(GalleLio.Core.AccountProfile profile, BrandLogoCandidate candidate)
    {
        if (!GalleLio.Core.PaidFeatures.CanCustomizeLogo(profile, profile.ServerTime))
            throw new UnauthorizedAccessException("Disponível para contas pagas com licença válida.");
        // Decoding again rejects bytes that fail Decode's format and size limits, and the stored
        // bytes are its re-encoded output.
        var valid = Decode(candidate.Png);
        var path = PathFor(profile.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random temporary name plus an overwriting Move replaces any existing logo in one
        // step; finally removes the temporary file if writing or moving failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, valid.Png);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static BitmapSource? Load(string account)
    {
        var path = PathFor(account);
        if (!File.Exists(path)) return null;
        // A stored file goes back through the same size and format checks, and errors from a
        // damaged file propagate to the caller.
        return Read(path).Preview;
    }

    public static void Reset(GalleLio.Core.AccountProfile profile)
    {
        if (!GalleLio.Core.PaidFeatures.CanCustomizeLogo(profile, profile.ServerTime))
            throw new UnauthorizedAccessException("Disponível para contas pagas com licença válida.");
        var path = PathFor(profile.Id);
        if (File.Exists(path)) File.Delete(path);
    }
}
