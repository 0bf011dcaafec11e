using System.Reflection;
using System.Runtime.CompilerServices;

namespace Animator
{
    /// <summary>
    /// The Animator's window as its format code sees it: the clip's size, rate and frames, the
    /// thumbnail strip, and the two calls the loaders make. WPF does not run here, so frames are
    /// built without their thumbnail bitmap.
    /// </summary>
    public class MainWindow
    {
        public int width;
        public int height;
        public int depth;
        public int fps;
        public List<AnimFrame> frames = new List<AnimFrame>();
        public Strip thumb_panel = new Strip();

        public class Strip
        {
            public List<object> Children = new List<object>();
        }

        public void add_frame(byte[] src, int w, int h)
        {
            frames.Add(Frame(w, h, (byte[])src.Clone()));
        }

        public void update_screen()
        {
        }

        /// <summary>
        /// A frame of the given BGRA data, with the shared buffers that AnimFrame's constructor
        /// sizes for it; the constructor itself makes a WPF bitmap.
        /// </summary>
        public static AnimFrame Frame(int w, int h, byte[] data)
        {
            var frame = (AnimFrame)RuntimeHelpers.GetUninitializedObject(typeof(AnimFrame));
            typeof(AnimFrame).GetField("cycol", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(frame, new[] { 0, 85, 171, 255 });
            frame.data = data;
            AnimFrame.width = w;
            AnimFrame.height = h;
            AnimFrame.two_bit = new byte[40 * 100];
            AnimFrame.eight_bit = new byte[w * h];
            AnimFrame.true_bit = new byte[AnimFrame.true_stride(w) * h];
            return frame;
        }
    }
}
