/*
 * Dialog that keeps the user's copy choice in public fields for the caller to read after it
 * closes. option is 0, 1 or 2 for the all, following or next selection, and -1 if cancelled or
 * nothing is checked. count holds the number typed for next, 0 if the text is not a number, and
 * stays -1 otherwise. On load the dialog centres itself on the parent window.
 */
using System.Windows;

namespace Animator;

public partial class CopyWindow : Window
{
    MainWindow parent;
    public int option = -1;
    public int count = -1;
  
    public CopyWindow(MainWindow p)
    {
        InitializeComponent();
        parent = p; 
    }

    public void accept(object sender, RoutedEventArgs e)
    {
        if (all.IsChecked == true)
        {
            option = 0;
        }
       
        if (following.IsChecked == true)
        {
            option = 1;
        }

        if (next.IsChecked == true)
        {
            option = 2;
            count = 0;
            if (Int32.TryParse(frameCount.Text, out int out_i))
            {
                count = out_i;
            }
        }

        Close();
    }

    public void Window_Loaded(object sender, RoutedEventArgs e)
    {
        this.Top = parent.Top + (parent.Height - this.Height) / 2;
        this.Left = parent.Left + (parent.Width - this.Width) / 2;
    }

    public void cancel(object sender, RoutedEventArgs e)
    {
        option = -1;

        Close();
    }

    public void onFrames(object sender, RoutedEventArgs e)
    {
        frameCount.IsEnabled = true;
    }

    public void offFrames(object sender, RoutedEventArgs e)
    {
        frameCount.IsEnabled = false;
    }
}
