/*
 * Plays the parent's frames once, copying each frame's pixel data into the parent's bitmap and
 * pausing between frames according to parent.fps.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Animator
{
    class Player
    {
        MainWindow parent;

        Int32Rect rect;

        

        public Player(MainWindow p)
        {
            this.parent = p;
        }
        

        public void run()
        {
            this.rect = new Int32Rect(0, 0, parent.width, parent.height);

            int count = parent.frames.Count;

            for (int i = 0; i < count; i++)
            {
                System.Console.WriteLine("Playing {0} / {1}", i, count);
                // Invoke is synchronous, so the lambda runs on the window's dispatcher thread with
                // the current i before the loop moves on; a stride of width * 4 means four bytes
                // per pixel.
                parent.Dispatcher.Invoke(() =>
                {
                    parent.bm.Lock();
                    parent.bm.WritePixels(this.rect, parent.frames[i].data, parent.width * 4, 0);
                    parent.bm.Unlock();
                });


                // Integer delay: fps 12 waits 83 ms, and fps 0 or below is clamped to 1, giving
                // 1000 ms.
                System.Threading.Thread.Sleep(1000 / Math.Max(parent.fps, 1));

                //Not playing
                if (parent.Playback == false)
                {
                    // Clearing Playback stops after the current frame and returns without calling
                    // enable_ui(true), which only a complete run reaches.
                    return;
                }

            }
            parent.Dispatcher.Invoke(() =>
            {
                parent.enable_ui(true);
            });

            System.Console.WriteLine("Finished Playback");
        }
    }
}
