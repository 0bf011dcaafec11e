/*
 * Reads an uncompressed 24-bit or MSVC-coded 16-bit AVI video into the MainWindow given to init,
 * one BGRA frame at a time. run walks the RIFF chunks of the header for the frame count, frame
 * rate, codec and size, and stops at the movi list. Only then does it reset the window's frames
 * and thumbnails and decode each video chunk, either by flipping DIB rows or through Msvc. init
 * must be called before run, and I/O errors are printed and turn into false.
 */
using System;
using System.IO;

namespace Animator
{
	public class LoadAvi
	{
		int bmhd_w;
		int bmhd_h;
		int bmhd_d;
		int bmhd_frames;
		int bmhd_fps;
		string fn;
		MainWindow frame;

		public void init(string filename,MainWindow parent)
		{
			fn = filename;
			frame = parent;
		}

		/*
		 *	https://learn.microsoft.com/en-us/windows/win32/directshow/avi-valid-chunk-identifiers
		 *
		 * https://www.fileformat.info/format/riff/egff.htm
		 * 
		 * https://learn.microsoft.com/en-us/windows/win32/api/mmreg/ns-mmreg-bitmapinfoheader?redirectedfrom=MSDN
		 * https://learn.microsoft.com/en-us/windows/win32/api/mmreg/ns-mmreg-bitmapv5header
		 */
		public bool run()
		{
			try {
				Console.WriteLine("Started Avi!");

				if (File.Exists(fn)) {
					using (Stream s = File.OpenRead(fn)) {
						bool done = false;

						// Movie Type
						string movie_type="";
						
						byte[] tag1 = new byte[4];
						int nSz = 0;

						// Passes over the RIFF tag, the file size and the form type, so the first
						// tag read below is the first top-level chunk.
						s.Seek(4 + 4 + 4, SeekOrigin.Current);

						string sss;
						string stream_type = "";

						do {
							s.ReadExactly(tag1);

							sss = ((char)tag1[0]).ToString() + (char)tag1[1] + (char)tag1[2] + (char)tag1[3];

							Console.WriteLine(sss);

							// A list's contents are not skipped: only its size and type are read,
							// so the next pass reads its first child, which is how avih, strh and
							// strf inside hdrl and strl are reached.
							if (sss.Equals("LIST")) {
								byte[] t = new byte[8];

								s.ReadExactly(t);

								nSz = Utils.swp(t[0], t[1], t[2], t[3]);
								string aa = ((char)t[4]).ToString() + (char)t[5] + (char)t[6] + (char)t[7];
								Console.WriteLine("List : " + aa);

								switch (aa) {
									case "movi":
										Console.WriteLine("Movie List!");
										// Stopping here leaves the stream at the first chunk
										// inside movi, where the frame loop below starts reading.
										done = true;
										break;
									case "hdrl":
										Console.WriteLine("Header List");
										break;
									case "strl":
										Console.WriteLine("Stream List");
										break;
									default:
										Console.WriteLine("Unknown List " + aa);
										break;
								}
							} else {
								// General Chunk
								byte[] t = new byte[4];

								s.ReadExactly(t);
								nSz = Utils.swp(t[0], t[1], t[2], t[3]);
								if (nSz < 0 || nSz > s.Length - s.Position) {
									Console.WriteLine("AVI : Chunk size out of range!");
									return false;
								}

								switch (sss) {
									case "avih":
										// Avi Header
										Console.WriteLine("+ Avi Header");

										byte[] data1 = new byte[56];
										s.ReadExactly(data1);

										// Offset 16 of the main AVI header is the total frame
										// count, which bounds the frame loop.
										bmhd_frames = Utils.swp(data1[16], data1[17], data1[18], data1[19]);

										Console.WriteLine("  Frames: " + bmhd_frames.ToString());
										break;
									case "strh":
										Console.WriteLine("+ Stream Header");
										byte[] data3 = new byte[56];
										s.ReadExactly(data3);

										stream_type = ((char)data3[0]).ToString() + (char)data3[1] + (char)data3[2] + (char)data3[3];

										if (stream_type.Equals("vids")) {
											movie_type = ((char)data3[4]).ToString() + (char)data3[5] + (char)data3[6] + (char)data3[7];
											movie_type = movie_type.ToLower();
											Console.WriteLine("  Format: [" + movie_type + "]");

											int scale = Utils.swp(data3[20], data3[21], data3[22], data3[23]);
											int rate = Utils.swp(data3[24], data3[25], data3[26], data3[27]);
											
											// Integer division: a rate of 30000 over a scale of
											// 1001 gives 29.
											bmhd_fps = rate / scale;

											Console.WriteLine("  Rate: " + rate.ToString() + " / " + scale.ToString() + " [" + bmhd_fps.ToString() + "]");
										} else {
											Console.WriteLine("  Ignoring: " + stream_type);
										}
										break;
									case "strf":
										Console.WriteLine("+ Stream Format");
										byte[] bmpData = new byte[nSz];
										s.ReadExactly(bmpData);

										if (stream_type.Equals("vids")) {
											// https://learn.microsoft.com/en-gb/windows/win32/api/mmreg/ns-mmreg-bitmapinfoheader
											// 40 bytes
											if (bmpData.Length < 16) {
												Console.WriteLine("AVI : Stream format too short!");
												return false;
											}
											bmhd_w = Utils.swp(bmpData[4], bmpData[5], bmpData[6], bmpData[7]);
											bmhd_h = Utils.swp(bmpData[8], bmpData[9], bmpData[10], bmpData[11]);
											// Bytes 14-15 of the bitmap header are the bits per
											// pixel, which together with the codec code picks the
											// decoder below.
											bmhd_d = Utils.byte_swap(bmpData[14], bmpData[15]);

											Console.WriteLine("  Size: " + bmhd_w.ToString() + " x " + bmhd_h.ToString() + " x " + bmhd_d.ToString());
											// BGRA
										} else {
											Console.WriteLine("  Ignoring: " + stream_type);
											
										}
										break;
									case "JUNK":
										Console.WriteLine("+ Junk");
										s.Seek(nSz, SeekOrigin.Current);
										break;
									default:
										Console.WriteLine("+ Unknown " + sss + " Size:" + nSz.ToString());
										s.Seek(nSz, SeekOrigin.Current);
										break;
								}
								// A chunk of odd size is followed by a pad byte.
								s.Seek(nSz & 1, SeekOrigin.Current);
							}
							// A zero size also ends the header walk; running off the end of the
							// file without one makes ReadExactly throw, and the catch returns
							// false.
							if (nSz == 0) {
								Console.WriteLine("Panic Exit!");
								done = true;
							}
						} while (!done);

						// -1 means unsupported, 0 is raw DIB ("dib " at 24 bits) and 1 is MSVC at
						// 16 bits; movie_type was lowercased above, so the case used in the file
						// does not matter.
						int compress = -1;
						if (movie_type.Equals("dib ") && bmhd_d == 24) {
							compress = 0;
						}
						if (movie_type.Equals("msvc") && bmhd_d == 16) {
							compress = 1;
						}
						if (compress == -1) {
							Console.WriteLine("Unsupported compression or depth!");
							return false;
						}
						// Computed in long so that a w * h * 4 too large for int is rejected
						// before the buffers below are sized from it.
						if (bmhd_w <= 0 || bmhd_h <= 0 || (long)bmhd_w * bmhd_h * 4 > Array.MaxLength) {
							Console.WriteLine("AVI : Unsupported dimensions!");
							return false;
						}

						// Seek to Movie List data
						byte[] t2 = new byte[8];
						byte[] imgData;

						Msvc m_decode = new Msvc();
						m_decode.direct_init(bmhd_w, bmhd_h);
						// The window is changed only after every header check has passed, so a
						// rejected file leaves the current animation in place.
						frame.width = bmhd_w;
						frame.height = bmhd_h;
						frame.depth = bmhd_d;
						frame.fps = bmhd_fps;

						frame.frames.Clear();
						while (frame.thumb_panel.Children.Count > 0) {
							frame.thumb_panel.Children.RemoveAt(frame.thumb_panel.Children.Count - 1);
						}
						// Both buffers are reused for every frame: rgb receives the MSVC output as
						// packed ints and rgb2 the BGRA bytes handed to add_frame.
						int[] rgb = new int[bmhd_w * bmhd_h];
						byte[] rgb2 = new byte[bmhd_w * bmhd_h * 4];
						imgData = new byte[1];
						for (int j = 0; j < bmhd_frames; j++) {
							s.ReadExactly(t2);
							nSz = Utils.swp(t2[4], t2[5], t2[6], t2[7]);
							if (nSz > s.Length - s.Position) {
								Console.WriteLine("AVI : Frame size out of range!");
								return false;
							}
							// Only video chunks (##db, ##dc) are frames: a list such as "rec " is
							// entered past its type, and other chunks such as audio are passed over.
							string tag = ((char)t2[0]).ToString() + (char)t2[1] + (char)t2[2] + (char)t2[3];
							if (!tag.EndsWith("db") && !tag.EndsWith("dc")) {
								s.Seek(tag.Equals("LIST") ? 4 : nSz + (nSz & 1), SeekOrigin.Current);
								// j is stepped back so that skipped chunks do not count toward
								// bmhd_frames; only video chunks do.
								j--;
								continue;
							}
							if (nSz > 0) {
								// Check imgData is big enough to hold the image
								if (nSz != imgData.Length) {
									// Reallocated only when the size changes, because ReadExactly
									// fills the whole array and must consume exactly nSz bytes.
									imgData = new byte[nSz];
								}
								s.ReadExactly(imgData);
								s.Seek(nSz & 1, SeekOrigin.Current);

								int hh = 0;
								
								switch (compress) {
									case 0: {
											// DIB BI_RGB: each row is padded to a multiple of 4 bytes
											int stride = AnimFrame.true_stride(bmhd_w);
											if (imgData.Length < stride * bmhd_h) {
												Console.WriteLine("AVI : Frame data too short!");
												return false;
											}
											for (int y = 0; y < bmhd_h; y++) {
												// DIB rows are stored bottom-up, so output row 0
												// reads the last stored row; with a height of 100, y
												// = 0 starts at byte 99 * stride.
												int yy = ((bmhd_h - 1) - y) * stride;
												for (int x = 0; x < bmhd_w; x++) {
													rgb2[hh + 0] = imgData[yy + 0];	// Blue
													rgb2[hh + 1] = imgData[yy + 1];	// Green
													rgb2[hh + 2] = imgData[yy + 2];	// Red
													rgb2[hh + 3] = 255;	// Alpha

													yy += 3;
													hh += 4;
												}
											}
											break;
										}
										
									case 1: {
											// MSVC
											m_decode.decode_msvc(imgData, rgb, bmhd_w, bmhd_h);
											// Each packed int is split with its low byte as blue,
											// the next as green and the third as red, and alpha is
											// set opaque.
											foreach (int c in rgb) {
												// BGRA
												rgb2[hh + 0] = (byte)((c & 0x0000FF) >> 0);
												rgb2[hh + 1] = (byte)((c & 0x00FF00) >> 8);
												rgb2[hh + 2] = (byte)((c & 0xFF0000) >> 16);
												rgb2[hh + 3] = 255;
												hh += 4;
											}
                                        	break;
										}
								}

								frame.add_frame(rgb2,bmhd_w,bmhd_h);
							}
						}

						frame.update_screen();

						Console.WriteLine("Finished Loading Avi!");
						return true;
					}
				}
				Console.WriteLine("AVI : File does not exist?!");
				return false;

			} catch (System.IO.IOException e) {
				Console.WriteLine("AVI : Problem loading the file!");
				Console.WriteLine(e);
				return false;
			}
		}
	}
}
