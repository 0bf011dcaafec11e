using System.Buffers.Binary;
using System.Text;
using Animator;
using Xunit;

public class AnimatorTests
{
    const int R = 0xF80000, G = 0x00F800, B = 0x0000F8;

    [Fact]
    public void DecodeMsvcSkipOneTwoAndEightColourBlocks()
    {
        byte[] frame =
        {
            0x01, 0x84,                         // skip one block (bottom left)
            0x1F, 0x80,                         // one colour: blue (bottom right)
            0x0F, 0x70, 0x00, 0x7C, 0xE0, 0x03, // two colours: set bits red, clear bits green
            0x21, 0x48,                         // eight colours, blues 8..64
            0x01, 0x80, 0x02, 0x00, 0x03, 0x00, 0x04, 0x00,
            0x05, 0x00, 0x06, 0x00, 0x07, 0x00, 0x08, 0x00,
        };
        int[] expected =
        {
            R, R, R, G, 48, 48, 56, 64,
            G, G, G, G, 48, 48, 64, 56,
            G, G, G, G, 16,  8, 32, 32,
            R, R, R, R,  8, 16, 32, 32,
            0, 0, 0, 0,  B,  B,  B,  B,
            0, 0, 0, 0,  B,  B,  B,  B,
            0, 0, 0, 0,  B,  B,  B,  B,
            0, 0, 0, 0,  B,  B,  B,  B,
        };
        int[] to = new int[64];

        new Msvc().decode_msvc(frame, to, 8, 8);

        Assert.Equal(expected, to);
    }

