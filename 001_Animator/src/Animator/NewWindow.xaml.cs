/*
 * Modal dialog that collects settings for a new animation and leaves them in public fields for the
 * MainWindow that opened it to read after it closes. The option field records how it ended: 0
 * after Cancel, 1 for a blank animation built from the dimension, frame and FPS inputs, 2 for
 * frames imported from the image files in filelist. pickColour borrows a PalWindow to choose the
 * background colour kept in bg.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Animator
{
    /// <summary>
    /// Interaction logic for NewWindow.xaml
    /// </summary>
    public partial class NewWindow : Window
    {
        public bool CreateNew;
        public int dimensions;
        public int frames;
        public int fps;
        public int option;

        public Color bg = Color.FromRgb(255, 255, 255); //default is white
        public List<string> filelist = new List<string>();

        private MainWindow parent;

        public NewWindow(MainWindow m)
        {
            this.parent = m;
            InitializeComponent();
        }

        public void cancel(object sender, RoutedEventArgs e)
        {
            option = 0;
            this.Close();
        }


        public void pickColour(object sender, System.Windows.RoutedEventArgs e)
        {
            // The true argument keeps the palette's Accept and Cancel buttons visible; bg and this
            // button's colour change only if the palette reports accept.
            PalWindow myPal = new PalWindow(true, parent);
            myPal.Owner = this;
            myPal.ShowDialog();
            if (myPal.accept)
            {
                bg = myPal.selectedColour;
                btnSelect.Background = new SolidColorBrush(bg);
            }
        }

        public void create(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Console.WriteLine("Dim: \t{0}", Dimensions.SelectedIndex);
            System.Console.WriteLine("Frames:\t{0}", Frames.Text);
            System.Console.WriteLine("FPS:\t{0}", FPS.Text);

            // Stores the selected index of Dimensions itself, not a size in pixels.
            this.dimensions = Dimensions.SelectedIndex;
            int tmp;

            // Frames and FPS are assigned only when their text parses, so blank or invalid input
            // keeps the previous values, which are 0 on a fresh dialog.
            if (Int32.TryParse(Frames.Text, out tmp))
            {
                this.frames = tmp;
            }

            if (Int32.TryParse(FPS.Text, out tmp))
            {
                this.fps = tmp;
            }

            this.CreateNew = true;
            this.option = 1;
            this.Close();
        }

        public void import(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            openFileDialog1.Filter = "JPEG (*.jpg)|*.jpg|PNG (*.png)|*.png";
            openFileDialog1.FilterIndex = 0;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Multiselect = true;
            
            if (openFileDialog1.ShowDialog() == true)
            {
                // Each chosen path is appended in the file dialog's order, the frame count becomes
                // the number of files and FPS is fixed at 1; cancelling the file dialog changes
                // nothing and keeps this window open.
                foreach (string s in openFileDialog1.FileNames)
                {
                    filelist.Add(s);
                }
                
                frames = filelist.Count();
                
                dimensions = Dimensions.SelectedIndex;
                fps = 1;

                CreateNew = true;
                option = 2;
                this.Close();
            }
        }

        public void TextBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool valid = false;
            int result;

            // Each typed chunk must parse as a whole Int32 or it is marked handled and dropped:
            // "7" goes through, while "a", "-" or "." are rejected.
            valid = Int32.TryParse(e.Text, out result);

            e.Handled = !valid;
        }


        public void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the dialog over the parent: a parent at Top 100 with Height 600 and a dialog
            // of Height 200 gives Top 100 + (600 - 200) / 2 = 300.
            this.Top = parent.Top + ((parent.Height - this.Height) / 2);
            this.Left = parent.Left + ((parent.Width - this.Width) / 2);
        }
    }
}
