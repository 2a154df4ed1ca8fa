using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace SentinelTrigger
{
    internal static class TrayIcons
    {
        private const int Side = 32;

        // A filled disc in the given colour with a light keyhole, written as a one-image 32-bit
        // .ico in memory so the Icon owns its data and disposing it frees everything.
        public static Icon Create(Color colour)
        {
            using (var image = new Bitmap(Side, Side, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                using (var fill = new SolidBrush(colour))
                using (var hole = new SolidBrush(Color.FromArgb(245, 246, 248)))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.Clear(Color.Transparent);
                    graphics.FillEllipse(fill, 1, 1, Side - 2, Side - 2);
                    graphics.FillEllipse(hole, 11, 7, 10, 10);
                    graphics.FillRectangle(hole, 14, 14, 4, 11);
                }
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    int pixels = Side * Side * 4;
                    int mask = Side * Side / 8;
                    // ICONDIR, then one ICONDIRENTRY pointing at the image 22 bytes in.
                    writer.Write((short)0);
                    writer.Write((short)1);
                    writer.Write((short)1);
                    writer.Write((byte)Side);
                    writer.Write((byte)Side);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    writer.Write(40 + pixels + mask);
                    writer.Write(22);
                    // BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
                    writer.Write(40);
                    writer.Write(Side);
                    writer.Write(Side * 2);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    writer.Write(0);
                    writer.Write(pixels + mask);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    // Rows bottom-up in BGRA; the alpha channel carries the shape, so the AND
                    // mask stays all zero.
                    for (int y = Side - 1; y >= 0; y--)
                    {
                        for (int x = 0; x < Side; x++)
                        {
                            Color pixel = image.GetPixel(x, y);
                            writer.Write(pixel.B);
                            writer.Write(pixel.G);
                            writer.Write(pixel.R);
                            writer.Write(pixel.A);
                        }
                    }
                    writer.Write(new byte[mask]);
                    writer.Flush();
                    stream.Position = 0;
                    return new Icon(stream);
                }
            }
        }
    }
}
