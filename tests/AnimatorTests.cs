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
}
