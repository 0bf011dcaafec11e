/*
 * Holds one animation frame as a 32-bit pixel buffer with a half-size thumbnail, and converts it
 * into shared output buffers: a 160x100 2-bit grey image, one byte per pixel of 3:3:2 colour, and
 * bottom-up 24-bit rows. Width, height, the output buffers, one undo snapshot and a two-entry
 * palette are static, so all frames share one size, and constructing a frame of a new size
 * reallocates the shared buffers. Drawing writes into data, and the thumbnail bitmap shows it only
 * after make_thumb runs. Each make_ conversion overwrites its shared buffer, so its result must be
 * used before the next frame is converted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

public class AnimFrame
{
    /// <summary>
    /// Pixels as B, G, R, A bytes, four per pixel, rows top to bottom with no padding; the drawing
    /// methods write alpha as 255.
    /// </summary>
    public byte[] data;
    /// <summary>
    /// Half-size copy of data in the same byte layout, filled by make_thumb and then copied into
    /// thumb_bm.
    /// </summary>
    public byte[] thumb;
    public WriteableBitmap thumb_bm;

    /// <summary>
    /// Output of make_two: 160x100 pixels at 2 bits each, four pixels per byte, 40 bytes per row,
    /// 4000 bytes whatever the frame size.
    /// </summary>
    public static byte[] two_bit;
    /// <summary>
    /// Output of make_eight: one byte per pixel, rows top to bottom.
    /// </summary>
    public static byte[] eight_bit;
    /// <summary>
    /// Output of make_true, true_stride(width) bytes per row.
    /// </summary>
    public static byte[] true_bit;
    public static int width;
    public static int height;

    /// <summary>
    /// Snapshot of one frame's data; undo_frame holds the tag passed to make_undo, and -1 means no
    /// snapshot has been taken.
    /// </summary>
    private static byte[] undo;
    private static int undo_frame = -1;

    /// <summary>
    /// Two-entry palette read by SetPixel(x, y, b) and currentRGB: entry 0 starts black and is set
    /// by use_colour, entry 1 starts white and is set by right_colour.
    /// </summary>
    static public byte[] red = { 0, 255 };
    static public byte[] green = { 0, 255 };
    static public byte[] blue = { 0, 255 };

    /// <summary>
    /// The four grey levels that make_two dithers to, evenly spaced over 0..255.
    /// </summary>
    private int[] cycol = { 0, 85, 171, 255 };

    /// <summary>
    /// Half the frame size, rounded down; e.g. 321x201 gives 160x100.
    /// </summary>
    private static int thumb_width;
    public static int thumb_height;

    public AnimFrame(int w, int h)
    {
        if (w != width || h != height)  // Different sizes so re-allocate buffers
        {
            width = w;
            height = h;
            two_bit = new byte[40 * 100];
            eight_bit = new byte[width * height];
            true_bit = new byte[true_stride(width) * height];
            undo = new byte[width * height * 4];
            thumb_width = w / 2;
            thumb_height = h / 2;
        }

        // Each frame gets its own pixel and thumbnail buffers; clear_bitmap sets every byte to
        // 255, alpha included, so a new frame is opaque white.
        data = new byte[width * height * 4];
        thumb = new byte[thumb_width * thumb_height * 4];
        thumb_bm = new WriteableBitmap(thumb_width, thumb_height, 96, 96, PixelFormats.Bgr32, null);

        clear_bitmap(data);
        clear_bitmap(thumb);
        make_thumb();
    }

    /// <summary>
    /// Sets palette entry 0, shared by every frame.
    /// </summary>
    public static void use_colour(int r, int g, int b)
    {
        red[0] = (byte)r;
        green[0] = (byte)g;
        blue[0] = (byte)b;
    }

    public static void right_colour(int r, int g, int b)
    {
        red[1] = (byte)r;
        green[1] = (byte)g;
        blue[1] = (byte)b;
    }

    public int getWidth()
    {
        return width;
    }

    public int getHeight()
    {
        return height;
    }

    private void clear_bitmap(byte[] img)
    {
        Array.Fill(img, (byte)255);
    }

    /// <summary>
    /// Coordinates outside the frame are ignored, so lines and shapes may run past the edges.
    /// </summary>
    public void SetPixel(int x, int y, byte r, byte g, byte b)
    {
        if (x < 0 || x >= width || y < 0 || y >= height)
        {
            return;
        }

        // Offset of the pixel's blue byte; e.g. (2, 1) in a 10-wide frame is 1*40 + 2*4 = 48.
        int n = y * width * 4 + x * 4;

        if (n > data.Length)
        {
            return;
        }

        data[n] = b;
        data[n + 1] = g;
        data[n + 2] = r;
        data[n + 3] = 255;
    }

    /// <summary>
    /// b indexes the palette, so it must be 0 or 1.
    /// </summary>
    public void SetPixel(int x, int y, int b)
    {
        SetPixel(x, y, red[b], green[b], blue[b]);
    }

    public static Color currentRGB(int b)
    {
        return Color.FromRgb(red[b], green[b], blue[b]);
    }

    /// <summary>
    /// Unlike SetPixel there is no bounds check, so callers must stay inside the frame; alpha is
    /// not read.
    /// </summary>
    public Color getRGB(int x, int y)
    {
        int ix = y * (width * 4) + x * 4;

        return Color.FromRgb(data[ix + 2], data[ix + 1], data[ix]);
    }

    /// <summary>
    /// Alpha is left as it was.
    /// </summary>
    public void setRGB(int x, int y, Color col)
    {
        int ix = y * (width * 4) + x * 4;

        data[ix] = col.B;
        data[ix + 1] = col.G;
        data[ix + 2] = col.R;
    }

    public void Fill(byte r, byte g, byte b)
    {
        int n = 0;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                data[n] = b;
                data[n + 1] = g;
                data[n + 2] = r;
                data[n + 3] = 255;
                n += 4;
            }
        }
    }

    /// <summary>
    /// Steps along the longer axis one pixel at a time, moves the other axis by a fractional slope
    /// and truncates to int. It plots exactly steps pixels, so the end point is not drawn, and a
    /// zero-length line draws nothing. E.g. (0,0) to (4,2): steps 4, increments 1 and 0.5, pixels
    /// (0,0), (1,0), (2,1), (3,1).
    /// </summary>
    public void DrawLine(int sx, int sy, int ex, int ey, int b)
    {
        int dx = ex - sx;
        int dy = ey - sy;
        int ax = Math.Abs(dx);
        int ay = Math.Abs(dy);
        int steps;
        if (ax > ay)
        {
            steps = ax;
        }
        else
        {
            steps = ay;
        }

        float x = 1.0f * dx / (1.0f * steps);
        float y = 1.0f * dy / (1.0f * steps);
        float px = sx;
        float py = sy;

        for (int l = 0; l < steps; l++)
        {
            SetPixel((int)px, (int)py, b);
            px += x;
            py += y;
        }
    }

    /// <summary>
    /// Point-samples every second pixel of every second row into thumb and then copies thumb into
    /// thumb_bm; the stride is thumb_width*4 bytes because Bgr32 has 32 bits per pixel.
    /// </summary>
    public void make_thumb()
    {
        int n;
        int s;

        for (int y = 0; y < thumb_height; y++)
        {
            for (int x = 0; x < thumb_width; x++)
            {
                // Source pixel is (2x, 2y); e.g. thumbnail pixel (3, 1) reads frame pixel (6, 2).
                n = (y * 2) * (width * 4) + (x * 2) * 4;
                s = y * thumb_width * 4 + x * 4;
                thumb[s] = data[n];
                thumb[s + 1] = data[n + 1];
                thumb[s + 2] = data[n + 2];
                thumb[s + 3] = data[n + 3];
            }
        }

        thumb_bm.WritePixels(new Int32Rect(0, 0, thumb_width, thumb_height), thumb, thumb_bm.PixelWidth * thumb_bm.Format.BitsPerPixel / 8, 0);
    }

    /// <summary>
    /// Writes only into thumb; the bitmap changes at the next WritePixels.
    /// </summary>
    public void thumb_plot(int x, int y, byte r, byte g, byte b)
    {
        int ix = y * thumb_width * 4 + x * 4;

        thumb[ix] = b;
        thumb[ix + 1] = g;
        thumb[ix + 2] = r;
        thumb[ix + 3] = 255;
    }
    /// <summary>
    /// Draws a one-pixel red outline on the thumbnail and updates the bitmap; a later make_thumb
    /// replaces it with the frame's pixels.
    /// </summary>
    public void thumb_border()
    {
        for (int y = 0; y < thumb_height; y++)
        {
            thumb_plot(0, y, 255, 0, 0);
            thumb_plot(thumb_width - 1, y, 255, 0, 0);
        }

        for (int x = 0; x < thumb_width; x++)
        {
            thumb_plot(x, 0, 255, 0, 0);
            thumb_plot(x, thumb_height - 1, 255, 0, 0);
        }

        thumb_bm.WritePixels(new Int32Rect(0, 0, thumb_width, thumb_height), thumb, thumb_bm.PixelWidth * thumb_bm.Format.BitsPerPixel / 8, 0);

    }
    /// <summary>
    /// Builds the 2-bit image in three passes: sample each pixel to a grey level in buf, dither
    /// each row to the four cycol levels, then pack four pixels per byte into two_bit.
    /// </summary>
    public void make_two()
    {
        int n = 0, s = 0;
        int[] buf = new int[160 * 100];

        // Larger frames are point-sampled with one ratio for both axes, the smaller of the two, so
        // the aspect is kept and every read stays inside the frame; the rest of the longer axis is
        // cut off. E.g. 320x200 gives 2.0, reading every second pixel and row, and 320x150 gives
        // 1.5, reading its left 240 columns.
        if (width > 160 || height > 100)
        {
            float hrat = width / 160f;
            float vrat = height / 100f;

            if (hrat < vrat)
            {
                vrat = hrat;
            }

            if (vrat < hrat)
            {
                hrat = vrat;
            }

            Console.WriteLine(" -- " + hrat + " x " + vrat);
            float hh = 0f, vv = 0f;
            n = 0;
            s = 0;
            for (int j = 0; j < 100; j++)
            {
                hh = 0f;

                for (int i = 0; i < 160; i++)
                {
                    int hhh = (int)hh;

                    // Row and column come from truncated running sums; e.g. a ratio of 1.5 reads
                    // columns 0, 1, 3, 4, 6.
                    s = (int)vv * width * 4 + hhh * 4;
                    int b = data[s];
                    int g = data[s + 1];
                    int r = data[s + 2];
                    // Grey is the plain average of R, G and B, 0..255.
                    int source = (r + g + b) / 3;

                    buf[n] = source;
                    n++;
                    hh += hrat;
                }

                vv += vrat;
            }
        }
        else
        {
            // Frames within 160x100 are copied without scaling into the top-left corner, each row
            // starting a 160-wide output row; the rest stays black.
            for (int y = 0; y < height; y++)
            {
                n = y * 160;
                for (int x = 0; x < width; x++)
                {
                    s = y * (width * 4) + x * 4;
                    int b = data[s];
                    int g = data[s + 1];
                    int r = data[s + 2];
                    int source = (r + g + b) / 3;

                    buf[n] = source;
                    n++;
                }
            }
        }

        // Error diffusion along each row: whatever rounding leaves over is added to the next
        // pixel, and the carry restarts at 0 for each row. E.g. grey 100 maps to 85 and leaves 15,
        // so a following 100 is judged as 115, also maps to 85 and carries 30. On a tie the lower
        // level wins, because only a strictly smaller distance replaces the choice.
        n = 0;

        for (int j = 0; j < 100; j++)
        {
            int sum = 0;

            for (int i = 0; i < 160; i++)
            {
                int bestd = 999, best = 0;
                int old = buf[n] + sum;

                for (int ii = 0; ii < 4; ii++)
                {
                    int delta = Math.Abs(cycol[ii] - old);
                    if (delta < bestd)
                    {
                        bestd = delta;
                        best = ii;
                        sum = old - cycol[ii];
                    }
                }

                buf[n] = best;
                n++;
            }
        }

        // The leftmost pixel goes in the top two bits and each pixel stores 3 minus its level, so
        // white is 0 and black is 3; e.g. levels 3, 0, 0, 0 pack to 0x3F.
        n = 0;
        s = 0;

        for (int j = 0; j < 100; j++)
        {
            for (int i = 0; i < 160; i += 4)
            {
                byte z = (byte)(3 - buf[s]);
                s++;
                byte a = (byte)(3 - buf[s]);
                s++;
                byte b = (byte)(3 - buf[s]);
                s++;
                byte c = (byte)(3 - buf[s]);
                s++;

                two_bit[n] = (byte)(((z & 0xff) << 6) | ((a & 0xff) << 4) | ((b & 0xff) << 2) | (c & 0xff));
                n++;
            }
        }
    }

    /// <summary>
    /// Keeps the top 3 bits of red and green and the top 2 bits of blue, packed as RRRGGGBB; e.g.
    /// white gives 0xFF and pure red gives 0xE0.
    /// </summary>
    public void make_eight()
    {
        int n = 0, s = 0;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                byte ib = (byte)(data[n] >> 6);
                byte ig = (byte)(data[n + 1] >> 5);
                byte ir = (byte)(data[n + 2] >> 5);
                n += 4;

                eight_bit[s] = (byte)((ir << 5) + (ig << 2) + ib);
                s++;
            }
        }
    }

    /// <summary>
    /// Bytes in a 24-bit DIB row of w pixels: rows are padded to a multiple of 4 bytes.
    /// </summary>
    public static int true_stride(int w)
    {
        // Adding 3 and clearing the low two bits rounds up to a multiple of 4; e.g. w = 5 gives
        // 15, rounded to 16.
        return (w * 3 + 3) & ~3;
    }

    /// <summary>
    /// Writes 24-bit B, G, R with the last row first, dropping alpha. Each row is padded to a
    /// multiple of 4 bytes, as a DIB frame is.
    /// </summary>
    public void make_true()
    {
        int n = 0;

        for (int y = 0; y < height; y++)
        {
            // Row y of data goes to row height-1-y. Padding bytes are never written, so they keep
            // the zeros the buffer was allocated with.
            int s = (height - 1 - y) * true_stride(width);

            for (int x = 0; x < width; x++)
            {
                true_bit[s] = data[n];
                true_bit[s + 1] = data[n + 1];
                true_bit[s + 2] = data[n + 2];
                n += 4;
                s += 3;
            }
        }
    }

    /// <summary>
    /// There is one snapshot for all frames, so taking one replaces any earlier one; f is only a
    /// tag that copy_undo compares.
    /// </summary>
    public void make_undo(int f)
    {
        undo_frame = f;
        Array.Copy(data, undo, data.Length);
    }

    /// <summary>
    /// Restores the snapshot only when f matches the tag from the last make_undo, and returns false
    /// otherwise. The snapshot is kept, so it can be restored again.
    /// </summary>
    public bool copy_undo(int f)
    {
        if (f == undo_frame)
        {
            Array.Copy(undo, data, undo.Length);

            return true;
        }

        return false;
    }

    public void flip()
    {
        // Rows are read from a full copy because the loop overwrites data in place.
        byte[] nbuf = new byte[width * height * 4];
        Array.Copy(data, nbuf, data.Length);

        int n = 0;
        for (int y = 0; y < height; y++)
        {
            int s = (height - 1 - y) * (width * 4);

            for (int x = 0; x < width * 4; x++)
            {
                data[n] = nbuf[s + x];
                n++;
            }
        }
    }

    public void mirror()
    {
        // Reverses pixel order within each row and moves all four bytes of a pixel together; rows
        // don't affect each other, so buffering one row is enough.
        byte[] nbuf = new byte[width * 4];

        for (int y = 0; y < height; y++)
        {
            int s = y * (width * 4);

            for (int x = 0; x < width * 4; x++)
            {
                nbuf[x] = data[s + x];
            }

            for (int x = 0; x < width * 4; x += 4)
            {
                int n = width * 4 - x - 4;
                data[s + x] = nbuf[n];
                data[s + x + 1] = nbuf[n + 1];
                data[s + x + 2] = nbuf[n + 2];
                data[s + x + 3] = nbuf[n + 3];
            }
        }
    }

    /// <summary>
    /// Moves pixels horiz columns (positive moves right) and vert rows (positive moves up, row y
    /// takes row y+vert), one axis at a time. With wrap, pixels leaving one edge come back on the
    /// opposite edge; without it, the emptied strip is filled with bgcolor.
    /// </summary>
    public void shift(int horiz, int vert, bool wrap, Color bgcolor)
    {
        int w = width;
        int h = height;

        Console.WriteLine("Shift:" + horiz + "," + vert + " Wrap:" + wrap);

        // tmp has the same size, so building it leaves the shared static buffers as they are.
        AnimFrame tmp = new AnimFrame(w, h);
        Array.Copy(data, tmp.data, data.Length);   // make temp copy

        // horiz
        for (int y = 0; y < h; y++)
        {
            if (horiz > 0)
            {
                for (int x = 0; x < w - horiz; x++)
                {
                    Color c = tmp.getRGB(x, y);
                    setRGB(x + horiz, y, c);
                }

                // E.g. width 10, horiz 3: columns 0..6 move to 3..9, and with wrap columns 7..9
                // move to 0..2.
                if (wrap)
                {
                    for (int x = 0; x < horiz; x++)
                    {
                        Color c = tmp.getRGB(w - horiz + x, y);
                        setRGB(x, y, c);
                    }
                }
                else
                {
                    for (int x = 0; x < horiz; x++)
                    {
                        setRGB(x, y, bgcolor);
                    }
                }
            }

            if (horiz < 0)
            {
                for (int x = 0; x < w + horiz; x++)
                {
                    Color c = tmp.getRGB(x - horiz, y);
                    setRGB(x, y, c);
                }

                if (wrap)
                {
                    for (int x = 0; x < -horiz; x++)
                    {
                        Color c = tmp.getRGB(x, y);
                        setRGB(w + horiz + x, y, c);
                    }
                }
                else
                {
                    for (int x = 0; x < -horiz; x++)
                    {
                        setRGB(w + horiz + x, y, bgcolor);
                    }
                }
            }
        }

        // Takes a new snapshot so the vertical pass starts from the horizontally shifted result.
        Array.Copy(data, tmp.data, data.Length);   // make temp copy

        // vert
        for (int x = 0; x < w; x++)
        {
            if (vert > 0)
            {
                for (int y = 0; y < h - vert; y++)
                {
                    Color c = tmp.getRGB(x, y + vert);
                    setRGB(x, y, c);
                }

                if (wrap)
                {
                    for (int y = 0; y < vert; y++)
                    {
                        Color c = tmp.getRGB(x, y);
                        setRGB(x, h - vert + y, c);
                    }
                }
                else
                {
                    for (int y = 0; y < vert; y++)
                    {
                        setRGB(x, h - vert + y, bgcolor);
                    }
                }
            }

            if (vert < 0)
            {
                for (int y = 0; y < h + vert; y++)
                {
                    Color c = tmp.getRGB(x, y);
                    setRGB(x, y - vert, c);
                }

                if (wrap)
                {
                    for (int y = 0; y < -vert; y++)
                    {
                        Color c = tmp.getRGB(x, y + h + vert);
                        setRGB(x, y, c);
                    }
                }
                else
                {
                    for (int y = 0; y < -vert; y++)
                    {
                        setRGB(x, y, bgcolor);
                    }
                }
            }
        }
    }
}
