// Stand-in for the game engine's downloads and asset bundles: WWW loads file:// URLs from disk
// and http:// URLs with HttpClient. Bundle content is not decoded; its main asset is a blank
// placeholder named after the bundle file. Not the engine.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient http = new HttpClient();

        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        byte[] data;
        AssetBundle bundle;

        public string url { get; private set; }
        public string error { get; private set; }

        public WWW(string url)
        {
            this.url = url;
            Task.Run(Load);
        }

        async Task Load()
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    data = await File.ReadAllBytesAsync(uri.LocalPath, cancel.Token);
                }
                else
                {
                    using (var response = await http.GetAsync(uri, cancel.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                            error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        else
                            data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            done = true;
        }

        public bool isDone { get { return done; } }

        /// <summary>
        /// Jumps from 0 to 1 when the load ends, where Unity's WWW reports partial progress during
        /// a download.
        /// </summary>
        public float progress { get { return done ? 1f : 0f; } }

        public byte[] bytes { get { return done ? data : null; } }

        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && bytes != null)
                    bundle = AssetBundle.FromBytes(data, Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath));
                return bundle;
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }

    public class AssetBundle : Object
    {
        static readonly byte[] signature = System.Text.Encoding.ASCII.GetBytes("UnityFS");

        public Object mainAsset { get; private set; }

        // Bytes without the bundle signature are a broken download: no bundle.
        internal static AssetBundle FromBytes(byte[] data, string name)
        {
            if (!data.AsSpan().StartsWith(signature))
                return null;
            return new AssetBundle { name = name, mainAsset = new Object { name = name } };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                Destroy(mainAsset);
            Destroy(this);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// The type argument is ignored and any existing file gives a blank object, where Unity
        /// loads the asset of that type.
        /// </summary>
        public static Object LoadAssetAtPath(string assetPath, Type type)
        {
            return File.Exists(assetPath) ? new Object { name = assetPath } : null;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed to true, where Unity reports whether the editor is running.
        /// </summary>
        public static bool isEditor { get { return true; } }

        // Scenes are not loaded here: the level counts as loaded at once.
        public static AsyncOperation LoadLevelAsync(string levelName)
        {
            Debug.Log("Loaded level " + levelName);
            return new AsyncOperation { isDone = true, progress = 1f };
        }
    }

    public static class Caching
    {
        public static bool ready { get { return true; } }
    }
}
