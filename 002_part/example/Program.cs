/*
 * Points the loader at a StreamingAssets folder beside the program and a temporary local folder,
 * loads the catalog, then drives loads by hand. RunFrames pumps an engine frame, GameAsset.Update
 * and a 10 ms sleep until a callback sets its flag. The prefab is loaded twice with one queue
 * cache key, dumping the bundle cache after each load, and then the Town scene is loaded with its
 * progress printed.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

// Plays the game's part on the engine stand-in: the streaming folder ships beside this program,
// the local folder is a temporary one.
static class Program
{
    static void RunFrames(Func<bool> until)
    {
        while (!until())
        {
            EngineHost.RunFrame();
            GameAsset.Update();
            Thread.Sleep(10);
        }
    }

    static void Main()
    {
        GameAssetConfig.streamingRoot = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        GameAssetConfig.localRoot = Path.Combine(Path.GetTempPath(), "part-example-local");
        GameAssetConfig.catalog = AssetbundleCatalog.Load(Path.Combine(GameAssetConfig.streamingRoot, "catalog.txt"));

        GameAsset.Init();
        EngineHost.RunFrame();

        int queue = GameAsset.CacheKey(AssetCacheType.Queue);
        for (int i = 1; i <= 2; i++)
        {
            bool done = false;
            // The lambda captures the loop's single i, and it prints 1 and then 2 only because
            // RunFrames waits for this callback before i is incremented.
            GameAsset.LoadAsset("Prefabs/Hero", asset =>
            {
                Console.WriteLine("Load " + i + " of Prefabs/Hero: " + (asset == null ? "null" : asset.name));
                done = true;
            }, null, queue);
            RunFrames(() => done);
            Console.WriteLine(GameAsset.DumpAssetbundleCache());
        }

        bool sceneDone = false;
        GameAsset.LoadScene("Town", asset =>
        {
            Console.WriteLine("Scene Town finished with " + (asset == null ? "null" : asset.name));
            sceneDone = true;
        }, (step, progress) => Console.WriteLine("Scene Town step " + step + " progress " + progress));
        RunFrames(() => sceneDone);
    }
}
