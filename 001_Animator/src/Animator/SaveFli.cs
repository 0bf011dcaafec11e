/*
 * Writes the frames as an FLC animation with 8-bit pixels and a fixed 256-colour palette. run
 * writes a 128-byte header, then for each frame a 16-byte frame header, a palette chunk and either
 * a raw copy chunk or a byte-run chunk from encode_rle. Frame 0 is written once more at the end as
 * a loop frame. The header's size field starts at zero and is patched by seeking back once every
 * frame's bytes are summed. setheader, setchunk and setframechunk fill shared buffers that run
 * writes immediately after each call.
 */
namespace Animator;
    using System;
    using System.IO;
    using System.Linq;

    internal class SaveFli{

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

        public SaveFli(MainWindow p, string fn ){
            parent = p;
            width = (short) parent.width;
            height =(short) parent.height;
            outname = fn;
            // speed is milliseconds per frame; for example, 7 fps gives 1000 / 7 = 142.
            fps = parent.fps;
            // A rate of 0 or less is saved as 1 fps, as Player plays it.
            speed = 1000 / Math.Max(fps, 1);
        }

        public bool run (){


            int filesize = 128;
            Console.WriteLine("Speed: " + speed.ToString());

            try {
                using(Stream file = File.Create(outname)){

                    frames = (short) parent.frames.Count();
                    Console.WriteLine("Saving");
                    Console.WriteLine("======");
                    Console.WriteLine("Frames: " + frames + " @ " + fps + " fps");
                    Console.WriteLine("Res: " + width + " x " + height);


                    // setheader reads frames, so it must run after the count above.
                    setheader();
                    file.Write(header, 0, header.Length);

                    // palsize is 772: a four-byte packet header plus 256 RGB triples.
                    int palsize = setpal256();

                    byte[] img = new byte[width * height];
                    int f = 0;
                    byte[] data;
                    // Runs frames + 1 times; on the last pass f returns to 0 and the first frame
                    // is written again, beyond the count stored in the header.
                    for(int k=0; k < (frames + 1); k++){

                        if( k == frames ){
                            f = 0;
                            Console.WriteLine("Ring / Loop Frame (First Frame)");
                        }
                        parent.frames[f].make_eight();
                        int ret = -1;
                        // Frame 0, including its repeat, is always stored raw. Other frames are
                        // RLE encoded into img and fall back to raw when encode_rle returns -1.
                        if(f !=0)
                            ret = encode_rle(AnimFrame.eight_bit, img, (int)width, (int)height);
                        int chunkdatasize =ret;
                        if(ret == -1)
                            chunkdatasize = width * height;
                        // The size covers the 16-byte frame header, the 6-byte palette header plus
                        // palette, and the 6-byte pixel chunk header plus its data.
                        setframechunk(22+chunkdatasize + 6 + palsize);
                        file.Write(framehdr, 0, 16);
                        // pal chunk

                        setchunk(6+palsize,4);
                        file.Write(chunkhdr, 0, chunkhdr.Length);
                        file.Write(pal, 0, palsize);

                        if(f == 0 || ret == -1){
                            Console.WriteLine("Encode CPY : " + (width * height).ToString() + " bytes");
                            setchunk((width * height)+6,16);
                            file.Write(chunkhdr, 0, chunkhdr.Length);
                            file.Write(AnimFrame.eight_bit, 0, chunkdatasize);
                        } else {
                            Console.WriteLine("Encode RLE : " + (width * height).ToString() + " to " + ret.ToString() );
                            setchunk(ret + 6,15);
                            file.Write(chunkhdr, 0, chunkhdr.Length);
                            file.Write(img, 0, ret);
                        }
                        filesize += 16 + 6 + 6 + palsize + chunkdatasize;
                        f++;
                    }

                    // Update the recorded filesize
                    data = new byte[4];
                    data[3] = (byte)((filesize >> 24)&0xff);
                    data[2] = (byte)((filesize >> 16)&0xff);
                    data[1] = (byte)((filesize >> 8)&0xff);
                    data[0] = (byte)((filesize)&0xff);
                    // The seek and write must happen before the using block closes the stream.
                    file.Seek(0, System.IO.SeekOrigin.Begin);
                    file.Write(data, 0,data.Length);
                }

                Console.WriteLine("Done " + frames.ToString() + " frames" );
                Console.WriteLine("Filesize " + filesize.ToString());

            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                Console.WriteLine("Savefli file not found error...");
                Console.WriteLine(e);
                return false;
            }
            return true;
        }

        // RLE encode into FLC type

        int encode_rle(byte[] pix, byte[] outdata, int width, int height){
            // Each row becomes a packet-count byte followed by (count, pixel) pairs, with counts
            // from 1 to 126. The method returns the bytes used, or -1 once output passes
            // width*height - 100. Example: row 5,5,5,7 becomes 2,3,5,1,7. When width*height is 100
            // or less and width is at least 2, the first check already fails.
            int j,len;
            byte pixel,curlen;
            int op, s_op;

            op = 0;/* index into outdata */
            s_op = 0;
            int dp = 0;

            for(j=0; j < height; ++j){
                len = 0;
                s_op = op;
                op++;

                pixel = pix[dp++];
                curlen = 1;

                for(int i=1; i < width; ++i){
                    if((pix[dp] == pixel) && curlen<126){
                        ++curlen;
                    } else {
                        outdata[op] = curlen;
                        outdata[op+1] = pixel;
                        op += 2;
                        ++len;
                        pixel = pix[dp];
                        curlen = 1;
                    }
                    // If we are bigger than RAW then give up
                    if(op > ((width*height) - 100))
                        return -1;
                    dp++;
                }

                if(curlen > 0){
                    outdata[op++]=curlen;
                    outdata[op++]=pixel;
                    ++len;
                }
                // A row with more than 255 packets stores 0 in its count byte, which cannot hold
                // the real count.
                if(len > 0xff){
                    len=0;
                }
                //update lenth in the stream
                outdata[s_op]=(byte)(len);
            }

            return op;
        }

        // 128 byte version
        public void setheader(){
            // Clearing first leaves the size field at bytes 0-3 zero until run patches it.
            // Offsets: 4-5 hold type 0xAF12, 6 the frame count, 8 width, 10 height, 12 depth 8 and
            // 16 speed.
            Array.Fill(header, (byte)0);

            header[0]=0x00;
            // FLI_COPY == 16 i.e 0x0010
            // FLI_COLOR256 == 4

            header[4]= 0x12 ;
            header[5] = 0xaf ;

            header[6] =(byte)(frames & 0xff) ;
            header[7] =(byte)((frames >> 8 )& 0xff) ;

            header[8] =(byte)(width & 0xff) ;
            header[9] =(byte)((width >> 8)&0xff) ;

            header[10] =(byte)(height & 0xff) ;
            header[11] =(byte)((height >> 8)&0xff) ;

            header[12] =(byte)(8);

            header[13] =(byte)(0 );
            header[14] =(byte)0;
            header[15] =(byte)0;

            header[16] =(byte)(speed & 0xff) ;
            header[17] =(byte)((speed>>8) & 0xff) ;
            header[18] =(byte)((speed>>16) & 0xff) ;
            header[19] =(byte)((speed>>24) & 0xff) ;
        }

        public void setchunk(int size,int type){
            // The size includes this 6-byte header; the 2-byte type has a zero high byte.
            chunkhdr[0]= (byte)(size & 0xff);
            chunkhdr[1]= (byte)((size >> 8) & 0xff);
            chunkhdr[2]= (byte)((size >> 16) & 0xff);
            chunkhdr[3]= (byte)((size >> 24) & 0xff);
            chunkhdr[4]= (byte)type;
            chunkhdr[5]= 0x00;
        }

        public void setframechunk( int size ){
             // The frame header carries the total frame size, type 0xF1FA and a chunk count of 2;
             // bytes 8-15 stay cleared.
             Array.Fill(framehdr, (byte)0);
            framehdr[3] = (byte)((size >> 24)&0xff);
            framehdr[2] = (byte)((size >> 16)&0xff);
            framehdr[1] = (byte)((size >> 8)&0xff);
            framehdr[0] = (byte)((size)&0xff);
            framehdr[4] = 0xFA;
            framehdr[5] = 0xf1;
            framehdr[6] = 0x02; // chunks
            framehdr[7] = 00;
        }

        public int setpal256(){
            // One packet skips 0 colours, and its count byte of 0 means all 256. A 3-3-2 cube
            // follows, where index r*32 + g*4 + b has red and green in steps of 36 and blue in
            // steps of 85. Returns 772, the full length of pal.
            int ctr = 0;
            pal[ctr++] = (byte)1;
            pal[ctr++] = 0;
            pal[ctr++] = 0;
            pal[ctr++] = 0;

            for(int r = 0; r < 8; r++){
                for(int g = 0; g < 8; g++){
                    for(int b = 0; b < 4; b++){
                        pal[ctr++] = (byte)(r*36);
                        pal[ctr++] = (byte)(g*36);
                        pal[ctr++] = (byte)(b*85);
                    }
                }
            }

            return ctr;

        }


    }
