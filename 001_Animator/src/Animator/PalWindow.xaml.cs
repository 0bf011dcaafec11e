/*
 * Colour picker window that builds its swatches in code: 256 RGB squares and a row of 16 greys in
 * mygrid, plus 16 custom squares in custgrid whose colours live in a static array shared by every
 * PalWindow. Each square's name encodes its colour or custom slot, so a click parses the name and
 * moves the three sliders, and forceChange rebuilds selectedColour and the Chosen preview from
 * them. The constructor seeds selectedColour through setColour, Window_Loaded saves it for undo
 * and copies it to the sliders, and callers read selectedColour and accept once the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Animator
{
    public partial class PalWindow : Window
    {

        /// <summary>
        /// Plain byte triple for one custom colour; being a struct, array copies hold values rather
        /// than shared references.
        /// </summary>
        struct my_rgb
        {
            public byte r;
            public byte g;
            public byte b;
        }

        

        /// <summary>
        /// Colour saved when the window loads; Cancel restores it through undoChange.
        /// </summary>
        Color orig_left;
        public bool accept;
        public Color selectedColour;

        private MainWindow parent;

        /// <summary>
        /// Custom colours are static, so additions survive across windows; firstrun makes the grey
        /// 50/50/50 fill happen only in the first constructor call.
        /// </summary>
        static my_rgb[] custcol = new my_rgb[16];
        static Boolean firstrun = true;
        const Boolean leftclick = true;

        public PalWindow(Boolean can, MainWindow p)
        {
            parent = p;
            InitializeComponent();

            // With can false there is no Accept or Cancel, and Window_Closing then hides the
            // window instead of closing it.
            if (!can)
            {
                btnCancel.Visibility = Visibility.Collapsed;
                btnAccept.Visibility = Visibility.Collapsed;
            }

            int count = 0, x, y;
            int row, col;



            if (firstrun == true)
            {
                firstrun = false;
                for (int i = 0; i < custcol.Length; i++)
                {
                    custcol[i].r = 50;
                    custcol[i].g = 50;
                    custcol[i].b = 50;

                }
            }



            count = 0;
            row = 0;
            col = 0;

            // 8 red levels × 8 green × 4 blue = 256 squares placed 16 per row, filling rows 0 to
            // 15. Red and green step by 36 (0 to 252) and blue by 85 (0, 85, 170, 255); x = 2, y =
            // 7, z = 1 gives 72/252/85, named LB_72_252_85.
            for (x = 0; x < 8; x++)
            {
                for (y = 0; y < 8; y++)
                {
                    for (int z = 0; z < 4; z++)
                    {
                        Label addLb = new Label();
                        addLb.Width = 16;
                        addLb.Height = 16;
                        addLb.Margin = new Thickness(0, 0, 0, 0);

                        //Label's name attributes
                        byte bx = (byte)(x * 36);
                        byte by = (byte)(y * 36);
                        byte bz = (byte)(z * 85);

                        // The name carries the colour so colourClick can recover it; RegisterName
                        // needs every name to be unique in this window, which the distinct
                        // components and prefixes give.
                        addLb.Name = "LB_" + bx.ToString() + "_" + by.ToString() + "_" + bz.ToString();


                        Color newcol = Color.FromRgb(bx, by, bz);
                        addLb.Background = new SolidColorBrush(newcol);
                        addLb.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));

                        addLb.MouseDown += new MouseButtonEventHandler(colourClick);

                        Grid.SetRow(addLb, row);
                        Grid.SetColumn(addLb, col);
                        this.RegisterName(addLb.Name, addLb);
                        mygrid.Children.Add(addLb);
                        count++;
                        col++;
                        if (col == 16)
                        {
                            col = 0;
                            row++;
                        }
                    }
                }
            }

            // Greys go on row 16 below the colour block, stepping by 17 so x = 15 reaches 255.
            row = 16;
            col = 0;

            for (x = 0; x < 16; x++)
            {
                Label addLb = new Label();
                addLb.Width = 16;
                addLb.Height = 16;
                addLb.Margin = new Thickness(0, 0, 0, 0);

                //Label's name attributes
                byte bx = (byte)(x * 17);

                addLb.Name = "GR_" + bx.ToString() + "_" + bx.ToString() + "_" + bx.ToString();


                Color newcol = Color.FromRgb(bx, bx, bx);
                addLb.Background = new SolidColorBrush(newcol);
                addLb.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));

                addLb.MouseDown += new MouseButtonEventHandler(colourClick);

                Grid.SetRow(addLb, row);
                Grid.SetColumn(addLb, col);
                this.RegisterName(addLb.Name, addLb);
                mygrid.Children.Add(addLb);

                col++;
            }



            // These names hold the slot number, not a colour, so a click reads the slot's current
            // entry even after addClick has shifted the list.
            row = 16;
            col = 0;

            //Okay, now to draw the custom squares

            for (x = 0; x < 16; x++)
            {
                Label addLb = new Label();
                addLb.Width = 16;
                addLb.Height = 16;
                addLb.Margin = new Thickness(0, 0, 0, 0);

                //Label's name attributes

                addLb.Name = "CT_" + x.ToString();

                Color newcol = Color.FromRgb(custcol[x].r, custcol[x].g, custcol[x].b);
                addLb.Background = new SolidColorBrush(newcol);


                addLb.MouseDown += new MouseButtonEventHandler(colourClick);

                Grid.SetRow(addLb, row);
                Grid.SetColumn(addLb, col);
                this.RegisterName(addLb.Name, addLb);
                custgrid.Children.Add(addLb);

                col++;
            }

            // Sets the starting colour before the window is shown; Window_Loaded later copies it
            // onto the sliders.
            setColour();
        }

        //Click any to set sliders

        public void colourClick(Object sender, MouseEventArgs e)
        {
            Label c = sender as Label;

            if (c != null)
            {
                //Acquire sender name
                //See if it's found named
                //If it is, repaint it.

                object objtest = mygrid.FindName(c.Name);
                // Looks the clicked label up by name and gives it a red border brush.
                if (objtest is Label)
                {
                    (objtest as Label).BorderBrush = new SolidColorBrush(Colors.Red);
                }

                // Names split on underscores: LB_36_72_170 yields r 36, g 72, b 170, and GR_ names
                // parse the same way; a part that fails to parse stays 0.
                String[] varname = c.Name.Split("_");

                int r = 0;
                int g = 0;
                int b = 0;

                if (!varname[0].Equals("CT"))
                {
                    Int32 num;
                    if (Int32.TryParse(varname[1], out num))
                    {
                        r = num;
                    }
                    if (Int32.TryParse(varname[2], out num))
                    {
                        g = num;
                    }
                    if (Int32.TryParse(varname[3], out num))
                    {
                        b = num;
                    }
                }
                else
                {
                    //Get from custcol
                    int pos = 0;
                    // CT_3 reads custcol[3]; a slot number that fails to parse falls back to slot
                    // 0.
                    Int32 num;
                    if (Int32.TryParse(varname[1], out num))
                    {
                        pos = num;
                    }

                    r = custcol[pos].r;
                    g = custcol[pos].g;
                    b = custcol[pos].b;
                }

                // Each slider change raises ValueChanged, which calls forceChange; the explicit
                // call afterwards still refreshes the preview when the clicked colour equals the
                // current slider values and no event fires.
                slColorR.Value = r;
                slColorG.Value = g;
                slColorB.Value = b;
                forceChange();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only a window built without Accept and Cancel is kept alive: closing is cancelled
            // and it is hidden, so the same instance can be shown again.
            if (btnCancel.Visibility != Visibility.Visible)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void acceptClick(object sender, RoutedEventArgs e)
        {
            // accept is set only here, so a caller that checks it, as NewWindow.pickColour does,
            // ignores the colour after any other way of closing.
            accept = true;
            this.Close();
        }

        private void cancelClick(object sender, RoutedEventArgs e)
        {
            // Restores the colour saved at load time; accept stays false.
            undoChange();
            this.Close();
        }

        private void okayClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void addClick(object sender, RoutedEventArgs e)
        {
            // The copy in templist lets every entry move down one slot without being overwritten
            // first; slot 15's colour is dropped and slot 0 takes the slider values. With slots A,
            // B, … P the list becomes new, A, B, … O.
            my_rgb[] templist = new my_rgb[16];

            //Move everything down
            for (int i = 0; i < custcol.Length; i++)
            {
                templist[i] = custcol[i];
            }

            for (int i = 0; i < custcol.Length - 1; i++)
            {
                custcol[i + 1] = templist[i];
            }

            custcol[0].r = (byte)slColorR.Value;
            custcol[0].g = (byte)slColorG.Value;
            custcol[0].b = (byte)slColorB.Value;

            //Write it to the new squares.
            for (int i = 0; i < custcol.Length; i++)
            {
                // Repaints all 16 custom squares of this window from the shared array; squares in
                // other PalWindow instances are not repainted here.
                string index = "CT_" + i.ToString();
                //Label's name attributes

                object objtest = custgrid.FindName(index);

                if (objtest is Label)
                {
                    Label lb = objtest as Label;

                    Color tmpcol = Color.FromRgb(custcol[i].r, custcol[i].g, custcol[i].b);
                    lb.Background = new SolidColorBrush(tmpcol);
                }
            }
        }

        //Handle slider changes. Easy!
        private void ColorSlider_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            forceChange();
        }

        private void forceChange()
        {
            // Slider values are truncated by the cast, so 127.9 becomes 127.
            byte r = (byte)slColorR.Value;
            byte g = (byte)slColorG.Value;
            byte b = (byte)slColorB.Value;

            this.selectedColour = Color.FromRgb(r, g, b);
            Chosen.Background = new SolidColorBrush(selectedColour);
            Chosen.Content = r.ToString() + " / " + g.ToString() + " / " + b.ToString();
        }

        public void setColour()
        {
            //Find actual
            for (int i = 0; i < 2; i++)
            {
                // Takes the starting colour from entry 0 of AnimFrame.red, green and blue; the
                // loop also reads entry 1, but only entry 0 is used.
                byte num_r = AnimFrame.red[i];
                byte num_g = AnimFrame.green[i];
                byte num_b = AnimFrame.blue[i];

                if (i == 0)
                {
                    this.selectedColour = Color.FromRgb(num_r, num_g, num_b);
                    Chosen.Background = new SolidColorBrush(selectedColour);
                    Chosen.Content = num_r.ToString() + " / " + num_g.ToString() + " / " + num_b.ToString();
                }
            }
        }

        public void undoChange()
        {
            selectedColour = orig_left;
        }

        public void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (parent != null)
            {
                this.Top = parent.Top + ((parent.Height - this.Height) / 2);
                this.Left = parent.Left + ((parent.Width - this.Width) / 2);
            }
            // Captured here, after the constructor's setColour, so Cancel returns to the colour
            // the window opened with.
            orig_left = selectedColour;

            byte r = selectedColour.R;
            byte g = selectedColour.G;
            byte b = selectedColour.B;

            // Setting the sliders raises ValueChanged and forceChange, which rebuild the same
            // colour because each component is already a whole byte.
            slColorR.Value = r;
            slColorG.Value = g;
            slColorB.Value = b;

            Chosen.Background = new SolidColorBrush(selectedColour);
            Chosen.Content = r.ToString() + " / " + g.ToString() + " / " + b.ToString();
        }
    }
}
