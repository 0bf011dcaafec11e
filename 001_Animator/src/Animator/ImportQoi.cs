/*
 * Decodes a QOI image file into a BGRA byte array with four bytes per pixel, keeping its width and
 * height in public fields. load reads the whole file, checks the four-byte magic and the
 * dimensions, then walks the op stream from byte 14, updating one running colour and writing it
 * into pic. The running colour and the 64-entry table kept by cache_add, which OP_INDEX reads
 * back, are the only state carried from one op to the next.
 */
using System;
using System.IO;

namespace Animator
{
	public class ImportQoi
	{
		public int bmhd_w;
		public int bmhd_h;
		int bmhd_d;
		const string bmhd_type = "Quite Okay Image (QOI)";
		public byte[] pic;

		struct my_rgba
		{
			public byte r;
			public byte g;
			public byte b;
			public byte a;
		}
		
		/// <summary>
		/// Filled by cache_add; every entry starts as all zeros, alpha included, until a pixel
		/// lands in it.
		/// </summary>
		my_rgba[] cache = new my_rgba[64];

		void cache_add(byte r,byte g,byte b,byte a)
		{
			// hash function for index
			int c = (r * 3 + g * 5 + b * 7 + a *11) % 64;
			// A colour whose hash matches an earlier one overwrites it; opaque red (255,0,0,255)
			// gives 765 + 2805 = 3570, and 3570 % 64 puts it in slot 50.
			cache[c].r = r;
			cache[c].g = g;
			cache[c].b = b;
			cache[c].a = a;
		}
	
		public bool load(string fn)
		{
			bool done=false;
			try {
				if (File.Exists(fn)) {

					byte[] data = File.ReadAllBytes(fn);

					int w = Utils.swp(data[7], data[6], data[5], data[4]);
					int h = Utils.swp(data[11], data[10], data[9], data[8]);
					int d = data[12];

					Console.WriteLine("--> File Size {0}", data.Length);
					Console.WriteLine("--> Dimensions  : {0} x {1}", w, h);
					Console.WriteLine("--> Depth  : {0} bit", d * 8);

					my_rgba col;
					int q = 0;

					uint i = 14;
					
					col.r = 0;
					col.g = 0;
					col.b = 0;
					col.a = 255;
					
					// The header bytes are read before this check, so a file shorter than 13 bytes
					// throws above and the catch makes load return false.
					if ((((char)data[0]).ToString() + ((char)data[1]) + ((char)data[2]) + ((char)data[3])) != "qoif") {
						Console.WriteLine("This does not look like a valid QOI file...");
						return false;
					}
					if (w <= 0 || h <= 0) {
						Console.WriteLine("These dimensions do not seem right...");
						return false;
					}

					bmhd_w = w;
					bmhd_h = h;
					bmhd_d = d;
					pic = new byte[bmhd_w * bmhd_h * 4];
					do {
						int run = 0;
						bool match2 = false;

						byte op = data[i++];

						// The two full-colour tags are tested first because their top two bits are
						// 11, which the masked switch below would otherwise read as OP_RUN.
						switch (op) {
							case 0xfe:	// OP_RGB
							{
								col.r = data[i++];
								col.g = data[i++];
								col.b = data[i++];
								match2 = true;
								break;
							}

							case 0xff:	// OP_RGBA
							{
								col.r = data[i++];
								col.g = data[i++];
								col.b = data[i++];
								col.a = data[i++];
								match2 = true;
								break;
							}
						}

						if (!match2) {
							byte oop = op;
							op = (byte)((op & 0b11000000) >> 6);
							// 11000000	== Mask with these bits
							switch (op) {
								case 0:		// OP_INDEX			== 00xxxxxx
								{
									int cac = oop & 0b00111111;		// == Mask with opposite bits
									if (cac >= 0 && cac <= 63) {
										col.r = cache[cac].r;
										col.g = cache[cac].g;
										col.b = cache[cac].b;
										col.a = cache[cac].a;
									}
									break;
								}

								case 1:		// OP_DIFF			== 01xxyyzz
								{
									byte dr = (byte)((oop & 0b00110000) >> 4);
									byte dg = (byte)((oop & 0b00001100) >> 2);
									byte db = (byte)(oop & 0b00000011);
									// The 2-bit fields carry a bias of 2 and wrap in byte
									// arithmetic: a field of 0 gives 0 - 2 = 254, and adding 254
									// to a channel of 10 leaves 8.
									dr -= 2;
									dg -= 2;
									db -= 2;
									col.r += dr;
									col.g += dg;
									col.b += db;
									break;
								}

								case 2:		// OP_LUMA			== 10xxxxxx
								{
									byte luma2 = data[i++];

									int luma = (oop & 0b00111111) - 32;

									int dr = ((luma2 & 0b11110000) >> 4) + luma - 8;
									int db = (luma2 & 0b00001111) + luma - 8;
									int dg = luma;
									col.r += (byte)dr;
									col.g += (byte)dg;
									col.b += (byte)db;
									break;
								}
								case 3:		// OP_RUN			== 11xxxxxx
								{
									// The field stores the length minus one, so the loop below
									// writes run + 1 pixels and skips cache_add; a field of 0
									// leaves run at 0, and that one pixel goes through the else
									// branch instead.
									run = oop & 0x3f;
									break;
								}
								default:
								{
									Console.WriteLine("Unknown tag! {0}", op);
									break;
								}
							}
						}
						if (run > 0) {
							for (int l = 0; l < run + 1; l++) {
								pic[q + 0] = col.b;
								pic[q + 1] = col.g;
								pic[q + 2] = col.r;
								pic[q + 3] = col.a;
								q += 4;
							}
						} else {
							cache_add(col.r, col.g, col.b, col.a);
							pic[q + 0] = col.b;
							pic[q + 1] = col.g;
							pic[q + 2] = col.r;
							pic[q + 3] = col.a;
							q += 4;
						}
					} while ((q < (w * h * 4)) && (i<data.Length));

					done = true;
				}
			} catch (Exception z) {
				Console.WriteLine("Exception {0}",z);
			}
			return done;
		}
	}
}
