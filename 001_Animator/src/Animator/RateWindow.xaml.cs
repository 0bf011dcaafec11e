/*
 * Small dialog that edits the owning MainWindow's fps directly: the box starts with the current
 * value, Accept stores the text only if it parses as an integer and leaves fps unchanged
 * otherwise, and Cancel closes without writing. It centres itself over the parent when loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Animator
{
    /// <summary>
    /// Interaction logic for RateWindow.xaml
    /// </summary>
    public partial class RateWindow : Window
    {
        private MainWindow parent;

        public RateWindow(MainWindow p)
        {
            InitializeComponent();
            this.parent = p;
            Rate.Text = this.parent.fps.ToString();
        }

        public void accept(object sender, RoutedEventArgs e)
        {
            int temp;

            if(Int32.TryParse(Rate.Text, out temp))
            {
                this.parent.fps = temp;
            }

            this.Close();
        }

        public void cancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Top = parent.Top + ((parent.Height - this.Height) / 2);
            this.Left = parent.Left + ((parent.Width - this.Width) / 2);
        }
    }
}
