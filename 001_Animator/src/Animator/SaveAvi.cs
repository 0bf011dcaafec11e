/*
 * Writes the animation's frames to an uncompressed AVI file as 24-bit DIB video. run builds each
 * RIFF header in small byte arrays and fills their little-endian fields by shifting. It writes
 * them in file order: the RIFF header; an hdrl list holding avih, an strl list (strh, strf, JUNK)
 * and an odml list (dmlh); a JUNK pad; a movi list with one 00db chunk per frame; and an idx1
 * index. The chunk and headerl arrays are reused from one header to the next, so each write
 * depends on which bytes earlier steps left set. Every size is computed before it is written,
 * because nothing is patched afterwards.
 */
namespace Animator;
    using System;
    using System.IO;
    using System.Linq;

    internal class SaveAvi{

        private MainWindow parent;
        private string outname;
        private short width, height;
        private short frames;
        private int speed;
        private byte[] header = new byte[128];
        private byte[] chunkhdr = new byte[6];
        private byte[] framehdr = new byte[16];
        private byte[] pal = new byte[772];
        private int fps = 7;


        /// <summary>
        /// Width and height are captured here, but the frame count is read inside run.
        /// </summary>
        public SaveAvi(MainWindow p, string fn ){
            parent = p;
            width = (short) parent.width;
            height =(short) parent.height;
            outname = fn;
            speed = 142;
        }

        public bool run (){
            Console.WriteLine("Speed: " + speed.ToString());

            // avih and listvids are 56-byte payloads, stream is the 40-byte bitmap header, chunk
            // is an 8-byte id-plus-size header and riff is the 12-byte file header.
            byte[] avih = new byte[ 8 + 48];
            byte[] listvids = new byte[ 56];
            byte[] stream = new byte[ 40];
            byte[] chunk  = new byte[8];
            byte[] riff = new byte[12];
            riff[0] = (byte)'R';
            riff[1] = (byte)'I';
            riff[2] = (byte)'F';
            riff[3] = (byte)'F';
            riff[8] = (byte)'A';
            riff[9] = (byte)'V';
            riff[10] = (byte)'I';
            riff[11] = (byte)' ';


            // One header serves all four LIST chunks: bytes 4-7 take the list size and bytes 8-11
            // the list type, and both are rewritten before each write.
            byte[] headerl = new byte[ 12 ];
            headerl[0] = (byte)'L';
            headerl[1] = (byte)'I';
            headerl[2] = (byte)'S';
            headerl[3] = (byte)'T';
            headerl[8] = (byte)'h';
            headerl[9] = (byte)'d';
            headerl[10] = (byte)'r';
            headerl[11] = (byte)'l';

            try {
                using(Stream file = File.Create(outname)){

                    frames = (short) parent.frames.Count();
                    Console.WriteLine("Saving");
                    Console.WriteLine("======");
                    Console.WriteLine("Frames: " + frames + " @ " + fps + " fps");
                    Console.WriteLine("Res: " + width + " x " + height);



                    byte[] data;

                    // Rows of a DIB frame are padded to a multiple of 4 bytes.
                    int framesize = AnimFrame.true_stride(width) * height;
                    // The RIFF size leaves out its own 8-byte tag and size. The header region is
                    // 8192 bytes (12 RIFF + 8+4588 hdrl + 8+3576 JUNK). Counting from byte 8 that
                    // leaves 8184, and the 12-byte movi list header brings it to 8196. Each frame
                    // then adds an 8-byte chunk header plus framesize.
                    int total = 8196 + (frames * (8+framesize));
                    // idx1 adds its 8-byte header and 16 bytes per frame. Example: 2 frames of
                    // 30000 bytes give 8196 + 60016 + 8 + 32 = 68252.
                    total += 8 + (16 * frames);

                    riff[4] = (byte)((total) & 255);
                    riff[5] = (byte)((total>>8)&255);
                    riff[6] = (byte)((total>>16)&255);
                    riff[7] = (byte)((total>>24)&255);

                    file.Write(riff);

                    // The hdrl payload is its 4-byte type, avih (8+56), the strl list with its
                    // header (8+4244) and the odml list (8+260). Changing any sub-chunk size means
                    // updating this sum and total together.
                    int cs = 4 + (8 + 56) + (8 + 4244) + (8 + 260);


                    headerl[4] = (byte)((cs) &255);
                    headerl[5] =(byte)((cs>> 8 &255));
                    headerl[6] =(byte)((cs>> 16 &255));
                    headerl[7] =(byte)((cs>> 24 &255));
                    file.Write(headerl);


                    chunk[0] = (byte)'a';
                    chunk[1] = (byte)'v';
                    chunk[2] = (byte)'i';
                    chunk[3] = (byte)'h';
                    // Only byte 4 is set here; bytes 5-7 are still zero because nothing has
                    // written them since chunk was allocated. The same holds for the strh and strf
                    // headers below, so these writes must stay ahead of the first JUNK header.
                    chunk[4] = (byte)(avih.Length);
                    file.Write(chunk);

                    // Microseconds a frame; a rate of 0 or less counts as 1 fps.
                    int usec = 1000000 / Math.Max(parent.fps, 1);
                    // Example: 7 fps gives 142857 microseconds, stored low byte first.
                    avih[0] = (byte)(usec&255);
                    avih[1] = (byte)((usec >> 8)&255);
                    avih[2] = (byte)((usec >> 16)&255);
                    avih[3] = (byte)((usec >> 24)&255);

                    avih[12] = 10;
                    avih[13] = 0;
                    avih[14] = 0;
                    avih[15] = 0;

                    // Total frames go at offset 16, the stream count of one at 24, and width and
                    // height at 32 and 36.
                    avih[16] = (byte)((frames)&255);
                    avih[17] = (byte)((frames >> 8)&255);
                    avih[18] = (byte)((frames >> 16)&255);
                    avih[19] = (byte)((frames >> 24)&255);

                    avih[24] = 0x1;
                    avih[25] = 0x00;
                    avih[26] = 0x00;
                    avih[27] = 0x00;

                    avih[32] = (byte)(width&255);
                    avih[33] = (byte)((width >> 8)&255);
                    avih[34] = (byte)((width >> 16)&255);
                    avih[35] = (byte)((width >> 24)&255);

                    avih[36] = (byte)(height&255);
                    avih[37] = (byte)((height >> 8)&255);
                    avih[38] = (byte)((height >> 16)&255);
                    avih[39] = (byte)((height >> 24)&255);

                    file.Write(avih,0, avih.Length);

                    // The strl payload is its type, strh (8+56), strf (8+40) and the JUNK chunk
                    // (8+4120).
                    cs = 4 + ( 8+ 56) + (8 + 40) + (8 + 4120);


                    headerl[4] = (byte)((cs) &255);
                    headerl[5] =(byte)((cs>> 8 &255));
                    headerl[6] =(byte)((cs>> 16 &255));
                    headerl[7] =(byte)((cs>> 24 &255));
                    headerl[8] = (byte)'s';
                    headerl[9] =(byte)'t';
                    headerl[10] =(byte)'r';
                    headerl[11] =(byte)'l';
                    file.Write(headerl);


                    chunk[0] = (byte)'s';
                    chunk[1] = (byte)'t';
                    chunk[2] = (byte)'r';
                    chunk[3] = (byte)'h';
                    chunk[4] = (byte)(listvids.Length);
                    file.Write(chunk);


                    listvids[0] = (byte)'v';
                    listvids[1] = (byte)'i';
                    listvids[2] = (byte)'d';
                    listvids[3] = (byte)'s';
                    listvids[4] = (byte)'D';
                    listvids[5] = (byte)'I';
                    listvids[6] = (byte)'B';
                    listvids[7] = (byte)' ';// DIB stream type

                    // Scale at offset 20 is 1 and rate at 24 is the parent's fps, so rate divided
                    // by scale gives frames per second; only the low byte of fps is written.
                    listvids[20] = (byte)1;
                    listvids[21] = (byte)0;
                    listvids[22] = (byte)0;
                    listvids[23] = (byte)0;
                    listvids[24] = (byte) (parent.fps & 255);
                    listvids[25] = (byte)0;
                    listvids[26] = (byte)0;
                    listvids[27] = (byte)0;
                    // Stream length in frames
                    listvids[32] = (byte)(frames&255);
                    listvids[33] = (byte)((frames >> 8)&255);

                    file.Write(listvids,0, listvids.Length);


                    chunk[0] = (byte)'s';
                    chunk[1] = (byte)'t';
                    chunk[2] = (byte)'r';
                    chunk[3] = (byte)'f';
                    chunk[4] = (byte)(stream.Length);
                    file.Write(chunk);

                    // strf is a 40-byte BITMAPINFOHEADER: size 40, width, height, one plane and 24
                    // bits per pixel. The compression field stays 0, meaning uncompressed RGB.
                    stream[0] = 40;
                    stream[4] = (byte)(width&255);
                    stream[5] = (byte)((width >> 8)&255);
                    stream[6] = (byte)((width >> 16)&255);
                    stream[7] = (byte)((width >> 24)&255);

                    stream[8] = (byte)(height&255);
                    stream[9] = (byte)((height >> 8)&255);
                    stream[10] = (byte)((height >> 16)&255);
                    stream[11] = (byte)((height >> 24)&255);
                    stream[12] = 1;
                    stream[13] = 0;


                    stream[14] = 24;
                    stream[15] = 0;

                    file.Write(stream,0, stream.Length);


                    // A zero-filled 4120-byte JUNK chunk pads the strl list. This header sets size
                    // bytes 5-7, so from here on every header that reuses chunk must set all four
                    // size bytes.
                    cs = 4096 + 24;
                    data = new byte[cs];
                    chunk[0] = (byte)'J';
                    chunk[1] = (byte)'U';
                    chunk[2] = (byte)'N';
                    chunk[3] = (byte)'K';
                    chunk[4] = (byte) (cs&255);
                    chunk[5] = (byte) ((cs>>8)&255);
                    chunk[6] = (byte) ((cs>>16)&255);
                    chunk[7] = (byte) ((cs>>24)&255);
                    file.Write(chunk);
                    file.Write(data);




                    cs = 256 + 4;
                    headerl[4] = (byte)((cs) &255);
                    headerl[5] =(byte)((cs>> 8 &255));
                    headerl[6] =(byte)((cs>> 16 &255));
                    headerl[7] =(byte)((cs>> 24 &255));
                    headerl[8] = (byte)'o';
                    headerl[9] =(byte)'d';
                    headerl[10] =(byte)'m';
                    headerl[11] =(byte)'l';

                    file.Write(headerl);

                    chunk[0] = (byte)'d';
                    chunk[1] = (byte)'m';
                    chunk[2] = (byte)'l';
                    chunk[3] = (byte)'h';
                    cs = 0 + 248;
                    chunk[4] = (byte) (cs &255);
                    chunk[5] = (byte) ((cs >> 8)&255);
                    chunk[6] = (byte) ((cs >> 16)&255);
                    chunk[7] = (byte) ((cs >> 24)&255);

                    file.Write(chunk);
                    data = new byte[248];
                    // The first dword of dmlh is the total frame count; the other 244 bytes stay
                    // zero.
                    data[0] = (byte)((frames)&255);
                    data[1] = (byte)((frames >> 8)&255);
                    data[2] = (byte)((frames >> 16)&255);
                    data[3] = (byte)((frames >> 24)&255);

                    file.Write(data);

                    // This JUNK chunk sits outside hdrl and pads the header region out to byte
                    // 8192, where the movi list begins.
                    cs = 3576;
                    data = new byte[cs];
                    chunk[0] = (byte)'J';
                    chunk[1] = (byte)'U';
                    chunk[2] = (byte)'N';
                    chunk[3] = (byte)'K';
                    chunk[4] = (byte) (cs&255);
                    chunk[5] = (byte) ((cs>>8)&255);
                    chunk[6] = (byte) ((cs>>16)&255);
                    chunk[7] = (byte) ((cs>>24)&255);
                    file.Write(chunk);
                    file.Write(data);


                    // The movi payload is the 4-byte type plus, for each frame, an 8-byte 00db
                    // header and framesize bytes.
                    cs = (frames *(framesize+8)) + 4;
                    headerl[4] = (byte)((cs) &255);
                    headerl[5] =(byte)((cs>> 8 &255));
                    headerl[6] =(byte)((cs>> 16 &255));
                    headerl[7] =(byte)((cs>> 24 &255));
                    headerl[8] = (byte)'m';
                    headerl[9] =(byte)'o';
                    headerl[10] =(byte)'v';
                    headerl[11] =(byte)'i';

                    file.Write(headerl);

                    for(int i=0; i < frames; i++){
                        chunk[0] = (byte)'0';
                        chunk[1] = (byte)'0';
                        chunk[2] = (byte)'d';
                        chunk[3] = (byte)'b';

                        chunk[4] = (byte) (framesize &255);
                        chunk[5] = (byte) ((framesize >> 8)&255);
                        chunk[6] = (byte) ((framesize >> 16)&255);
                        chunk[7] = (byte) ((framesize >> 24)&255);

                        file.Write(chunk);
                        // true_bit is a static buffer read after make_true on frame i, so that
                        // call must come right before each write. The sizes above assume true_bit
                        // holds exactly framesize bytes.
                        parent.frames[i].make_true();
                        file.Write(AnimFrame.true_bit);
                    }

                    cs =frames * 16;
                    data = new byte[cs];

                    chunk[0] = (byte)'i';
                    chunk[1] = (byte)'d';
                    chunk[2] = (byte)'x';
                    chunk[3] = (byte)'1';

                    chunk[4] = (byte) (cs &255);
                    chunk[5] = (byte) ((cs >> 8) &255);
                    chunk[6] = (byte) ((cs >> 16)&255);
                    chunk[7] = (byte) ((cs >> 24)&255);

                    file.Write(chunk);

                    for(int i=0; i < frames; i++){
                        // Each 16-byte entry is the id 00db, flags 16 (the key-frame flag), the
                        // offset and the size; chunk is reused for both halves.
                        chunk[0] = (byte)'0';
                        chunk[1] = (byte)'0';
                        chunk[2] = (byte)'d';
                        chunk[3] = (byte)'b';

                        chunk[4] = (byte) (16 &255);
                        chunk[5] = (byte) ((16 >> 8)&255);
                        chunk[6] = (byte) ((16 >> 16)&255);
                        chunk[7] = (byte) ((16 >> 24)&255);
                        file.Write(chunk);
                        // Offsets are measured from the movi type tag, so frame i sits at 4 + i *
                        // (framesize + 8). For example, with framesize 30000, frame 1 is at 30012.
                        cs = 4 + i * (framesize+8) ;
                        chunk[0] = (byte) (cs &255);
                        chunk[1] = (byte) ((cs >> 8)&255);
                        chunk[2] = (byte) ((cs >> 16)&255);
                        chunk[3] = (byte) ((cs >> 24)&255);
                        chunk[4] = (byte) (framesize &255);
                        chunk[5] = (byte) ((framesize >> 8)&255);
                        chunk[6] = (byte) ((framesize >> 16)&255);
                        chunk[7] = (byte) ((framesize >> 24)&255);

                        file.Write(chunk);
                    }
                }
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                    // Only I/O and access errors are caught and turned into false; any other
                    // exception reaches the caller. A partly written file stays on disk.
                    Console.WriteLine("Save AVI file not found error...");
                    Console.WriteLine(e);
                    return false;
            }
            return true;
        }
    }
