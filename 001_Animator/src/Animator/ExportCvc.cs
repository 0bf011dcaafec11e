/*
 * Writes every frame of the parent's animation to a file as 160x100 2-bit video: a file header, a
 * video header with size, frame count and rate, then a 6-byte header and a compressed body for
 * each frame. Each frame is converted by make_two and copied from the shared two_bit buffer into
 * frame. encbest then tries each encoder, each of which overwrites comp and size, and runs the
 * smallest again so comp holds its output when written. prev holds the previous frame's bytes for
 * the delta encoders and starts as zeros.
 */
using System.IO;
using System.Linq;

namespace Animator;

class ExportCvc(MainWindow p, string fn)
{
    private MainWindow parent = p;
    private string outfn = fn;
    /// <summary>
    /// Set from parent.frames when run starts.
    /// </summary>
    private short frames;
    /// <summary>
    /// Byte count of the most recent encoder's output in comp; every encoder sets it.
    /// </summary>
    private short size;
    private short width = 160, height = 100;
    private int fps = p.fps;
    /// <summary>
    /// 160x100 pixels at four per byte: 40 bytes per row, 4000 in all.
    /// </summary>
    private byte[] frame = new byte[4000];
    private byte[] comp = new byte[16000];
    private byte[] prev = new byte[4000];
    public bool run()
    {
        int n = 0;

        frames = (short)parent.frames.Count();

        Console.WriteLine("Exporting as Cvc");
        Console.WriteLine("================");
        Console.WriteLine("Frames:\t" + frames + " @ " + fps + " fps");
        Console.WriteLine("Res:\t" + width + " x " + height);

        byte[] header =
        {
            0x63, 0x79, 0x76, 0x64, // id "cyvd"
            0, 0, 0, 0,
            0, 0, 0, 1
        };
        // Multi-byte fields are big-endian: width and height two bytes each, frame count four,
        // rate two.
        byte[] vheader =
        {
            0x76, 0x69, 0x64, 0x6f, // id = "vido"
            (byte)((width & 0xff00) >> 8), (byte)(width & 0xff),
            (byte)((height & 0xff00) >> 8), (byte)(height & 0xff),
            (byte)((frames & 0xff000000) >> 24), (byte)((frames & 0xff0000) >> 16), (byte)((frames & 0xff00) >> 8), (byte)(frames & 0xff),
            (byte)((fps & 0xff00) >> 8), (byte)(fps & 0xff),
            0x63, 0x79, 0x76, 0x31    // "cyv1"
         };

        // Bytes 2-3 hold the body length, big-endian; byte 5 holds the encoder number from
        // encbest; the other bytes are 0.
        byte[] fheader = new byte[6];

        try
        {
            using (Stream stream = File.Create(outfn))
            {
                // write header
                stream.Write(header);   
                stream.Write(vheader);

                System.Array.Clear(frame);
                // The two headers total 12 + 18 = 30 bytes; n only feeds the size printed at the
                // end.
                n = 30;
                for (int f = 0; f < frames; f++)
                {
                    int i = 0;
                    int t;

                    parent.frames[f].make_two();
                    foreach (byte b in AnimFrame.two_bit)
                    {
                        frame[i] = b;
                        i++;
                    }
                                       
                    t = encbest();
                    fheader[0] = 0;
                    fheader[1] = 0;
                    fheader[3] = (byte)(size & 0xff);
                    fheader[2] = (byte)((size & 0xff00) >> 8);
                    fheader[4] = 0;
                    fheader[5] = (byte)t;
                    stream.Write(fheader);
                    n += (6 + size);

                    stream.Write(comp, 0, size);
                    // Saved after each frame so the next frame's deltas compare against it.
                    System.Array.Copy(frame, prev, frame.Length);
                }
                Console.WriteLine("Done " + frames + " frames");
                Console.WriteLine("Filesize " + n);
            }
        }
        catch (Exception err) when (err is IOException || err is UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and turned into false; any other exception
            // propagates.
            Console.WriteLine("ExportCvc Exception:");
            Console.WriteLine(err);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The body is the packed frame as it is: 40 bytes x 100 rows = 4000.
    /// </summary>
    public int rawframe()       // Dummy frame format option
    {
        System.Array.Copy(frame, comp, frame.Length);
        int w = (width >> 2);
        int n = w * height;
        size = (short)n;

        return n;
    }

    /// <summary>
    /// Emits (count, value) pairs for runs of equal bytes, with count 1..126. E.g. 4000 equal bytes
    /// make 31 runs of 126 and one of 94: 32 pairs, 64 bytes.
    /// </summary>
    public int enc()    // Standard RLE for whole frame
    {
        int n = 0;
        int rle = 1;
        int w = (width >> 2);
        int f;
        byte last = frame[0];

        for (int c = 1; c < w * height; c++)
        {
            f = frame[c];
            if (f == last)
            {
                if (rle < 126)
                {
                    rle++;
                    continue;
                }
            }

            comp[n++] = (byte)rle;
            comp[n++] = last;
            rle = 1;
            last = (byte)f;
        }

        if (rle > 0)
        {
            comp[n++] = (byte)rle;
            comp[n++] = last;
        }

        size = (short)n;
        return n;
    }

    /// <summary>
    /// Treats each byte equal to prev's as -1, then run-length codes the sequence. A run of
    /// unchanged bytes is one byte, 256 minus its length, so its top bit is set. A run of equal
    /// changed bytes is a (count, value) pair with count below 0x80. E.g. 5 unchanged bytes and
    /// then three changed 0x55 bytes give FB 03 55.
    /// </summary>
    public int delta_cv1()  // RLE compute difference between frames - unchanged bit<<7
    {
        int n = 0;
        int rle = 1;
        int w = width >> 2;
        int f;
        int last = frame[0];

        if (frame[0] == prev[0])
        {
            last = -1;
        }

        for (int c = 1; c < w * height; c++)
        {
            f = frame[c];

            if (frame[c] == prev[c])
            {
                f = -1;
            }

            if (f == last)
            {
                if (rle < 126)
                {
                    rle++;
                    continue;
                }
            }

            if (last < 0)
            {
                comp[n++] = (byte)-rle;
            }
            else
            {
                comp[n++] = (byte)rle;
                // frame[c - 1] is the last byte of the run just ended, so it holds the run's
                // value.
                comp[n++] = frame[c - 1];
            }

            rle = 1;
            last = f;
        }

        if (rle > 0)
        {
            if (last < 0)
            {
                comp[n++] = (byte)-rle;
            }
            else
            {
                comp[n++] = (byte)rle;
                comp[n++] = frame[w * height - 1];
            }
        }

        size = (short)n;
        return n;
    }

    /// <summary>
    /// Alternates two kinds of group. Unchanged runs are one byte, 256 minus the length. Literal
    /// groups are a count of 1..126 followed by that many bytes copied from frame. E.g. 3 unchanged
    /// bytes followed by changed bytes A and B give FD 02 A B.
    /// </summary>
    public int delta2_cv1()
    {
        int n = 0;
        byte rle = 0, raw = 0;
        int idx;
        int w = width >> 2;

        for (idx = 0; idx < w * height; idx++)
        {
            if (frame[idx] == prev[idx])
            {
                if (raw > 0)
                {
                    comp[n++] = raw;

                    for (int r = 0; r < raw; r++)
                    {
                        comp[n++] = frame[idx - raw + r];
                    }

                    raw = 0;
                }

                // The run reaches 127 before it is flushed, giving 0x81.
                rle++;
                if (rle > 126)
                {
                    comp[n] = (byte)-rle;
                    n++;
                    rle = 0;
                }
                continue;
            }

            raw++;
            if (rle > 0)
            {
                comp[n] = (byte)-rle;
                n++;
                rle = 0;
            }

            // The current byte is already counted, so the group starts at idx - raw + 1.
            if (raw >= 126)
            {
                comp[n] = raw;
                n++;

                for (int r = 0; r < raw; r++)
                {
                    comp[n] = frame[idx - raw + r + 1];
                    n++;
                }

                raw = 0;
            }
        }

        if (rle > 0)
        {
            comp[n++] = (byte)-rle;
        }

        if (raw > 0)
        {
            comp[n++] = raw;
            for (int r = 0; r < raw; r++)
            {
                comp[n++] = frame[idx - raw + r];
            }
        }

        size = (short)n;
        return n;
    }

    /// <summary>
    /// Starts from the raw size of 4000 and keeps an encoder only if its size is strictly smaller,
    /// so ties go to the earlier choice and raw is used when nothing beats 4000. Because each trial
    /// overwrites comp, the chosen encoder runs again. Returns 0 raw, 1 RLE, 2 delta 1 or 3 delta
    /// 2; run writes it into the frame header.
    /// </summary>
    public int encbest()
    {
        int best_i = 0;
        int w = width >> 2;
        int best = w * height;

        enc();
        Console.Write(" EN: [" + size + "]");
        if (size < best)
        {
            best = size;
            best_i = 1;
        }

        delta_cv1();
        Console.Write(" D1: [" +  size + "]");
        if (size < best)
        {
            best = size;
            best_i = 2;
        }

        delta2_cv1();
        Console.Write(" D2: [" +  size + "]");
        if (size < best)
        {
            best = size;
            best_i = 3;
        }

        switch (best_i)
        {
            case 0:     // This expands for some gaslit frames that can't be compressed
                Console.Write(" - Raw Frame");
                rawframe();
                break;
            case 1:
                Console.Write(" - RLE");
                enc();
                break;
            case 2:
                Console.Write(" - Delta 1");
                delta_cv1();
                break;
            case 3:
                Console.Write(" - Delta 2");
                delta2_cv1();
                break;
            default:
                Console.Write(" - Unknown!?");
                break;
        }
        Console.WriteLine("");

        return best_i;
    }
}
