using UnityEngine;
using Xunit;

/// <summary>
/// The game's loop on the engine stand-in: a frame, then GameAsset.Update as a game calls it.
/// </summary>
static class EngineLoop
{
    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineHost.RunFrame();
            GameAsset.Update();
            Thread.Sleep(5);
        }
    }

    internal static void RunUntil(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Frames(1);
        }
    }

    internal static string CaptureLog(Action<StringWriter> action)
    {
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(log); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }
}
