/// <summary>
/// Decodes a block-coded 16-bit colour image into an int array of 0xRRGGBB pixels, going through
/// 4x4 blocks left to right and from the highest row index downward. Two code bytes start each
/// block and select a skip over blocks, one colour, two colours with a 16-bit mask, or eight
/// colours as four 2x2 quadrants of two colours each. gbyte expands 5:5:5 colours, and the cram8c
/// helpers paint two or four rows at an offset into the output. direct_init only records a size;
/// decode_msvc takes its size as arguments.
/// </summary>
public class Msvc
{
    public int bmhd_w, bmhd_h;

    public void direct_init(int w, int h)
    {
        bmhd_h = h;
        bmhd_w = w;
    }


    /// <summary>
    /// Little-endian 16-bit value, with a as the low byte; e.g. (0x34, 0x12) gives 0x1234.
    /// </summary>
    public static int bytes_to_int(byte a, byte b)
    {
        int i = (int)a;
        if (i < 0)
        {
            i = i + 256;
        }

        int j = (int)b;
        if (j < 0)
        {
            j = j + 256;
        }

        return i + (j << 8);
    }

    /// <summary>
    /// Expands a 15-bit colour (red in bits 10-14, green 5-9, blue 0-4) to 0xRRGGBB by moving each
    /// field to the top of its byte; bit 15 is dropped. Multiplication binds before &amp;, so the
    /// red mask is 0x7C00. E.g. 0x7FFF gives 0xF8F8F8.
    /// </summary>
    private int gbyte(int col)
    {
        int r = (col & 31 * 1024) >> 7;
        int g = (col & 31 * 32) >> 2;
        int b = (col & 31) << 3;
        int p = (r << 16) + (g << 8) + (b & 0xff);

        return p;
    }

    /// <summary>
    /// Paints a 4x4 block with one colour, stepping forward rdec per row from the lowest row index.
    /// </summary>
    private void cram8c1(int[] rgb, int off, int clr, int rdec)
    {
        for (int i = 0; i < 4; i++)
        {
            rgb[off] = clr;
            rgb[off + 1] = clr;
            rgb[off + 2] = clr;
            rgb[off + 3] = clr;
            off += rdec;
        }
    }

    /// <summary>
    /// Paints two rows of four: flag bits 0-3 go to the row at off and bits 4-7 to the row rdec
    /// before it. A set bit picks cB and a clear bit picks cA.
    /// </summary>
    private void cram8c2(int[] rgb, int off, byte flag, int cA, int cB, int rdec)
    {
        int c1 = gbyte(cB);
        int c0 = gbyte(cA);

        rgb[off] = (flag & 0b1) == 1 ? c1 : c0;
        rgb[off + 1] = (flag & 0b10) == 2 ? c1 : c0;
        rgb[off + 2] = (flag & 0b100) == 4 ? c1 : c0;
        rgb[off + 3] = (flag & 0b1000) == 8 ? c1 : c0;
        off -= rdec;
        rgb[off] = (flag & 0b10000) == 16 ? c1 : c0;
        rgb[off + 1] = (flag & 0b100000) == 32 ? c1 : c0;
        rgb[off + 2] = (flag & 0b1000000) == 64 ? c1 : c0;
        rgb[off + 3] = (flag & 0b10000000) == 128 ? c1 : c0;
    }

    /// <summary>
    /// Same layout as cram8c2, but the left pair of each row chooses between cB0 and cA0 and the
    /// right pair between cB1 and cA1.
    /// </summary>
    private void cram8c4(int[] rgb, int off, byte flag, int cA0, int cA1, int cB0, int cB1, int rowDec)
    {
        int cy0 = gbyte(cA0);
        int cy1 = gbyte(cA1);
        int cx0 = gbyte(cB0);
        int cx1 = gbyte(cB1);

        rgb[off] = (flag & 0b1) == 1 ? cx0 : cy0;
        rgb[off + 1] = (flag & 0b10) == 2 ? cx0 : cy0;
        rgb[off + 2] = (flag & 0b100) == 4 ? cx1 : cy1;
        rgb[off + 3] = (flag & 0b1000) == 8 ? cx1 : cy1;
        off -= rowDec;
        rgb[off] = (flag & 0b10000) == 16 ? cx0 : cy0;
        rgb[off + 1] = (flag & 0b100000) == 32 ? cx0 : cy0;
        rgb[off + 2] = (flag & 0b1000000) == 64 ? cx1 : cy1;
        rgb[off + 3] = (flag & 0b10000000) == 128 ? cx1 : cy1;
    }

