/*
 * Loads an FLI or FLC animation into the MainWindow given to init, turning each frame into a BGRA
 * image through a 256-entry palette. run reads the 128-byte header for type, speed and size, then
 * reads each frame's chunks: colour chunks update the red, green and blue tables, and pixel chunks
 * update image. image is a grid of palette indices kept from frame to frame, so delta chunks only
 * change what differs. read_chunk and require bound the reads into the arrays, and a failed check
 * throws IOException, which run catches and prints, ending the load.
 */
using System;
using System.IO;

namespace Animator
{
	public class LoadFli
	{
		string fn;
		MainWindow frame;

		public void init(string filename, MainWindow parent)
		{
			fn = filename;
			frame = parent;
		}

		/// <summary>
		/// size_of_chunk counts the 6-byte chunk header that has already been read, so a size of 10
		/// yields a 4-byte body.
		/// </summary>
		private static byte[] read_chunk(Stream s, int size_of_chunk)
		{
			require(size_of_chunk >= 6 && size_of_chunk - 6 <= s.Length - s.Position);
			byte[] chunk_data = new byte[size_of_chunk - 6];
			s.ReadExactly(chunk_data);
			return chunk_data;
		}

		/// <summary>
		/// Throwing IOException lets run's catch end the load the same way a short read does.
		/// </summary>
		private static void require(bool condition)
		{
			if (!condition) {
				throw new IOException("Malformed FLI/FLC data");
			}
		}

