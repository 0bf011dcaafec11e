/*
 * Shows the parent's frame rate, frame count and size, with the total bytes of frame and thumbnail
 * buffers in kilobytes, rounded down by integer division; e.g. 256,000 bytes shows 250k.
 */
using System.Windows;

namespace Animator;

public partial class DebugWindow : Window
{
    public DebugWindow(MainWindow p)
    {
        InitializeComponent();
        Rate.Content = p.fps;
        Frames.Content = p.frames.Count;
        Dimensions.Content = p.width + " x " + p.height;

        int ksize = 0, tksize = 0;
        foreach (AnimFrame f in p.frames)
        {
            ksize += f.data.Length;
            tksize += f.thumb.Length; ;
        }

        ksize = ksize / 1024;
        tksize = tksize / 1024;
        MemFrames.Content = ksize + "k";
        MemThumbs.Content = tksize + "k";
    }

    public void done(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