    static string WriteQoi(int w, int h, params byte[] ops)
    {
        var bytes = new List<byte> { (byte)'q', (byte)'o', (byte)'i', (byte)'f', 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, 4, 0 };
        bytes.AddRange(ops);
        bytes.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 });
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    [Fact]
    public void ImportQoiDecodesEveryOpAndKeepsAlphaOnRgb()
    {
        string path = WriteQoi(8, 1,
            0xff, 1, 2, 3, 128, // RGBA
            0xfe, 4, 5, 6,      // RGB keeps alpha 128
            0x76,               // DIFF r+1 g-1 b+0
            0xAA, 0xA5,         // LUMA g+10 r+12 b+7
            0x0F,               // INDEX 15: (4,5,6,128) hashes there
            0xC1,               // RUN of 2
            0xC0);              // RUN of 1

        var qoi = new ImportQoi();
        Assert.True(qoi.load(path));

        Assert.Equal(8, qoi.bmhd_w);
        Assert.Equal(1, qoi.bmhd_h);
        // pixels are stored B, G, R, A
        Assert.Equal(new byte[]
        {
            3, 2, 1, 128,
            6, 5, 4, 128,
            6, 4, 5, 128,
            13, 14, 17, 128,
            6, 5, 4, 128,
            6, 5, 4, 128,
            6, 5, 4, 128,
            6, 5, 4, 128,
        }, qoi.pic);
    }

    [Fact]
    public void ImportQoiRejectsOtherFiles()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("RIFF0000AVI LIST0000"));

        Assert.False(new ImportQoi().load(path));
    }

    // Bytes of a RIFF chunk: id, little-endian size, data, and a pad byte when the size is odd.
    static byte[] Chunk(string id, params byte[][] parts)
    {
        byte[] data = parts.SelectMany(p => p).ToArray();
        var chunk = new List<byte>(Encoding.ASCII.GetBytes(id));
        chunk.AddRange(BitConverter.GetBytes(data.Length));
        chunk.AddRange(data);
        if (data.Length % 2 == 1)
            chunk.Add(0);
        return chunk.ToArray();
    }

    static byte[] Ascii(string text)
    {
        return Encoding.ASCII.GetBytes(text);
    }

    // size zero bytes but for the 32-bit little-endian values at the offsets given
    static byte[] Block(int size, params (int at, int value)[] values)
    {
        byte[] block = new byte[size];
        foreach (var (at, value) in values)
            BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(at), value);
        return block;
    }

    static string TempFile(byte[] bytes)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // w x h BGRA pixels of one colour, with the pixels listed in another
    static byte[] Pixels(int w, int h, uint bgra, uint other = 0, params int[] at)
    {
        var data = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(i * 4), at.Contains(i) ? other : bgra);
        return data;
    }

    [Fact]
    public void SaveAviThenLoadAviKeepsEveryFrame()
    {
        // 6 pixels of 3 bytes pad each row to 20 bytes.
        var clip = new MainWindow { width = 6, height = 2, fps = 12 };
        clip.frames.Add(MainWindow.Frame(6, 2, Pixels(6, 2, 0xFF102030, 0xFF405060, 0, 7, 11)));
        clip.frames.Add(MainWindow.Frame(6, 2, Pixels(6, 2, 0xFF708090, 0xFFA0B0C0, 5, 6)));
        string path = Path.GetTempFileName();

        new SaveAvi(clip, path).run();

        byte[] file = File.ReadAllBytes(path);
        int strf = file.AsSpan().IndexOf(Ascii("strf"));
        Assert.Equal(40, BitConverter.ToInt32(file, strf + 8));
        var back = new MainWindow();
        var load = new LoadAvi();
        load.init(path, back);
        Assert.True(load.run());
        Assert.Equal((6, 2, 12, 24), (back.width, back.height, back.fps, back.depth));
        Assert.Equal(clip.frames.Select(f => f.data), back.frames.Select(f => f.data));
    }

    [Fact]
    public void LoadAviReadsPaddedRowsAndSkipsOddChunksAudioAndLists()
    {
        byte[] video = Chunk("LIST", Ascii("strl"),
            Chunk("strh", Ascii("vidsDIB "), Block(48, (12, 1), (16, 5))),
            Chunk("strf", Block(40, (0, 40), (4, 3), (8, 2), (12, 24 << 16 | 1))),
            Chunk("strn", Ascii("ab\0")));
        byte[] audio = Chunk("LIST", Ascii("strl"),
            Chunk("strh", Ascii("auds"), Block(52)),
            Chunk("strf", Block(16, (0, 0x10001))));
        // Bottom row first: blue, green, red, then 3 pad bytes; the top row is grey.
        byte[] frame = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 9, 9, 9, 9, 9, 9, 9, 9, 9, 0, 0, 0 };
        string path = TempFile(Chunk("RIFF", Ascii("AVI "),
            Chunk("LIST", Ascii("hdrl"), Chunk("avih", Block(56, (16, 1))), video, audio),
            Chunk("LIST", Ascii("movi"), Chunk("01wb", new byte[5]), Chunk("LIST", Ascii("rec "), Chunk("00db", frame)))));

        var back = new MainWindow();
        var load = new LoadAvi();
        load.init(path, back);

        Assert.True(load.run());
        Assert.Equal((3, 2, 5), (back.width, back.height, back.fps));
        Assert.Equal(new byte[]
        {
            9, 9, 9, 255, 9, 9, 9, 255, 9, 9, 9, 255,
            255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255,
        }, Assert.Single(back.frames).data);
    }

    static MainWindow LoadFli(string path)
    {
        var back = new MainWindow();
        var load = new LoadFli();
        load.init(path, back);
        load.run();
        return back;
    }

    [Fact]
    public void SaveFliThenLoadFliKeepsEveryFrameAndRate()
    {
        // Colours of the 3-3-2 palette come back exactly: white is (252, 252, 255).
        var clip = new MainWindow { width = 32, height = 8, fps = 10 };
        clip.frames.Add(MainWindow.Frame(32, 8, Pixels(32, 8, 0xFFFCFCFF, 0xFFFC0000, 3, 40)));
        clip.frames.Add(MainWindow.Frame(32, 8, Pixels(32, 8, 0xFFFCFCFF, 0xFF0048AA, 100, 101, 255)));
        string path = Path.GetTempFileName();

        new SaveFli(clip, path).run();

        var back = LoadFli(path);
        Assert.Equal((32, 8, 8, 10), (back.width, back.height, back.depth, back.fps));
        Assert.Equal(clip.frames.Select(f => f.data), back.frames.Select(f => f.data));

        // A rate of 0 is saved as 1 fps.
        clip.fps = 0;
        new SaveFli(clip, path).run();
        Assert.Equal(1, LoadFli(path).fps);
    }

    static byte[] FliChunk(int type, params byte[] data)
    {
        return BitConverter.GetBytes(6 + data.Length).Concat(BitConverter.GetBytes((short)type)).Concat(data).ToArray();
    }

    [Fact]
    public void LoadFliReadsPalettePacketsWordDeltasAndSpeedZero()
    {
        // 4x2, two frames, speed 0 (as fast as it goes).
        byte[] header = Block(128, (4, 0xAF12 | 2 << 16), (8, 4 | 2 << 16), (12, 8));
        // Palette: two packets, index 0, then skip 4 to index 5. Pixels: a full copy.
        byte[] first = Block(16, (4, 0xF1FA | 2 << 16))
            .Concat(FliChunk(4, 2, 0, 0, 1, 10, 20, 30, 4, 1, 40, 50, 60))
            .Concat(FliChunk(16, 0, 5, 0, 5, 5, 0, 5, 0)).ToArray();
        // Word delta: one line, after skipping one; one packet of one word (two pixels of 0).
        byte[] second = Block(16, (4, 0xF1FA | 1 << 16))
            .Concat(FliChunk(7, 1, 0, 0xFF, 0xFF, 1, 0, 0, 1, 0, 0)).ToArray();

        var back = LoadFli(TempFile(header.Concat(first).Concat(second).ToArray()));

        const uint A = 0xFF0A141E, B = 0xFF28323C;
        Assert.Equal((4, 2, 1000), (back.width, back.height, back.fps));
        Assert.Equal(new[] { Pixels(4, 2, A, B, 1, 3, 4, 6), Pixels(4, 2, A, B, 1, 3, 6) }, back.frames.Select(f => f.data));
    }

    static byte[] ExportCvc(MainWindow clip)
    {
        string path = Path.GetTempFileName();
        new ExportCvc(clip, path).run();
        return File.ReadAllBytes(path);
    }

    [Fact]
    public void ExportCvcWritesHeadersThenEachFrame()
    {
        var clip = new MainWindow { width = 160, height = 100, fps = 8 };
        clip.frames.Add(MainWindow.Frame(160, 100, Pixels(160, 100, 0xFFFFFFFF)));
        clip.frames.Add(MainWindow.Frame(160, 100, Pixels(160, 100, 0xFFFFFFFF, 0xFF000000, 0)));

        byte[] file = ExportCvc(clip);

        Assert.Equal(Ascii("cyvd").Concat(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }).Concat(Ascii("vido"))
            .Concat(new byte[] { 0, 160, 0, 100, 0, 0, 0, 2, 0, 8 }).Concat(Ascii("cyv1")), file.Take(30));
        int at = 30;
        for (int f = 0; f < 2; f++)
            at += 6 + (file[at + 2] << 8 | file[at + 3]);
        Assert.Equal(file.Length, at);
        // The first pixel of the last frame is black, the darkest of the four levels.
        Assert.Equal(0xC0, AnimFrame.two_bit[0]);
    }

    [Fact]
    public void ExportCvcScalesLargerFramesAndKeepsSmallerOnesOn160WideRows()
    {
        // 320x150 is read every 1.5 pixels and rows: the last row read is 148, here black (level 3
        // everywhere: 0xFF), the rest white.
        var wide = new MainWindow { width = 320, height = 150 };
        wide.frames.Add(MainWindow.Frame(320, 150, Pixels(320, 150, 0xFFFFFFFF, 0xFF000000, Enumerable.Range(148 * 320, 640).ToArray())));
        ExportCvc(wide);
        Assert.Equal(Enumerable.Repeat((byte)0, 99 * 40).Concat(Enumerable.Repeat((byte)0xFF, 40)), AnimFrame.two_bit);

        // 80x50, white with a black left column, lands in the top-left corner.
        var small = new MainWindow { width = 80, height = 50 };
        small.frames.Add(MainWindow.Frame(80, 50, Pixels(80, 50, 0xFFFFFFFF, 0xFF000000, Enumerable.Range(0, 50).Select(y => y * 80).ToArray())));
        ExportCvc(small);
        byte[] row = new byte[40];
        Array.Fill(row, (byte)0xFF, 20, 20);
        row[0] = 0xC0;
        Assert.Equal(Enumerable.Repeat(row, 50).SelectMany(r => r).Concat(Enumerable.Repeat((byte)0xFF, 50 * 40)), AnimFrame.two_bit);
    }
}