		public void run()
		{
			try {
				if (File.Exists(fn)) {
					using (Stream s = File.OpenRead(fn)) {
						int[] red = new int[256];
						int[] green = new int[256];
						int[] blue = new int[256];
						byte[] h1 = new byte[128];
						s.ReadExactly(h1);

						// Bytes 4-5 hold the type magic, 6-7 the frame count, 8-13 width, height
						// and depth, and 16-17 the speed.
						int id = Utils.byte_swap(h1[4], h1[5]);
						int frame_speed = 0;
						switch (id) {
							case 0xAF11:
								{
									Console.WriteLine("Old FLI file");
									int speed = Utils.byte_swap(h1[16], h1[17]);
									Console.WriteLine("FPS" + speed.ToString());
									// FLI speed is counted in 1/70-second ticks, so 5 ticks gives
									// 70 / 5 = 14 frames per second, and 0 is treated as 1.
									frame_speed = 70 / Math.Max(speed, 1);
									break;
								}
							case 0xAF12:
								{
									Console.WriteLine("New FLC file");
									// Use a 1khz clock; a speed of 0 (no delay) counts as 1 ms
									frame_speed = 1000 / Math.Max(Utils.byte_swap(h1[16], h1[17]), 1);
									break;
								}
							default:
								{
									Console.WriteLine("Unknown FLI/FLC Type" + id.ToString());
									// Unknown types are timed as FLC.
									frame_speed = 1000 / Math.Max(Utils.byte_swap(h1[16], h1[17]), 1);
									break;
								}
						}

						int res_w = Utils.byte_swap(h1[8], h1[9]);
						int res_h = Utils.byte_swap(h1[10], h1[11]);
						int res_d = Utils.byte_swap(h1[12], h1[13]);

						Console.WriteLine("Res: " + res_w.ToString() + " x " + res_h.ToString() + " x " + res_d.ToString());

						if (res_w < 0 || res_h < 0 || (long)res_w * res_h * 4 > Array.MaxLength) {
							Console.WriteLine("FLC : Unsupported dimensions!");
							return;
						}

						// Indices persist across frames and start at 0, so pixels the first frame
						// does not set show palette entry 0.
						int[,] image = new int[res_w, res_h];
						byte[] output = new byte[res_w * res_h * 4];
						int frames = Utils.byte_swap(h1[6], h1[7]);
						Console.WriteLine("Frames: " + frames.ToString() + " @ " + frame_speed.ToString() + " fps");

						frame.width = res_w;
						frame.height = res_h;
						frame.depth = res_d;
						frame.fps = frame_speed;

						byte[] chk = new byte[16];
						bool valid = false;

						byte[] ch = new byte[6];
						byte[] data = new byte[1];

						frame.frames.Clear();
						while (frame.thumb_panel.Children.Count > 0) {
							frame.thumb_panel.Children.RemoveAt(frame.thumb_panel.Children.Count - 1);
						}
						int l;
						int x, y;
						for (int f = 0; f < frames; f++) {
							s.ReadExactly(chk);
							// Only the chunk count at bytes 6-7 of the 16-byte frame header drives
							// the walk below.
							int bytes_this_frame = Utils.byte_swap(chk[4], chk[5]);
							int nchunks = Utils.byte_swap(chk[6], chk[7]);

							// valid is set only by the pixel chunks (12, 15, 16 and 7), so a frame
							// holding only palette or unknown chunks adds no image.
							valid = false;
							for (int chunk = 0; chunk < nchunks; chunk++) {
								s.ReadExactly(ch);
								// Chunk header: a 4-byte size that includes these 6 bytes, then a
								// 2-byte type.
								int size_of_chunk = Utils.swp(ch[0], ch[1], ch[2], ch[3]);
								int chunk_type = Utils.byte_swap(ch[4], ch[5]);
								switch (chunk_type) {
									case 11:
									case 4:
										{
											// Packets of a skip and a count (0 means 256), each then
											// followed by its colours: 6-bit levels in chunk 11, scaled
											// up by 4, and 8-bit ones in chunk 4.
											int shift = chunk_type == 11 ? 2 : 0;
											byte[] cb = new byte[4];
											s.ReadExactly(cb, 0, 2);
											int packets = Utils.byte_swap(cb[0], cb[1]);
											int first = 0;
											for (int packet = 0; packet < packets; packet++) {
												s.ReadExactly(cb, 2, 2);
												// The skip is added to the running index, so a
												// packet of skip 2 and count 3 starting at index 0
												// writes entries 2-4 and leaves the next packet at
												// 5.
												first += cb[2];
												int howmany = cb[3];
												if (howmany == 0) {
													howmany = 256;
												}
												if (howmany < 0) {
													howmany += 256;
												}
												// A count of 0, meaning 256, passes only when first
												// is still 0.
												require(first + howmany <= 256);
												data = new byte[howmany * 3];
												s.ReadExactly(data);
												int q = 0;
												for (int ch_d = 0; ch_d < howmany; ch_d++) {
													int rr = data[q + 0];
													int gg = data[q + 1];
													int bb = data[q + 2];
													q += 3;

													// In chunk 11 a level of 63 becomes 252.
													red[first + ch_d] = ((rr << shift));
													green[first + ch_d] = ((gg << shift));
													blue[first + ch_d] = ((bb << shift));
												}
												first += howmany;
											}
											break;
										}
									case 12:
										{
											data = read_chunk(s, size_of_chunk);
											require(data.Length >= 4);

											// Line-delta chunk: the first changed line and the
											// number of lines, then for each line a packet count
											// and its packets.
											int first_line = Utils.byte_swap(data[0], data[1]);
											int line_count = Utils.byte_swap(data[2], data[3]);
											require(first_line >= 0 && line_count >= 0 && first_line + line_count <= res_h);
											l = 4;

											for (int scan_y = first_line; scan_y < first_line + line_count; scan_y++) {
												x = 0;
												require(l < data.Length);
												int bytes = data[l++];
												if (bytes < 0) {
													bytes += 256;
												}
												for (int i = 0; i < bytes; i++) {
													require(l + 2 <= data.Length);
													int skip = data[l++];

													if (skip < 0) {
														skip += 256;
													}
													x = x + skip;

													// Signed count: positive copies that many index
													// bytes, negative repeats the next byte, so 0xFD
													// gives -3 and three copies of one byte, and 0
													// writes nothing.
													int count = (sbyte)data[l++];
													if (count > 0) {
														require(x + count <= res_w && l + count <= data.Length);
														for (int h = 0; h < count; h++) {
															int pp = data[l++];
															image[x, scan_y] = pp;
															x++;
														}
													} else {
														if (count < 0) {
															count = (0 - count);
															require(x + count <= res_w && l < data.Length);
															int ppp = data[l++];
															for (int h = 0; h < count; h++) {
																image[x, scan_y] = ppp;
																x++;
															}
														}
													}
												}
											}
											valid = true;
											break;
										}
									case 15:
										{
											data = read_chunk(s, size_of_chunk);
											l = 0;
											for (int scan_y = 0; scan_y < res_h; scan_y++) {
												x = 0;
												require(l < data.Length);
												// The per-line packet count is read past; the
												// packets run until the line is full instead.
												int numpackets = data[l++];
												do {
													require(l < data.Length);
													// The sign runs the other way from chunk 12:
													// positive repeats one byte, negative copies that
													// many bytes.
													int bytes = (sbyte)data[l++];
													if (bytes > 0) {
														require(x + bytes <= res_w && l < data.Length);
														int colours = data[l++];
														for (int i = 0; i < bytes; i++) {
															image[x, scan_y] = colours;
															x++;
														}
													} else {
														bytes = (0 - bytes);
														require(x + bytes <= res_w && l + bytes <= data.Length);
														for (int i = 0; i < bytes; i++) {
															int colours = data[l++];
															image[x, scan_y] = colours;
															x++;
														}
													}
												} while (x < res_w);
											}
											valid = true;
											break;
										}
									case 16:
										{
											data = read_chunk(s, size_of_chunk);
											// The whole frame, one index byte per pixel, row by
											// row.
											require(data.Length >= res_w * res_h);
											l = 0;
											for (int scan_y = 0; scan_y < res_h; scan_y++) {
												for (int i = 0; i < res_w; i++) {
													int colours = data[l];
													image[i, scan_y] = colours;
													l++;
												}
											}
											valid = true;
											break;
										}
									case 7:
										{
											// Word delta (FLC): for each changed line, opcode words (a
											// count of lines to skip, or the last pixel of an odd-width
											// line) up to the count of packets. Each packet is a column
											// skip, then a count of words: copied when positive, one
											// word repeated when negative.
											data = read_chunk(s, size_of_chunk);
											require(data.Length >= 2);
											int lines = Utils.byte_swap(data[0], data[1]);
											l = 2;
											int scan_y = 0;
											for (int line = 0; line < lines; line++) {
												int word;
												do {
													require(l + 2 <= data.Length);
													word = Utils.byte_swap(data[l], data[l + 1]);
													l += 2;
													// Top bits 11 mean a negative line skip, so 0xFFFE
													// is -2 and adds 2 to scan_y; 10 sets the last pixel
													// of the line; 00 is the packet count, which ends
													// the loop and stays in word for the packet loop.
													if ((word & 0xC000) == 0xC000) {
														scan_y -= (short)word;
													} else if ((word & 0xC000) == 0x8000) {
														require(scan_y < res_h && res_w > 0);
														image[res_w - 1, scan_y] = word & 0xFF;
													}
												} while ((word & 0xC000) != 0);
												require(scan_y < res_h);
												x = 0;
												for (int packet = 0; packet < word; packet++) {
													require(l + 2 <= data.Length);
													x += data[l++];
													// Word counts are doubled into bytes: +2 copies four
													// index bytes, -2 writes the same two-byte pair
													// twice.
													int words = (sbyte)data[l++];
													if (words >= 0) {
														require(x + words * 2 <= res_w && l + words * 2 <= data.Length);
														for (int i = 0; i < words * 2; i++) {
															image[x, scan_y] = data[l++];
															x++;
														}
													} else {
														words = (0 - words);
														require(x + words * 2 <= res_w && l + 2 <= data.Length);
														for (int i = 0; i < words; i++) {
															image[x, scan_y] = data[l];
															image[x + 1, scan_y] = data[l + 1];
															x += 2;
														}
														l += 2;
													}
												}
												// Each listed line moves scan_y on by one, on top of
												// any skip words before it.
												scan_y++;
											}
											valid = true;
											break;
										}
									case 13:
									case 14:
									default:
										{
											// Only Data Read
											Console.WriteLine(chunk_type.ToString() + ". Unknown Chunk [" + size_of_chunk.ToString() + "]");
											// Chunks with no handler, 13 and 14 among them, are
											// passed over by their body size.
											require(size_of_chunk >= 6 && size_of_chunk - 6 <= s.Length - s.Position);
											s.Seek(size_of_chunk - 6, SeekOrigin.Current);
											break;
										}
								}
							}
							if (valid) {
								y = 0;
								for (int h = 0; h < res_h; h++) {
									for (int w = 0; w < res_w; w++) {

										// Each index is looked up in the palette and written as B,
										// G, R with opaque alpha; output is reused for every
										// frame.
										int index = image[w, h];
										output[y + 0] = (byte)blue[index];
										output[y + 1] = (byte)green[index];
										output[y + 2] = (byte)red[index];
										output[y + 3] = 255;
										y += 4;
									}
								}

								// Save the Image
								frame.add_frame(output, res_w, res_h);
							}
						}
						Console.WriteLine("FLC Loaded!");
					}
					// Runs once, after the file is closed and every frame is added; an IOException
					// skips it.
					frame.update_screen();
				}

			} catch (System.IO.IOException e) {
				Console.WriteLine("FLC : Problem loading the file!");
				Console.WriteLine(e);
			}
		}
	}
}
