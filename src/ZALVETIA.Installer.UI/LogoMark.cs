using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZALVETIA.Installer.UI;

/// <summary>
/// Cuts the mark out of the logo: the first (leftmost) block of opaque, non-black
/// columns is located and copied into a new bitmap of its own size. This is what
/// the wizard's brand tile shows.
/// </summary>
public static class LogoMark
{
    public static Bitmap? FromImage(Image source)
    {
        using Bitmap full = new(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(full))
        {
            g.DrawImage(source, 0, 0, source.Width, source.Height);
        }

        Rectangle block = FirstOpaqueBlock(full);
        // A block under 2×2 yields null, as does an image with no mark pixels.
        if (block.Width < 2 || block.Height < 2)
        {
            return null;
        }

        Bitmap mark = new(block.Width, block.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(mark))
        {
            g.DrawImage(full, new Rectangle(0, 0, block.Width, block.Height), block, GraphicsUnit.Pixel);
        }

        return mark;
    }

    /// <summary>
    /// Finds the first (leftmost) run of columns that contain a mark pixel and bounds
    /// it vertically.
    /// </summary>
    private static Rectangle FirstOpaqueBlock(Bitmap bmp)
    {
        int width = bmp.Width;
        int height = bmp.Height;
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

        try
        {
            int stride = data.Stride;
            byte[] raw = new byte[stride * height];
            Marshal.Copy(data.Scan0, raw, 0, raw.Length);

            // Mark columns that contain a mark pixel (sampled every other row for speed).
            bool[] columns = new bool[width];
            for (int x = 0; x < width; x++)
            {
                // Only even rows are sampled here, so a column whose mark pixels lie only on odd
                // rows is not counted.
                for (int y = 0; y < height; y += 2)
                {
                    int i = (y * stride) + (x * 4);
                    if (i + 3 < raw.Length && IsMark(raw, i))
                    {
                        columns[x] = true;
                        break;
                    }
                }
            }

            int start = Array.FindIndex(columns, c => c);
            if (start < 0)
            {
                return Rectangle.Empty;
            }

            // Take only the FIRST column run — the mark itself.
            int end = start;
            // end is exclusive: the first column after the run that has no mark pixel.
            while (end < width && columns[end])
            {
                end++;
            }

            // Bound the mark vertically over that column band.
            int top = height;
            int bottom = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = start; x < end; x++)
                {
                    int i = (y * stride) + (x * 4);
                    if (i + 3 < raw.Length && IsMark(raw, i))
                    {
                        if (y < top)
                        {
                            top = y;
                        }
                        if (y > bottom)
                        {
                            bottom = y;
                        }
                        break;
                    }
                }
            }

            if (top > bottom)
            {
                return Rectangle.Empty;
            }

            // For example, start 3, end 10, top 5 and bottom 20 give a 7×16 rectangle.
            return new Rectangle(start, top, end - start, bottom - top + 1);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// A mark pixel is not (nearly) transparent and has at least one colour channel
    /// above near-black.
    /// </summary>
    private static bool IsMark(byte[] bytes, int i)
    {
        // In memory a Format32bppArgb pixel is B, G, R, A, so i + 3 is alpha and the first three
        // bytes are colour.
        if (bytes[i + 3] <= 24)
        {
            return false;
        }

        return bytes[i] > 32 || bytes[i + 1] > 32 || bytes[i + 2] > 32;
    }
}
