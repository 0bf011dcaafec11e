/*
 * Runs the main window of a frame-by-frame animation editor. It keeps a list of AnimFrame pixel
 * buffers, shows the selected frame in a WriteableBitmap, and turns mouse input into pen, spray
 * and flood-fill edits on that frame. Opening, saving and exporting go through the LoadFli,
 * LoadAvi, SaveAvi, SaveFli and ExportCvc helpers, which are handed this window; image import
 * decodes a file and scales it into the current frame. A row of thumbnail images mirrors the
 * frames list, and each thumbnail's name carries its index. Most edits end with make_onion, which
 * copies the current frame, optionally over a grey ghost of the previous frame, into the displayed
 * bitmap. While Playback is set, a Player runs on a background thread, and the mouse, open, new
 * and save handlers return early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Windows.Interop;

namespace Animator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One shared random source supplies the spray tool's scatter offsets for every spray dab.
        /// </summary>
        private static Random r = new Random();
        /// <summary>
        /// These strings are set in the constructor and used only to build the about box and the
        /// window title.
        /// </summary>
        private string prog_name;
        private string prog_author;
        private string prog_version;
        private string prog_url;

        /// <summary>
        /// Bgr32 gives 4 bytes per pixel, and every WritePixels call here passes a frame's data
        /// with a stride of PixelWidth * 4, so frame buffers must use that same layout.
        /// </summary>
        public WriteableBitmap bm;
        /// <summary>
        /// Covers the whole bitmap and must be rebuilt whenever bm is replaced, because WritePixels
        /// uses it as the target area.
        /// </summary>
        private Int32Rect rect;

        /// <summary>
        /// The frame size used for new frames, the onion buffer and import scaling;
        /// validCoordinates and update_screen read AnimFrame's static width and height instead.
        /// </summary>
        public int width;
        public int height;
        public int depth;
        /// <summary>
        /// Shown in the status bar and set from the New dialog.
        /// </summary>
        public int fps;

        /// <summary>
        /// Cleared by edits, imports and rate changes, and set by a successful save, an open, or a
        /// new clip created with option 1; it drives the title asterisk and the "changes will be
        /// lost" prompts.
        /// </summary>
        private bool saved = true;
        /// <summary>
        /// Stays null until a file is opened or saved with Save As, and a null value makes save()
        /// fall back to saveas().
        /// </summary>
        private string? loaded_file;

        private bool onion;
        /// <summary>
        /// Scratch buffer the size of one frame in which make_onion composes the ghosted view; it
        /// is reallocated whenever the frame size can change (constructor, Open, New).
        /// </summary>
        private byte[] odata;

        public enum Tools
        {
            NONE,
            PEN,
            SPRAY,
            FILL
        }

        /// <summary>
        /// The spray tool is active at start-up; NONE is never selected by any handler here.
        /// </summary>
        private Tools current_tool = Tools.SPRAY;
        /// <summary>
        /// Index into both frames and thumb_panel's children; every handler relies on it staying
        /// within 0..frames.Count-1.
        /// </summary>
        private int current_frame;

        public List<AnimFrame> frames = new List<AnimFrame>();

        /// <summary>
        /// fill_area pops until the stack is empty, so it is always empty between fills.
        /// </summary>
        private Stack<Point> fillStack = new Stack<Point>();

        /// <summary>
        /// Set on mouse down and cleared on mouse up or leave, so mouse moves only draw while a
        /// button is held.
        /// </summary>
        private bool down;
        /// <summary>
        /// -1 in both means no previous pen point: the next pen event plots one pixel, and later
        /// events join to it with a line.
        /// </summary>
        private int oldx = -1;
        private int oldy = -1;

        /// <summary>
        /// The last shift settings are kept so shift_again can repeat them without reopening the
        /// dialog.
        /// </summary>
        private int shiftx;
        private int shifty;
        private bool shiftr;

        /// <summary>
        /// Set by play and cleared by stop, enable_ui(true) and Window_Closing.
        /// </summary>
        public bool Playback;
        public bool Playexit;
        private Thread backgroundThread;

        /// <summary>
        /// Always allows the commands; blocking during playback is done inside each handler
        /// instead.
        /// </summary>
        private void CommonCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Opening while the Player thread is running would replace frames under it, so the
            // command is swallowed.
            if (Playback)
            {
                e.Handled = true;
                return;
            }

            bool keepgoing = true;

            // Any unsaved edit triggers a Yes/No prompt, and answering No cancels the open before
            // the dialog is shown.
            if (!saved)
            {
                string msg = "Changes will be lost! Do you really want to continue?";
                MessageBoxResult result = MessageBox.Show(msg, "Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    keepgoing = false;
                }
            }

            if (keepgoing)
            {
                OpenFileDialog dlg = new OpenFileDialog();

                dlg.Filter = "Avi (*.avi)|*.avi|Flick (*.flc;*.fli)|*.flc;*.fli";
                dlg.FilterIndex = 0;
                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() == true)
                {
                    string filename = dlg.FileName;

                    // The loader is chosen by file extension, in any case: the dialog lists
                    // "ANIM.FLC" too.
                    if (filename.EndsWith(".fli", StringComparison.OrdinalIgnoreCase) || filename.EndsWith(".flc", StringComparison.OrdinalIgnoreCase))
                    {
                        // The loader is given this window and works on its frames; the code after
                        // it reads width and height, so the size the loader leaves there sizes the
                        // thumbnail strip and the onion buffer.
                        LoadFli load = new LoadFli();
                        load.init(filename, this);
                        load.run();
                    }

                    if (filename.EndsWith(".avi", StringComparison.OrdinalIgnoreCase))
                    {
                        LoadAvi load = new LoadAvi();
                        load.init(filename, this);
                        load.run();
                    }

                    // A freshly loaded clip counts as saved, and later plain saves go back to this
                    // path.
                    loaded_file = filename;
                    saved = true;

                    // The thumbnail strip is half the frame height plus 20 pixels: for example,
                    // 240 gives 140.
                    scroll_view.Height = (height / 2) + 20;

                    odata = new byte[width * height * 4];

                    update_status();
                    update_title();
                }

            }

        }

        private void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Starting a new clip during playback is refused, as for Open.
            if (Playback)
            {
                e.Handled = true;
                return;
            }

            bool keepgoing = true;

            if (!saved)
            {
                string msg = "Changes will be lost! Do you really want to continue?";
                MessageBoxResult result = MessageBox.Show(msg, "Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    keepgoing = false;
                }
            }

            if (keepgoing)
            {
                // The dialog is modal, and nothing changes unless it reports CreateNew.
                NewWindow wnew = new NewWindow(this);
                wnew.Owner = this;
                wnew.ShowDialog();

                wnew.Top = Top + (Height - wnew.Height) / 2;
                wnew.Left = Left + (Width - wnew.Width) / 2;

                if (wnew.CreateNew)
                {
                    // Old frames and their thumbnails are dropped together, so the thumbnail
                    // indexes start again at 0.
                    frames.Clear();

                    while (thumb_panel.Children.Count > 0)
                    {
                        thumb_panel.Children.RemoveAt(thumb_panel.Children.Count - 1);
                    }

                    // The dialog's size index picks one of four fixed sizes; any other value keeps
                    // the previous width and height.
                    if (wnew.dimensions == 0) { width = 160; height = 100; }
                    if (wnew.dimensions == 1) { width = 320; height = 200; }
                    if (wnew.dimensions == 2) { width = 320; height = 240; }
                    if (wnew.dimensions == 3) { width = 480; height = 360; }

                    scroll_view.Height = (height / 2) + 20;

                    fps = wnew.fps;

                    // A new bitmap and rect are needed because the size may have changed, and
                    // WritePixels needs both to match the frame buffers.
                    bm = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                    rect = new Int32Rect(0, 0, bm.PixelWidth, bm.PixelHeight);

                    odata = new byte[width * height * 4];

                    byte bgr = wnew.bg.R;
                    byte bgg = wnew.bg.G;
                    byte bgb = wnew.bg.B;

                    // An empty frame count gives 0; a clip always keeps at least one frame.
                    for (int i = 0; i < Math.Max(wnew.frames, 1); i++)
                    {
                        // Each frame is filled with the chosen background colour, and its
                        // thumbnail is named "T_" plus its index so thumbClick can recover which
                        // frame was clicked.
                        frames.Add(new AnimFrame(width, height));
                        frames[i].Fill(bgr, bgg, bgb);

                        Image thumb = new Image();
                        thumb.Name = "T_" + i.ToString();
                        thumb.Margin = Margin = new Thickness(5, 0, 5, 0);
                        thumb.MouseDown += new MouseButtonEventHandler(thumbClick);
                        thumb.Source = frames[i].thumb_bm;

                        thumb_panel.Children.Add(thumb);
                    }

                    // Option 1 marks the new clip as saved; option 2 imports one file per frame,
                    // in list order from frame 0, and marks it unsaved; any other value leaves
                    // saved unchanged.
                    int option = wnew.option;

                    switch (option)
                    {
                        case 1:
                            saved = true;
                            break;

                        case 2:
                            saved = false;
                            current_frame = 0;
                            foreach (var filename in wnew.filelist)
                            {
                                import_direct(filename);
                                current_frame += 1;
                            }
                            break;
                    }

                    // Import advanced current_frame, so the selection goes back to the first frame
                    // before display.
                    current_frame = 0;

                    frames[current_frame].thumb_border();
                    bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
                    bimage.Source = bm;

                    // update_screen rebuilds the bitmap from AnimFrame's size, sizes the image
                    // control, and also resets the selection to frame 0.
                    update_screen();
                    update_status();
                    update_title();
                }
            }
        }

        private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBox.Show(prog_name + " by " + prog_author + "\n\n" + prog_version + "\n\n" + prog_url, "About", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // copy_undo reports whether anything was restored, and only then are the view and
            // thumbnail redrawn; the snapshot it restores is taken by make_undo at the start of
            // each stroke.
            if (frames[current_frame].copy_undo(current_frame))
            {
                make_onion();
                frames[current_frame].make_thumb();
                frames[current_frame].thumb_border();
            }
        }

        private void Reset(object sender, RoutedEventArgs e)
        {

        }

        private int advert;

        /// <summary>
        /// Opens one of three fixed web pages chosen by advert; any other value opens nothing.
        /// </summary>
        private void Launch(object sender, RoutedEventArgs e)
        {
            switch (advert)
            {
                case 0:
                    openwebpage("https://cointiply.com/r/REFERRAL_CODE");
                    break;

                case 1:
                    openwebpage("https://www.topcashback.co.uk/ref/quatatra");
                    break;

                case 2:
                    openwebpage("https://www.testerup.com/start/?promotion=&cid=CAMPAIGN_ID");
                    break;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the shell cannot start the URL.
        /// </summary>
        private bool openwebpage(string myurl)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = myurl,           // the URL you want to open
                    UseShellExecute = true       // important: lets Windows choose default browser
                };

                Process.Start(psi);
            } catch
            {
                return false;
            }

            return true;
        }

        private void use_pen(object sender, RoutedEventArgs e)
        {
            current_tool = Tools.PEN;
        }

        private void use_spray(object sender, RoutedEventArgs e)
        {
            current_tool = Tools.SPRAY;
        }

        private void use_fill(object sender, RoutedEventArgs e)
        {
            current_tool = Tools.FILL;
        }

        /// <summary>
        /// Appends a new frame at the end and selects it; because the new index equals the old
        /// Count, its thumbnail name matches without rebuilding the row.
        /// </summary>
        private void add(object sender, RoutedEventArgs e)
        {
            int end = frames.Count;

            frames.Add(new AnimFrame(width, height));

            Image thumb = new Image();
            thumb.Name = "T_" + end.ToString();
            thumb.Margin = Margin = new Thickness(5, 0, 5, 0);
            thumb.MouseDown += new MouseButtonEventHandler(thumbClick);
            thumb.Source = frames[end].thumb_bm;

            thumb_panel.Children.Add(thumb);

            // The old current frame's thumbnail is redrawn before the selection moves, and the new
            // frame then gets the selection border.
            frames[current_frame].make_thumb();
            current_frame = end;
            frames[current_frame].thumb_border();

            make_onion();

            update_status();
        }

        private void delete(object sender, RoutedEventArgs e)
        {
            // The last remaining frame can never be deleted.
            if (frames.Count > 1)
            {
                // All thumbnails are rebuilt, because removing a frame shifts the indexes that the
                // "T_n" names encode.
                while (thumb_panel.Children.Count > 0)
                {
                    thumb_panel.Children.RemoveAt(thumb_panel.Children.Count - 1);
                }

                frames.RemoveAt(current_frame);

                for (int i = 0; i < frames.Count; i++)
                {
                    add_thumb(i);
                    frames[i].make_thumb();
                }

                // Deleting the last frame moves the selection back by one: for example, deleting
                // index 2 of 3 selects index 1.
                if (current_frame > (frames.Count - 1)) { current_frame = frames.Count - 1; }

                frames[current_frame].thumb_border();

                make_onion();

                update_status();
            }
        }

        private void label_colours(object sender, RoutedEventArgs e)
        {
            // The button's name decides whether colour slot 0 (left mouse button) or slot 1 (right
            // mouse button) is edited; the drawing code passes option 0 or 1 to pick the same
            // slot.
            Button? b = sender as Button;

            PalWindow pw = new PalWindow(true, this);
            pw.Owner = this;

            if (b.Name == "lblLeft") { pw.selectedColour = Color.FromRgb(AnimFrame.red[0], AnimFrame.green[0], AnimFrame.blue[0]); }
            if (b.Name == "lblRight") { pw.selectedColour = Color.FromRgb(AnimFrame.red[1], AnimFrame.green[1], AnimFrame.blue[1]); }
            pw.ShowDialog();

            // The swatch and AnimFrame's shared colour change only if the palette dialog was
            // accepted.
            if (pw.accept)
            {
                Color tmp = pw.selectedColour;
                if (b.Name == "lblLeft")
                {
                    lblLeft.Background = new SolidColorBrush(tmp);
                    AnimFrame.use_colour(tmp.R, tmp.G, tmp.B);
                }

                if (b.Name == "lblRight")
                {
                    lblRight.Background = new SolidColorBrush(tmp);
                    AnimFrame.right_colour(tmp.R, tmp.G, tmp.B);
                }
            }

        }

        /// <summary>
        /// current_frame is raised first, so the blank frame lands after the old one and becomes
        /// current: with frames 0..2 and frame 1 current, the new frame is 2 and the old frame 2
        /// becomes 3.
        /// </summary>
        private void insert_after(object sender, RoutedEventArgs e)
        {
            while (thumb_panel.Children.Count > 0)
            {
                thumb_panel.Children.RemoveAt(thumb_panel.Children.Count - 1);
            }

            current_frame += 1;
            frames.Insert(current_frame, new AnimFrame(width, height));

            for (int i = 0; i < frames.Count; i++)
            {
                add_thumb(i);
                frames[i].make_thumb();
            }

            frames[current_frame].thumb_border();
            make_onion();

            update_status();
        }

        /// <summary>
        /// Inserting at the current index pushes the old current frame one place right, so the
        /// selection stays on the new blank frame.
        /// </summary>
        private void insert_before(object sender, RoutedEventArgs e)
        {
            while (thumb_panel.Children.Count > 0)
            {
                thumb_panel.Children.RemoveAt(thumb_panel.Children.Count - 1);
            }

            frames.Insert(current_frame, new AnimFrame(width, height));

            for (int i = 0; i < frames.Count; i++)
            {
                add_thumb(i);
                frames[i].make_thumb();
            }

            frames[current_frame].thumb_border();
            make_onion();

            update_status();
        }

        private void copy_from_previous(object sender, RoutedEventArgs e)
        {
            // Frame 0 has no previous frame, so nothing is copied there; otherwise the whole pixel
            // buffer is overwritten.
            if ((current_frame - 1) >= 0)
            {
                int block = frames[current_frame].data.Length;

                Array.Copy(frames[current_frame - 1].data, frames[current_frame].data, block);

                make_onion();
                frames[current_frame].make_thumb();
                frames[current_frame].thumb_border();
            }
        }

        /// <summary>
        /// Option 0 copies to every frame, 1 to all following frames, and 2 to the next cw.count
        /// frames; any other value copies nothing.
        /// </summary>
        private void copy_to_many(object sender, RoutedEventArgs e)
        {
            CopyWindow cw = new CopyWindow(this);
            cw.Owner = this;
            cw.ShowDialog();

            switch (cw.option)
            {
                case 0:
                    copy_to_all();
                    break;

                case 1:
                    copy_to_following(-1);
                    break;

                case 2:
                    copy_to_following(cw.count);
                    break;
            }
        }

        private void copy_to_all()
        {
            // The current frame is snapshotted first, so the copy source does not change while
            // other frames are overwritten.
            byte[] tmp = new byte[frames[current_frame].data.Length];

            Array.Copy(frames[current_frame].data, tmp, tmp.Length);

            for (int i = 0; i < frames.Count; i++)
            {
                Array.Copy(tmp, frames[i].data, tmp.Length);
                frames[i].make_thumb();
            }

            frames[current_frame].thumb_border();
            make_onion();
        }

        private void copy_to_following(int no)
        {
            byte[] tmp = new byte[frames[current_frame].data.Length];

            // -1 means "to the end"; larger counts are capped at frames.Count, and indexes past
            // the last frame are skipped below.
            if (no == -1) { no = frames.Count; }
            if (no > frames.Count) { no = frames.Count; }

            Console.WriteLine("Copying to {0} frames", no);

            Array.Copy(frames[current_frame].data, tmp, tmp.Length);

            // Example: with 5 frames, frame 2 current and a count of 10, no becomes 5, i runs from
            // 1 to 5, and only frames 3 and 4 are written.
            for (int i = 1; i < no + 1; i++)
            {
                int idx = current_frame + i;
                if (idx < frames.Count)
                {
                    Array.Copy(tmp, frames[idx].data, tmp.Length);
                    frames[idx].make_thumb();
                }
            }

            frames[current_frame].thumb_border();
            make_onion();
        }

        /// <summary>
        /// Checks against AnimFrame's static size, so a point is valid only when 0 &lt;= x &lt;
        /// width and 0 &lt;= y &lt; height.
        /// </summary>
        public bool validCoordinates(int x, int y)
        {
            bool result = true;

            if (x >= AnimFrame.width) result = false;
            if (x < 0) result = false;
            if (y >= AnimFrame.height) result = false;
            if (y < 0) result = false;

            return result;
        }

        /// <summary>
        /// Flood fill uses an explicit stack rather than recursion, so large areas cannot exhaust
        /// the call stack. Each filled pixel pushes its four neighbours, so the fill spreads across
        /// edges and never diagonally. Filling with the colour already there changes nothing, and
        /// would never end, as every pixel filled would still match.
        /// </summary>
        public void fill_area(int fx, int fy, Color oldcolor, Color newcolor)
        {
            if (oldcolor == newcolor)
            {
                return;
            }

            // The seed point is pushed even if it falls outside the frame; the bounds check at pop
            // time discards it.
            fillStack.Push(new Point(fx, fy));
            while (fillStack.Count > 0)
            {
                Point p = fillStack.Pop();

                // flood fill
                int ix = (int) p.X;
                int iy = (int) p.Y;

                // Neighbours are pushed without checks, so points beyond the edge are rejected
                // here when popped.
                if (validCoordinates(ix,iy))
                {
                    // Only exact colour matches are filled; there is no tolerance, so a neighbour
                    // differing by one level stops the fill.
                    if (frames[current_frame].getRGB(ix,iy) == oldcolor)
                    {
                        frames[current_frame].setRGB(ix, iy, newcolor);

                        fillStack.Push(new Point(ix + 1, iy)); // right
                        fillStack.Push(new Point(ix - 1, iy)); // left
                        fillStack.Push(new Point(ix, iy + 1)); // down
                        fillStack.Push(new Point(ix, iy - 1)); // up
                    }
                }              
            }
        }

        private void move_left(object sender, RoutedEventArgs e)
        {
            move_frame(-1);
        }

        private void move_right(object sender, RoutedEventArgs e)
        {
            move_frame(1);
        }

        /// <summary>
        /// Moves the current frame one place by swapping its pixels with the neighbour's and moving
        /// the selection with them. At either end (for example dir -1 on frame 0) nothing changes
        /// and false is returned.
        /// </summary>
        private bool move_frame(int dir)
        {
            bool result = false;

            int idx = current_frame + dir;

            if (idx >= 0 && idx < frames.Count)
            {
                // tmp holds the neighbour's pixels while they are overwritten by the current
                // frame's pixels.
                byte[] tmp = new byte[width * height * 4];
                int block = frames[idx].data.Length;

                Array.Copy(frames[idx].data, tmp, block);
                Array.Copy(frames[current_frame].data, frames[idx].data, block);
                Array.Copy(tmp, frames[current_frame].data, block);

                frames[current_frame].make_thumb();
                frames[idx].make_thumb();
                frames[current_frame].make_thumb();

                current_frame = idx;

                make_onion();
                frames[current_frame].thumb_border();

                result = true;
            }
            else
            {
                Console.WriteLine("Cannot move frame");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// The picture is drawn into the current frame; pixels outside the area it covers keep
        /// their old content.
        /// </summary>
        private void import_image(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter = "Jpeg (*.jpeg;*.jpg)|*.jpeg;*.jpg|PNG (*.png)|*.png|QOI (*.qoi)|*.qoi|All files (*.*)|*.*";
            dlg.FilterIndex = 0;
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() == true)
            {
                string filename = dlg.FileName;
                import_direct(filename);

                frames[current_frame].thumb_border();

                saved = false;
                update_title();
            }
        }

        /// <summary>
        /// .qoi files are read by ImportQoi; everything else goes through the WPF decoder. A decode
        /// exception is logged and returns false instead of propagating.
        /// </summary>
        private bool import_direct(string myfile)
        {
            bool ok = true;

            Console.WriteLine("Importing: \t{0}", myfile);

            if (myfile.EndsWith(".qoi", StringComparison.OrdinalIgnoreCase))
            {
                ok = loadQoi(myfile);
                Console.WriteLine("Imported QOI: {0}", ok);
            }
            else
            {
                try
                {
                    // resize_img reads 4 bytes a pixel, so grey, palette and 24-bit images are
                    // converted first.
                    BitmapImage bi = new BitmapImage(new Uri(myfile));
                    WriteableBitmap wtmp = new WriteableBitmap(new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0));

                    if (bi != null)
                    {
                        resize_img(wtmp, myfile);
                    }
                    else
                    {
                        ok = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception {0}", ex);
                    ok = false;
                }
            }

            return ok;
        }

        /// <summary>
        /// Returns false when ImportQoi cannot read the file. Otherwise iq.pic is treated as rows
        /// of bmhd_w * 4 bytes and wrapped in a Bgr32 bitmap, so resize_img can handle it like any
        /// other image.
        /// </summary>
        private bool loadQoi(string myfile)
        {
            ImportQoi iq = new ImportQoi();

            if (iq.load(myfile))
            {
                // first, pass this into 32bpp bitmap...
                WriteableBitmap tmp = new WriteableBitmap(iq.bmhd_w, iq.bmhd_h, 96, 96, PixelFormats.Bgr32, null);
                Int32Rect rect = new Int32Rect(0, 0, iq.bmhd_w, iq.bmhd_h);

                tmp.WritePixels(rect, iq.pic, iq.bmhd_w * 4, 0);
                resize_img(tmp, myfile);
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads bytes 0, 1 and 2 of each source pixel as blue, green and red and ignores the
        /// fourth byte, so the source must have 4 bytes per pixel. A picture larger than the frame
        /// in either direction is scaled down; otherwise it is copied 1:1.
        /// </summary>
        private void resize_img(WriteableBitmap tmp, string name)
        {
            int sx = tmp.PixelWidth;
            int sy = tmp.PixelHeight;

            bool changed = false;
            if (sx > width) { changed = true; }
            if (sy > height) { changed = true; }

            // scan into a buffer array...

            int px_size = tmp.Format.BitsPerPixel / 8;
            int px_stride = sx * px_size;
            int total = px_stride * sy;

            // The whole source is copied into a managed array so pixels can be read by byte
            // offset.
            byte[] pdata = new byte[total];

            tmp.CopyPixels(pdata, px_stride, 0);

            if (changed)
            {
                Console.WriteLine(" -- {0} x {1}", sx, sy);
                // The scale factor is the larger of the two ratios, so the picture fits and the
                // aspect ratio is kept. For example, 800x400 into 320x240 gives dx=2.5 and dy≈1.67.
                // Since dx>dy, dy becomes 2.5, giving nx=320 and ny=160.
                float dx = (((float)sx) / ((float)width));
                float dy = (((float)sy) / ((float)height));

              
                if (dx > dy)
                {
                    dy = dx;
                }

                if (dy > dx)
                {
                    dx = dy;
                }

                Console.WriteLine(" -- {0} x {1}", dx,dy);

                // Continuing the 800x400 example: nx = 800 / 2.5 = 320 and ny = 400 / 2.5 = 160.
                int nx = (int)(sx / dx);
                int ny = (int)(sy / dy);

                float fx = 0;
                float fy = 0;

                int sidx = 0;
                int sidy = 0;

                // The scaled picture is centred: in that example sidy = (240 - 160) >> 1 = 40 and
                // sidx stays 0.
                if (ny < height)
                {
                    sidy = (height - ny) >> 1;
                }

                if (nx < width)
                {
                    sidx = (width - nx) >> 1;
                }

                // Nearest-neighbour sampling: fx and fy step through the source by the scale
                // factor, and fx restarts at 0 on each row.
                for (int y = 0; y < ny; y++)
                {
                    fx = 0;
                    for (int x = 0; x < nx; x++)
                    {
                        // Float steps can round past the last source pixel, so samples outside the
                        // source are skipped instead of being read.
                        if (fx < sx && fy < sy)
                        {
                            int ix = (int)fx;
                            int iy = (int)fy;
                            int ofs = (iy * sx * px_size) + (ix * px_size);

                            byte b = pdata[ofs + 0];
                            byte g = pdata[ofs + 1];
                            byte r = pdata[ofs + 2];

                            // Destination pixels are clipped to the frame, so a rounding overshoot
                            // cannot write outside it.
                            if (sidx + x < width && sidy + y < height)
                            {
                                frames[current_frame].SetPixel(sidx+x, sidy+y, r, g, b);
                            }
                        }

                        fx = fx + dx;
                    }

                    fy = fy + dy;
                }
            }
            else
            {
                int sidx = 0;
                int sidy = 0;

                // A picture no larger than the frame is copied 1:1 and centred. For example,
                // 200x100 into 320x240 gives sidx=60 and sidy=70.
                if (sy < height)
                {
                    sidy = (height - sy) >> 1;
                }

                if (sx < width)
                {
                    sidx = (width - sx) >> 1;
                }

                for (int y = 0; y < sy; y++)
                {
                    for (int x = 0; x < sx; x++)
                    {
                        int ix2 = (y * sx * px_size) + (x * px_size);

                        byte b = pdata[ix2 + 0];
                        byte g = pdata[ix2 + 1];
                        byte r = pdata[ix2 + 2];

                        if (sidx+x < width && sidy+y < height)
                        {
                            frames[current_frame].SetPixel( sidx+x, sidy+y, r, g, b);
                        }
                    }
                }

            }

            // The thumbnail and the displayed view are refreshed once, after all pixels are
            // written.
            frames[current_frame].make_thumb();
            make_onion();
        }

        /// <summary>
        /// Appends a frame of w by h and copies src into it byte for byte, so src must be no longer
        /// than that frame's data. The selection is not changed, and the thumbnail is named after
        /// the new last index.
        /// </summary>
        public void add_frame(byte[] src, int w, int h)
        {
            frames.Add(new AnimFrame(w,h));

            int idx = frames.Count - 1;

            for (int i = 0; i < src.Length; i++)
            {
                frames[idx].data[i] = src[i];
            }

            int end = idx;

            Image thumb = new Image();
            thumb.Name = "T_" + end.ToString();
            thumb.Margin = Margin = new Thickness(5, 0, 5, 0);
            thumb.MouseDown += new MouseButtonEventHandler(thumbClick);
            thumb.Source = frames[end].thumb_bm;

            thumb_panel.Children.Add(thumb);

            frames[idx].make_thumb();
        }

        public void image_MouseDown(object sender, MouseEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }

            
            // A snapshot is taken before any tool changes pixels, so one undo reverts a whole
            // stroke.
            frames[current_frame].make_undo(current_frame);

            int option = 0;
            // The right button selects colour option 1 and the left button option 0, matching the
            // two colour swatches.
            if (e.RightButton == MouseButtonState.Pressed) { option = 1; }

            down = true;
            Point tmp = e.GetPosition(bimage);
            
            switch (current_tool)
            {
                case Tools.PEN:
                    // The first point of a stroke is a single pixel; after that each event draws a
                    // line from the last point so fast moves leave no gaps.
                    if (oldx == -1 && oldy == -1)
                    {
                        frames[current_frame].SetPixel((int)tmp.X, (int)tmp.Y, option);
                        oldx = (int)tmp.X;
                        oldy = (int)tmp.Y;
                    }
                    else
                    {
                        frames[current_frame].DrawLine(oldx, oldy, (int)tmp.X, (int)tmp.Y, option);
                        oldx = (int)tmp.X;
                        oldy = (int)tmp.Y;
                    }

                    saved = false;
                    update_title();

                    break;

                case Tools.SPRAY:

                    // Each dab places 10 pixels at offsets from -5 to 4 in x and y, because
                    // r.Next(10) returns 0 to 9.
                    int z = 5;
                    for (int i = 0; i < 10; i++)
                    {
                        int dx = r.Next(10) - z;
                        int dy = r.Next(10) - z;

                        frames[current_frame].SetPixel((int)tmp.X + dx, (int)tmp.Y + dy, option);
                    }
                    saved = false;
                    update_title();
                    break;

                case Tools.FILL:
                    int fx = (int)tmp.X;
                    int fy = (int)tmp.Y;

                    // The colour under the click is the one the fill replaces; clicking with the
                    // same colour changes nothing.
                    Color old = frames[current_frame].getRGB(fx,fy);
                    Color newc = AnimFrame.currentRGB(option);

                    fill_area(fx,fy,old,newc);

                    saved = false;
                    update_title();

                    break;


            }
            // The display is refreshed after every tool, whether or not onion skin is on.
            make_onion();
        }

        public void image_MouseUp(object sender, MouseEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }


            // The thumbnail is rebuilt only when a stroke was in progress, and the pen chain is
            // reset so the next stroke does not join this one.
            if (down)
            {
                frames[current_frame].make_thumb();
                frames[current_frame].thumb_border();
                oldx = -1;
                oldy = -1;
            }

            down = false;

        }

        public void image_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }


            // When the pointer leaves mid-stroke, the pen draws one last segment to the exit
            // point, and the stroke then ends, because down is cleared.
            Point tmp = e.GetPosition(bimage);

            if (down)
            {
                int option = 0;
                if (e.RightButton == MouseButtonState.Pressed) { option = 1; }

                if (current_tool == Tools.PEN)
                {
                    if (oldx == -1 && oldy == -1)
                    {
                        frames[current_frame].SetPixel((int)tmp.X, (int)tmp.Y, option);
                        oldx = (int)tmp.X;
                        oldy = (int)tmp.Y;
                    }
                    else
                    {
                        frames[current_frame].DrawLine(oldx, oldy, (int)tmp.X, (int)tmp.Y, option);
                        oldx = (int)tmp.X;
                        oldy = (int)tmp.Y;
                    }
                }
            }

            oldx = -1;
            oldy = -1;

            down = false;

            make_onion();
        }

        public void image_MouseMove(object sender, MouseEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }


            Point tmp = e.GetPosition(bimage);

            if (down)
            {
                int option = 0;
                if (e.RightButton == MouseButtonState.Pressed) { option = 1; }

                // Fill is missing here, so it acts only on the click in image_MouseDown and not
                // while dragging.
                switch (current_tool)
                {
                    case Tools.PEN:
                        if (oldx == -1 && oldy == -1)
                        {
                            frames[current_frame].SetPixel((int)tmp.X, (int)tmp.Y, option);
                            oldx = (int)tmp.X;
                            oldy = (int)tmp.Y;
                        }
                        else
                        {
                            frames[current_frame].DrawLine(oldx, oldy, (int)tmp.X, (int)tmp.Y, option);
                            oldx = (int)tmp.X;
                            oldy = (int)tmp.Y;
                        }
                        break;

                    case Tools.SPRAY:

                        int z = 5;
                        for (int i = 0; i < 10; i++)
                        {
                            int dx = r.Next(10) - z;
                            int dy = r.Next(10) - z;

                            frames[current_frame].SetPixel((int)tmp.X + dx, (int)tmp.Y + dy, option);
                        }
                        break;
                }

                make_onion();

            }

        }

        public void set_onion(object sender, RoutedEventArgs e)
        {
            // The view is redrawn at once, so toggling shows or hides the ghost without any
            // further edit.
            if (onion) { onion = false; } else { onion = true; }
            make_onion();
        }

        /// <summary>
        /// Writes the current frame to the display. With onion skin on and a previous frame
        /// present, it first draws that frame as a light grey ghost and then lays the current frame
        /// over it.
        /// </summary>
        public void make_onion()
        {
            // fast copy
            if (onion == false)
            {
                bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
                return;
            }

            if (current_frame - 1 >= 0)
            {
                for (int i = 0; i < odata.Length; i += 4)
                {
                    int b = frames[current_frame - 1].data[i + 0];
                    int g = frames[current_frame - 1].data[i + 1];
                    int r = frames[current_frame - 1].data[i + 2];

                    // Zero channels are lifted to 32 before multiplying by 4, so black in the
                    // previous frame shows as mid grey: 0 becomes 32 and then 128, 40 becomes 160,
                    // and anything from 64 up clamps to 255.
                    if (r == 0) { r = 32; }
                    if (g == 0) { g = 32; }
                    if (b == 0) { b = 32; }

                    r = r << 2;
                    r = Math.Clamp(r, 0, 255);
                    g = g << 2;
                    g = Math.Clamp(g, 0, 255);
                    b = b << 2;
                    b = Math.Clamp(b, 0, 255);

                    // Averaging the three channels and writing the average to all of them turns
                    // the ghost grey.
                    int avg = (r + g + b) / 3;

                    odata[i + 0] = (byte)avg;
                    odata[i + 1] = (byte)avg;
                    odata[i + 2] = (byte)avg;
                    odata[i + 3] = 255;
                }

                for (int i = 0; i < odata.Length; i += 4)
                {
                    byte b = frames[current_frame].data[i + 0];
                    byte g = frames[current_frame].data[i + 1];
                    byte r = frames[current_frame].data[i + 2];

                    // Pure white pixels in the current frame count as empty and let the ghost show
                    // through; any other colour replaces it.
                    if (r != 255 || g != 255 || b != 255)
                    {
                        odata[i + 0] = frames[current_frame].data[i + 0];
                        odata[i + 1] = frames[current_frame].data[i + 1];
                        odata[i + 2] = frames[current_frame].data[i + 2];
                        odata[i + 3] = 255;
                    }
                }

                bm.WritePixels(rect, odata, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            }
            else
            {
                // Frame 0 has no previous frame, so with onion skin on it is shown plain.
                bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            }
        }

        public void thumbClick(object sender, MouseEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }

            Image? i = sender as Image;

            if (i != null)
            {
                int idx = 0;
                // The index comes from the thumbnail's name: "T_3" splits into "T" and "3" and
                // gives 3. Clicking the frame that is already current does nothing.
                if (int.TryParse(i.Name.Split("_")[1], out idx))
                {
                    if (idx != current_frame)
                    {
                        frames[current_frame].make_thumb();
                        current_frame = idx;
                        make_onion();
                        frames[current_frame].thumb_border();
                        update_status();
                    }
                }
            }
            else
            {
                MessageBox.Show("Not sure what you have clicked on...", "About", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Rebuilds the display bitmap and rect from AnimFrame's static size, sizes the image
        /// control to match, and always resets the selection to frame 0.
        /// </summary>
        public void update_screen()
        {
            int w = AnimFrame.width;
            int h = AnimFrame.height;

            rect = new Int32Rect(0, 0, w, h);

            current_frame = 0;
            bm = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            bimage.Width = w;
            bimage.Height = h;
            bimage.Source = bm;

            frames[current_frame].thumb_border();
        }

        /// <summary>
        /// Names the thumbnail "T_" plus its index, which thumbClick parses, so callers must add
        /// thumbnails in frame order.
        /// </summary>
        public void add_thumb(int no)
        {
            Image thumb = new Image();
            thumb.Name = "T_" + no.ToString();
            thumb.Margin = Margin = new Thickness(5, 0, 5, 0);
            thumb.MouseDown += new MouseButtonEventHandler(thumbClick);
            thumb.Source = frames[no].thumb_bm;

            thumb_panel.Children.Add(thumb);
        }

        public void Save_Executed(object sender, RoutedEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }

            save();
        }

        public void SaveAs_Executed(object sender, RoutedEventArgs e)
        {
            if (Playback)
            {
                e.Handled = true;
                return;
            }

            saveas();
        }

        private void save()
        {
            // Without a file name, Save behaves as Save As.
            if (loaded_file == null)
            {
                saveas();
                return;
            }

            SaveAvi sa = new SaveAvi(this, loaded_file);
            // The success of the write becomes the saved flag, so a failed write leaves the clip
            // marked unsaved.
            saved = sa.run();
            if (!saved) { cannot_write(loaded_file); }
            update_title();
        }

        /// <summary>
        /// loaded_file and saved change only after a successful write; a cancelled dialog or a
        /// failed write leaves them as they were.
        /// </summary>
        private void saveas()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = ".avi";
            sfd.Filter = "AVI (.avi)|*.avi";

            if (sfd.ShowDialog() == true)
            {
                SaveAvi sa = new SaveAvi(this, sfd.FileName);
                if (sa.run())
                {
                    loaded_file = sfd.FileName;
                    saved = true;
                    update_title();
                }
                else
                {
                    cannot_write(sfd.FileName);
                }
            }
        }

        private void cannot_write(string filename)
        {
            MessageBox.Show("Could not write " + filename, "Save", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Exports write a copy and do not change loaded_file or the saved flag.
        /// </summary>
        public void export_fli(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = ".fli";
            sfd.Filter = "Flick (.fli)|*.fli";

            if (sfd.ShowDialog() == true)
            {
                SaveFli sf = new SaveFli(this, sfd.FileName);
                if (!sf.run()) { cannot_write(sfd.FileName); }
            }
        }

        public void export_cybiko(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = ".cvc";
            sfd.Filter = "Cybiko (.cvc)|*.cvc";

            if (sfd.ShowDialog() == true)
            {
                ExportCvc ec = new ExportCvc(this, sfd.FileName);
                if (!ec.run()) { cannot_write(sfd.FileName); }
            }
        }

        public void export_avi(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = ".avi";
            sfd.Filter = "AVI (.avi)|*.avi";

            if (sfd.ShowDialog() == true)
            {
                SaveAvi sa = new SaveAvi(this, sfd.FileName);
                if (!sa.run()) { cannot_write(sfd.FileName); }
            }
        }

        public void blend(object sender, RoutedEventArgs e)
        {
            // Blending needs a frame on both sides, so the first and last frames are left
            // unchanged.
            if (current_frame - 1 < 0 || current_frame + 1 >= frames.Count)
            {
                return;
            }

            // Each byte becomes the average of the two neighbours' bytes: for example, 200 and 100
            // give 150. No undo snapshot is taken first.
            for (int i = 0; i < frames[current_frame].data.Length; i++)
            {
                int avg = (frames[current_frame - 1].data[i] + frames[current_frame + 1].data[i]) / 2;

                avg = Math.Abs(avg);

                frames[current_frame].data[i] = (byte)avg;
            }

            // The frame is written to the display directly rather than through make_onion, so no
            // ghost is drawn until the next redraw.
            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            frames[current_frame].make_thumb();
            frames[current_frame].thumb_border();
        }

        public void flip(object sender, RoutedEventArgs e)
        {
            frames[current_frame].flip();

            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            frames[current_frame].make_thumb();
            frames[current_frame].thumb_border();
        }

        public void mirror(object sender, RoutedEventArgs e)
        {
            frames[current_frame].mirror();

            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            frames[current_frame].make_thumb();
            frames[current_frame].thumb_border();
        }

        /// <summary>
        /// Setting every byte to 255 makes the frame white, which make_onion treats as see-through.
        /// </summary>
        public void clear_frame(object sender, RoutedEventArgs e)
        {
            Array.Fill(frames[current_frame].data, (byte)255);

            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            frames[current_frame].make_thumb();
            frames[current_frame].thumb_border();
        }

        public void shift(object sender, RoutedEventArgs e)
        {
            ShiftWindow sw = new ShiftWindow(this);
            sw.Owner = this;
            sw.ShowDialog();

            // A zero offset in both directions does nothing and keeps the previous shift settings
            // for shift_again.
            if (sw.X != 0 || sw.Y != 0)
            {
                shiftx = sw.X;
                shifty = sw.Y;
                shiftr = sw.Rotate;
                shift_now();
            }
        }

        public void shift_again(object sender, RoutedEventArgs e)
        {
            if (shiftx != 0 || shifty != 0)
            { 
                shift_now(); 
            }
        }

        private void shift_now()
        {
            // The shift itself is done by AnimFrame, which is passed white as its colour argument.
            frames[current_frame].shift(shiftx, shifty, shiftr, Color.FromRgb(255,255,255));
            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);

            frames[current_frame].make_thumb();
            frames[current_frame].thumb_border();
        }

        public void debug(object sender, RoutedEventArgs e)
        {
            DebugWindow dw = new DebugWindow(this);
            dw.Owner = this;

            dw.Top = Top + (Height - dw.Height) / 2;
            dw.Left = Left + (Width - dw.Width) / 2;

            dw.ShowDialog();

        }
        public void update_status()
        {
            // Frames are shown from 1: current_frame 2 of 10 at 5 fps reads "Frame 3 of 10 @ 5
            // fps".
            statusBar.Text = "Frame " + (current_frame + 1).ToString() + " of " + frames.Count.ToString() + " @ " + fps.ToString() + " fps";
        }

        public void update_title()
        {
            string ast = "";

            // An asterisk before the title marks unsaved changes; with no file loaded, the name,
            // version, author and address are shown instead of a path.
            if (!saved) { ast = "*"; }

            if (loaded_file != null)
            {
                Title = ast + loaded_file + " - " + prog_name;
            }
            else
            {
                Title = ast + prog_name + " " + prog_version + " by " + prog_author + " (" + prog_url + ")";
            }
        }

        public void set_rate(object sender, RoutedEventArgs e)
        {
            RateWindow rate = new RateWindow(this);
            rate.Owner = this;
            rate.ShowDialog();

            // The clip is marked unsaved as soon as the rate dialog closes, whatever was chosen in
            // it.
            saved = false;

            update_status();
            update_title();
        }

        public void enable_ui(bool action)
        {
            var prefixes = new[] { "F", "E", "R", "I" };
            foreach (var p in prefixes)
            {
                for (int i = 0; i < 19; i++)
                {
                    var mi = FindName(p + i) as MenuItem;
                    if (mi != null) { mi.IsEnabled = action; } 
                }
            }

            var prefixes2 = new[] { "B" };
            foreach (var p in prefixes2)
            {
                for (int i = 0; i < 19; i++)
                {
                    var mi = FindName(p + i) as Button;
                    if (mi != null) { mi.IsEnabled = action; }
                }
            }

            if (action) { Playback = false; }
        }

        public void play(object sender, RoutedEventArgs e)
        {
            // A second press while playing is ignored, so only one Player thread runs at a time.
            if (!Playback)
            {
                enable_ui(false);

                Playback = true;
                Player pc = new Player(this);

                backgroundThread = new Thread(new ThreadStart(pc.run));
                // As a background thread, the player does not keep the process alive once the
                // window closes.
                backgroundThread.IsBackground = true;
                backgroundThread.Start();
            }
        }

        public void stop(object sender, RoutedEventArgs e)
        {
            // Clearing the flag and re-enabling the controls returns the editor to normal, and
            // make_onion shows the current frame again.
            Playback = false;
            enable_ui(true);
            make_onion();
        }

        public void exit_prog(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public MainWindow()
        {
            prog_name = "Animator";
            prog_author = "quatatra";
            prog_version = "v0.2b (05/05/2026)";
            prog_url = "https://quatatra.example";

            // The bitmap is created before InitializeComponent, and the default clip is one
            // 320x240 frame at 5 fps.
            bm = new WriteableBitmap(320,240, 96, 96, PixelFormats.Bgr32, null);
            width = 320;
            height = 240;
            depth = 3;
            fps = 5;

            InitializeComponent();

            rect = new Int32Rect(0, 0, bm.PixelWidth, bm.PixelHeight);

            Console.WriteLine("Start up:");
            Console.WriteLine("{0}x{1}",width, height);

            // The loop runs once, creating the single starting frame and its "T_0" thumbnail.
            for (int i = 0; i < 1; i++)
            {
                frames.Add(new AnimFrame(width,height));

                Image thumb = new Image();
                thumb.Name = "T_" + i.ToString();
                thumb.Margin = Margin = new Thickness(5, 0, 5, 0);
                thumb.MouseDown += new MouseButtonEventHandler(thumbClick);
                thumb.Source = frames[i].thumb_bm;

                thumb_panel.Children.Add(thumb);
            }

            scroll_view.Height = (height / 2) + 20;

            odata = new byte[width * height * 4];

            frames[current_frame].thumb_border();

            bm.WritePixels(rect, frames[current_frame].data, bm.PixelWidth * bm.Format.BitsPerPixel / 8, 0);
            bimage.Source = bm;

            // The swatches start with AnimFrame's shared colours for slot 0 and slot 1.
            lblLeft.Background = new SolidColorBrush(Color.FromRgb(AnimFrame.red[0], AnimFrame.green[0], AnimFrame.blue[0]));
            lblRight.Background = new SolidColorBrush(Color.FromRgb(AnimFrame.red[1], AnimFrame.green[1], AnimFrame.blue[1]));

            update_status();
            update_title();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Playback is cleared before the prompt, so a cancelled close re-enables the controls
            // to match.
            Playback = false;

            if (!saved)
            {
                string msg = "Changes will be lost! Do you really want to exit?";
                MessageBoxResult result = MessageBox.Show(msg, "Exit Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    enable_ui(true);
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Console.WriteLine("Closed Window");
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link is opened through the shell, as in openwebpage, but without catching a
            // failure to start it.
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
        }
    }
}
