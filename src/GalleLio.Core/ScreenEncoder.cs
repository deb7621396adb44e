/*
 * Turns successive screen frames into serialized updates that carry only the 64-pixel tiles that
 * differ from the previous frame. Encode compares each tile against the kept previous buffer and
 * merges changed tiles into rectangles with Group. Small changes go as PNG and everything else as
 * JPEG. JPEG tiles that then stay unchanged for RefineDelayMs are resent losslessly in later
 * calls, a limited number per call.
 */
namespace GalleLio.Core;

/// <summary>Codificador que transmite só os blocos alterados.</summary>
public sealed class ScreenEncoder(IScreenSource source)
{
    public const int Tile = 64;
    public const int SmallChangeTiles = 6;
    public const int RefineDelayMs = 200;
    public const int RefineBudgetTiles = 48;

    /// <summary>
    /// Pixels of the last encoded frame, compared tile by tile on the next call; null until the
    /// first Encode.
    /// </summary>
    byte[]? previous;
    int width, height, cols, rows;
    string monitor = "";
    byte cursor;
    /// <summary>
    /// Indexed per tile as ty * cols + tx: whether its last transmission was JPEG, and the nowMs of
    /// its last change.
    /// </summary>
    bool[] lossy = [];
    long[] changedAt = [];
    uint sequence;
    /// <summary>
    /// Set by Invalidate, possibly from another thread, and atomically cleared by Encode, so each
    /// request forces exactly one full frame.
    /// </summary>
    int invalidated;

    /// <summary>Há blocos enviados com perdas que ainda cabe reenviar sem perdas.</summary>
    public bool HasPendingRefinement => lossy.Any(l => l);

    /// <summary>Descarta a referência. A próxima captura vai inteira.</summary>
    public void Invalidate() => Volatile.Write(ref invalidated, 1);
    public uint Sequence => sequence;

    public byte[]? Encode(ScreenFrame frame, long nowMs, out byte[]? reuse)
    {
        if (frame.Width < 1 || frame.Height < 1 || frame.Width > ScreenUpdate.MaxDimension || frame.Height > ScreenUpdate.MaxDimension ||
            frame.Pixels.Length < (long)frame.Width * frame.Height * 4)
            throw new InvalidDataException("Quadro de tela inválido.");

        bool full = Interlocked.Exchange(ref invalidated, 0) == 1 || previous is null ||
            frame.Width != width || frame.Height != height || frame.MonitorId != monitor;
        if (full)
        {
            width = frame.Width; height = frame.Height; monitor = frame.MonitorId;
            // Ceiling division gives partial edge tiles their own cell; 1920x1080 yields 30
            // columns and 17 rows.
            cols = (width + Tile - 1) / Tile;
            rows = (height + Tile - 1) / Tile;
            lossy = new bool[cols * rows];
            changedAt = new long[cols * rows];
        }

        var changed = new bool[cols * rows];
        int changedCount = 0;
        int stride = width * 4;
        for (int ty = 0; ty < rows; ty++)
            for (int tx = 0; tx < cols; tx++)
                if (full || TileChanged(previous!, frame.Pixels, stride, tx, ty))
                {
                    changed[ty * cols + tx] = true;
                    changedCount++;
                }

        bool cursorMoved = frame.Cursor != cursor;
        cursor = frame.Cursor;

        var rects = new List<ScreenRect>();
        if (changedCount > 0)
        {
            // Pouca mudança vai sem perdas; o resto vai em JPEG.
            bool lossless = !full && changedCount <= SmallChangeTiles;
            foreach (var g in Group(changed))
                rects.Add(Encode(frame, g.X, g.Y, g.W, g.H, lossless));
            for (int i = 0; i < changed.Length; i++)
                if (changed[i])
                {
                    // A full frame is never lossless, so all its tiles become lossy here and are
                    // sharpened later.
                    lossy[i] = !lossless;
                    changedAt[i] = nowMs;
                }
        }

        // Troca JPEG antiga por PNG quando o bloco já estabilizou há algum tempo.
        var refine = new bool[cols * rows];
        int budget = RefineBudgetTiles;
        // Scans in row-major order, so when more than 48 tiles qualify the top rows go first.
        // Tiles changed in this call are skipped.
        for (int t = 0; t < lossy.Length && budget > 0; t++)
            if (lossy[t] && !changed[t] && nowMs - changedAt[t] >= RefineDelayMs)
            {
                refine[t] = true;
                budget--;
            }
        if (budget < RefineBudgetTiles)
        {
            foreach (var g in Group(refine))
                rects.Add(Encode(frame, g.X, g.Y, g.W, g.H, true));
            for (int t = 0; t < refine.Length; t++)
                if (refine[t]) lossy[t] = false;
        }
        // frame.Pixels is kept by reference, so its contents must stay as captured until the next
        // call compares against it.
        reuse = previous;
        previous = frame.Pixels;

        if (rects.Count == 0 && !cursorMoved && !full) return null;
        sequence++;
        return new ScreenUpdate(full, sequence, frame.ScreenWidth, frame.ScreenHeight, width, height,
            frame.Cursor, frame.MonitorId, rects.ToArray()).Serialize();
    }

