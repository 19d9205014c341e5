using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Garlavex
{
    sealed class FrameBatch
    {
        internal int Width { get; set; }
        internal int Height { get; set; }
        internal Tile[] Tiles { get; set; }
        /// <summary>
        /// The content hash of each tile in Tiles, by position, so that Delivered can make exactly
        /// what was sent the baseline.
        /// </summary>
        internal Dictionary<Point, ulong> Hashes { get; set; }
    }

    /// <summary>
    /// Grabs the primary screen and hands out only the tiles that changed since the last frame
    /// the relay took. Capture runs off the UI thread; Delivered and RetrySmaller run on it, never
    /// at the same time as Capture, because Poll awaits one step before the next.
    /// </summary>
    sealed class TileCapture
    {
        const int TileSize = 256;
        const int MaxWidth = 1920, MaxHeight = 1080;
        /// <summary>
        /// PaintTiles skips a tile over 48,000 base64 characters, which is 36,000 bytes.
        /// </summary>
        const int MaxTileBytes = 36000;
        /// <summary>
        /// The relay refuses a request over 1 MiB. The rest of the request (names, inputs, a file
        /// chunk of 32,768 characters) fits in what this leaves.
        /// </summary>
        const int MaxBatchChars = 900000;
        const int MinBatchChars = 100000;
        const long BestQuality = 75, LowestQuality = 25;
        static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        readonly Dictionary<Point, ulong> baseline = new Dictionary<Point, ulong>();
        Size baselineSize;
        long quality = BestQuality;
        int batchChars = MaxBatchChars;

        /// <summary>
        /// Returns null when there is no screen to grab. An unchanged screen gives a batch with no
        /// tiles.
        /// </summary>
        internal FrameBatch Capture()
        {
            Screen primary = Screen.PrimaryScreen;
            if (primary == null || primary.Bounds.Width < 1 || primary.Bounds.Height < 1) return null;
            Rectangle bounds = primary.Bounds;
            using (Bitmap frame = Grab(bounds))
            {
                // A new size means that no tile of the old baseline can be reused.
                if (frame.Size != baselineSize)
                {
                    baseline.Clear();
                    baselineSize = frame.Size;
                }
                Dictionary<Point, ulong> hashes = HashTiles(frame);
                List<Tile> tiles = new List<Tile>();
                Dictionary<Point, ulong> sent = new Dictionary<Point, ulong>();
                int chars = 0;
                foreach (KeyValuePair<Point, ulong> tile in hashes)
                {
                    ulong known;
                    if (baseline.TryGetValue(tile.Key, out known) && known == tile.Value) continue;
                    string data = Encode(frame, TileBounds(tile.Key, frame.Size));
                    // Tiles left out of a full batch are still changed against the baseline, so
                    // the next capture sends them.
                    if (chars + data.Length > batchChars && tiles.Count > 0) break;
                    chars += data.Length;
                    tiles.Add(new Tile { X = tile.Key.X, Y = tile.Key.Y, Data = data });
                    sent[tile.Key] = tile.Value;
                }
                return new FrameBatch { Width = frame.Width, Height = frame.Height, Tiles = tiles.ToArray(), Hashes = sent };
            }
        }

        /// <summary>
        /// The relay took this frame: its tiles become the baseline, and a quality or batch size
        /// lowered by RetrySmaller climbs back a step.
        /// </summary>
        internal void Delivered(FrameBatch frame)
        {
            if (frame.Width != baselineSize.Width || frame.Height != baselineSize.Height) return;
            foreach (KeyValuePair<Point, ulong> tile in frame.Hashes) baseline[tile.Key] = tile.Value;
            quality = Math.Min(BestQuality, quality + 10);
            batchChars = Math.Min(MaxBatchChars, batchChars * 2);
        }

        /// <summary>
        /// The relay did not take this frame. The baseline stays as it was, so the same tiles come
        /// again, at a lower quality and in a smaller batch.
        /// </summary>
        internal void RetrySmaller(FrameBatch frame)
        {
            quality = Math.Max(LowestQuality, quality - 25);
            batchChars = Math.Max(MinBatchChars, batchChars / 2);
        }

        static Bitmap Grab(Rectangle bounds)
        {
            Bitmap screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics graphics = Graphics.FromImage(screen))
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                double scale = Math.Min(1.0, Math.Min((double)MaxWidth / bounds.Width, (double)MaxHeight / bounds.Height));
                if (scale >= 1.0) return screen;
                Bitmap scaled = new Bitmap(Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)), PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(screen, 0, 0, scaled.Width, scaled.Height);
                }
                screen.Dispose();
                return scaled;
            }
            catch
            {
                screen.Dispose();
                throw;
            }
        }

        static Rectangle TileBounds(Point origin, Size size)
        {
            return new Rectangle(origin.X, origin.Y, Math.Min(TileSize, size.Width - origin.X), Math.Min(TileSize, size.Height - origin.Y));
        }

        /// <summary>
        /// FNV-1a over each tile's pixels, keyed by the tile's top left corner.
        /// </summary>
        static Dictionary<Point, ulong> HashTiles(Bitmap frame)
        {
            BitmapData data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] pixels = new int[frame.Width * frame.Height];
            try
            {
                for (int row = 0; row < frame.Height; row++)
                    Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * frame.Width, frame.Width);
            }
            finally { frame.UnlockBits(data); }
            Dictionary<Point, ulong> hashes = new Dictionary<Point, ulong>();
            for (int top = 0; top < frame.Height; top += TileSize)
                for (int left = 0; left < frame.Width; left += TileSize)
                {
                    Rectangle tile = TileBounds(new Point(left, top), frame.Size);
                    ulong hash = 14695981039346656037UL;
                    for (int y = tile.Top; y < tile.Bottom; y++)
                        for (int x = tile.Left; x < tile.Right; x++)
                            hash = (hash ^ (uint)pixels[y * frame.Width + x]) * 1099511628211UL;
                    hashes[tile.Location] = hash;
                }
            return hashes;
        }

        /// <summary>
        /// JPEG at the current quality, lowered further for a tile that would still pass the
        /// viewer's limit.
        /// </summary>
        string Encode(Bitmap frame, Rectangle tile)
        {
            using (Bitmap part = frame.Clone(tile, PixelFormat.Format24bppRgb))
                for (long level = quality; ; level -= 15)
                    using (MemoryStream stream = new MemoryStream())
                    using (EncoderParameters parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Math.Max(5L, level));
                        part.Save(stream, Jpeg, parameters);
                        if (stream.Length <= MaxTileBytes || level <= 5) return Convert.ToBase64String(stream.ToArray());
                    }
        }
    }

    /// <summary>
    /// The viewer's copy of the remote screen. It takes the focus, so that PreviewKeyDown and
    /// KeyDown reach it, and tells where Zoom mode draws the image.
    /// </summary>
    sealed class RemoteScreen : PictureBox
    {
        internal RemoteScreen()
        {
            SetStyle(ControlStyles.Selectable, true);
        }

        internal Rectangle ImageArea
        {
            get
            {
                if (Image == null) return Rectangle.Empty;
                Rectangle client = ClientRectangle;
                // Zoom keeps the aspect ratio: the image fills one side and is centred along the
                // other.
                double scale = Math.Min((double)client.Width / Image.Width, (double)client.Height / Image.Height);
                int width = (int)(Image.Width * scale), height = (int)(Image.Height * scale);
                return new Rectangle(client.X + (client.Width - width) / 2, client.Y + (client.Height - height) / 2, width, height);
            }
        }
    }
}