    /// <summary>
    /// to must hold width*height pixels. Each block covers rows y-3..y, starting at y = height-1.
    /// Decoding stops at the end of from or when y drops below 0.
    /// </summary>
    public void decode_msvc(byte[] from, int[] to, int width, int height)
    {
        int from_size = from.Length;
        int pos = 0;

        int to_off = 0;
        int c1, c2, c3, c4, c5, c6;
        byte five, seven;
        int sfive, sseven;
        int x = 0;
        int y = height - 1;

        do
        {
            five = from[pos];  // these are signed in Java :/
            seven = from[1 + pos];
            sfive = five;
            sseven = seven;
            if (sfive < 0)
            {
                sfive = sfive + 256;
            }
            if (sseven < 0)
            {
                sseven = sseven + 256;
            }
            pos = pos + 2;
            //*** Check for skips/*
            if ((sseven >= 0x84) && (sseven <= 0x87))
            {
                // The skip count is in blocks, with its low byte from five and its top two bits
                // from seven; e.g. five 0x05 and seven 0x85 skip 261 blocks and leave their pixels
                // unchanged.
                int skipcnt = ((sseven - 0x84) << 8) + sfive;
                while (skipcnt > 0)
                {
                    skipcnt--;
                    x = x + 4;
                    if (x >= width)
                    {
                        y = y - 4;
                        x = 0;
                    }
                }
                continue;
            }
            //*** Check for flip/flags,colour bytes/*
            if (sseven < 0x80)  // Check top bit to determine type
            {
                c3 = bytes_to_int(from[pos], from[pos + 1]);
                c4 = bytes_to_int(from[pos + 2], from[pos + 3]);
                // The top bit of the first colour selects the eight-colour form; gbyte drops that
                // bit.
                if ((c3 & 0x8000) == 0x8000)
                {
                    c5 = bytes_to_int(from[pos + 4], from[pos + 5]);
                    c6 = bytes_to_int(from[pos + 6], from[pos + 7]);
                    to_off = y * width + x;
                    // A set mask bit picks c3 or c5 and a clear bit picks c4 or c6; five paints
                    // rows y and y-1, seven rows y-2 and y-3.
                    cram8c4(to, to_off, five, c4, c6, c3, c5, width);
                    c3 = bytes_to_int(from[pos + 8], from[pos + 9]);
                    c4 = bytes_to_int(from[pos + 10], from[pos + 11]);
                    c5 = bytes_to_int(from[pos + 12], from[pos + 13]);
                    c6 = bytes_to_int(from[pos + 14], from[pos + 15]);
                    to_off = (y - 2) * width + x;
                    cram8c4(to, to_off, seven, c4, c6, c3, c5, width);
                    // With the 4 added below, the eight-colour form takes 16 bytes after the code
                    // bytes; the two-colour form takes 4.
                    pos = pos + 12;
                }
                else
                { // Single-width 2col
                    to_off = y * width + x;
                    cram8c2(to, to_off, five, c4, c3, width);
                    to_off = (y - 2) * width + x;
                    cram8c2(to, to_off, seven, c4, c3, width);
                }
                pos = pos + 4;
            }
            else
            {
                // Codes 0x80..0x83 and 0x88 and above are a single colour formed by the code bytes
                // themselves; e.g. five 0x00 and seven 0xFC give 0xFC00, which expands to
                // 0xF80000.
                c1 = (sseven << 8) + sfive;
                c2 = gbyte(c1);
                to_off = (y - 3) * width + x;
                cram8c1(to, to_off, c2, width);
            }
            // Moves to the next block; past the last column it moves to the next block row, 4 rows
            // lower.
            x = x + 4;
            if (x >= width)
            {
                y = y - 4;
                x = 0;
            }
        } while (pos < from_size && y >= 0);
    }
}