    /// <summary>
    /// Reads only bytes inside the image, so narrower edge tiles stay in bounds; stops at the first
    /// differing row.
    /// </summary>
    bool TileChanged(byte[] before, byte[] after, int stride, int tx, int ty)
    {
        int x = tx * Tile, y = ty * Tile;
        int w = Math.Min(Tile, width - x) * 4;
        int h = Math.Min(Tile, height - y);
        for (int row = 0; row < h; row++)
        {
            int offset = (y + row) * stride + x * 4;
            if (!before.AsSpan(offset, w).SequenceEqual(after.AsSpan(offset, w))) return true;
        }
        return false;
    }

    ScreenRect Encode(ScreenFrame frame, int x, int y, int w, int h, bool lossless)
    {
        int stride = width * 4;
        if (lossless)
            return new ScreenRect(ScreenCodec.LosslessBgra, x, y, w, h, LosslessTiles.Encode(frame.Pixels, stride, x, y, w, h));
        // JPEG input must be a tightly packed w * h * 4 buffer, so the rectangle is copied out row
        // by row.
        var crop = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(frame.Pixels, (y + row) * stride + x * 4, crop, row * w * 4, w * 4);
        return new ScreenRect(ScreenCodec.Jpeg, x, y, w, h, source.EncodeJpeg(crop, w, h, frame.Quality));
    }

    /// <summary>Agrupa blocos marcados em linhas e junta linhas contíguas de mesma largura.</summary>
    List<(int X, int Y, int W, int H)> Group(bool[] marked)
    {
        var groups = new List<(int, int, int, int)>();
        // Maps each run (start column, width in tiles) of the previous row to its group; only runs
        // with identical start and width in adjacent rows merge.
        var open = new Dictionary<(int X, int W), int>();
        for (int ty = 0; ty < rows; ty++)
        {
            var next = new Dictionary<(int X, int W), int>();
            int tx = 0;
            while (tx < cols)
            {
                if (!marked[ty * cols + tx]) { tx++; continue; }
                int start = tx;
                while (tx < cols && marked[ty * cols + tx]) tx++;
                var key = (start, tx - start);
                if (open.TryGetValue(key, out int index))
                {
                    var g = groups[index];
                    // Tuples are (column, width in tiles, row, height in tiles).
                    groups[index] = (g.Item1, g.Item2, g.Item3, g.Item4 + 1);
                    next[key] = index;
                }
                else
                {
                    groups.Add((start, tx - start, ty, 1));
                    next[key] = groups.Count - 1;
                }
            }
            open = next;
        }
        return groups.Select(r =>
        {
            int x = r.Item1 * Tile, y = r.Item3 * Tile;
            // Tiles become pixels, clipped at the edges: group (2, 3, 0, 2) becomes x 128, y 0,
            // 192 by 128.
            return (x, y, Math.Min(r.Item2 * Tile, width - x), Math.Min(r.Item4 * Tile, height - y));
        }).ToList();
    }
}
