/*
 * Provides a static front end for loading: callers request objects or scenes, cache hits from
 * AssetCache are answered at once, and the rest are queued by priority and handed to a pool of
 * AssetBundleLoader components. Init builds the pool, and Update or a new request moves queued
 * items into idle loaders. Immediate requests and LoadAssetAsync instead use a fresh loader object
 * that destroys itself after finishing. wwwMap is shared with the loaders so several loads of one
 * bundle use one download, counted by WWWRef.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameAsset
{
    /// <summary>
    /// Receives each delivered asset, both from cache hits here and from loads finished in
    /// AssetBundleLoader.
    /// </summary>
    public static Action<string, Object, GameAsset.AssetTypes> onDebugAssetLoading = null;

    public static bool DebugForResourceLoad = false;
    public static bool DebugForLoadTime = false;

    /// <summary>
    /// Keyed by assetbundle name; AssetBundleLoader removes an entry once its reference count drops
    /// to zero after a load.
    /// </summary>
    public static Dictionary<string, WWWRef> wwwMap = new Dictionary<string, WWWRef>();

    /// <summary>
    /// Size of the pool, so at most 16 queued loads run at once; Immediate loads run on extra
    /// loaders outside this count.
    /// </summary>
    static int loaderCount = 16;
    static List<AssetBundleLoader> loaders = new List<AssetBundleLoader>();

    static Queue<LoadItem> loadQueueHigh = new Queue<LoadItem>();
    static Queue<LoadItem> loadQueueMiddle = new Queue<LoadItem>();
    static Queue<LoadItem> loadQueueLow = new Queue<LoadItem>();

    /// <summary>
    /// Shares one WWW download and its AssetBundle among loaders; Retain and Release count users,
    /// and a Release that reaches zero disposes the download.
    /// </summary>
    public class WWWRef
    {
        public WWW www;
        /// <summary>
        /// Kept so the bundle is read from the WWW once and so ResetWWW can unload it.
        /// </summary>
        private AssetBundle __bundle = null;

        public WWWRef(WWW www)
        {
            this.www = www;
            this.refCount = 0;
        }

        public int refCount { get; private set; }

        public bool isDone
        {
            get
            {
                // A missing WWW or one with an error also counts as done, so waiting loops end on
                // failure as well as success.
                return this.www == null
                        || this.www.isDone
                        || !string.IsNullOrEmpty(this.www.error);
            }
        }

        /// <summary>
        /// Disposes the old download and unloads its bundle with Unload(false), which frees the
        /// bundle while objects already loaded from it stay usable; passing null leaves the entry
        /// with no download.
        /// </summary>
        public void ResetWWW(WWW _www)
        {
            if (this.www != null)
            {
                this.www.Dispose();
                if (this.__bundle != null)
                {
                    this.__bundle.Unload(false);
                }

                this.__bundle = null;
            }

            this.www = _www;
        }

        public void Retain()
        {
            this.refCount += 1;
        }

        public void Release()
        {
            this.refCount -= 1;
            // Clamped at zero, so a Release with no matching Retain still reaches zero and
            // disposes the download.
            this.refCount = Math.Max(0, refCount);
            if (this.refCount == 0)
            {
                if (this.www != null)
                {
                    ResetWWW(null);
                }
            }
        }

        public AssetBundle assetBundle
        {
            get
            {
                if (this.__bundle == null
                    && this.www != null)
                {
                    // Taken once from the WWW; later reads return the same bundle until ResetWWW
                    // clears it.
                    this.__bundle = this.www.assetBundle;
                }
                return this.__bundle;
            }
        }
    }

    public enum AssetTypes
    {
        Object = 0,
        Scene = 1,
    }

    /// <summary>
    /// Immediate bypasses the queues and starts a dedicated loader; High, Middle and Low choose the
    /// queue.
    /// </summary>
    public enum AssetLoadPriority
    {
        Immediate = 1,
        High = 2,
        Middle = 3,
        Low = 4,
    }

    public delegate void OnLoadFinished(Object asset);
    public delegate void OnLoadProgress(int step, float progress);

    /// <summary>
    /// Queued form of a request; LoadAsset(loader, li) copies it into an AssetBundleLoader.LoadInfo
    /// when a loader takes it.
    /// </summary>
    class LoadItem
    {
        public string assetName;
        public AssetTypes assetType;
        public int cacheKey;
        public AssetLoadPriority loadPriority;
        public OnLoadFinished loadFinished;
        public OnLoadProgress loadProgress;
        public DateTime time = System.DateTime.Now;

        public void OnFinish(UnityEngine.Object asset)
        {
            if (DebugForLoadTime)
            {
                Debug.Log(string.Format("### >>>> Load :{0} use Time:{1} ms", assetName, (System.DateTime.Now - time).TotalMilliseconds));
                time = System.DateTime.Now;
            }

            if (loadFinished != null)
                loadFinished(asset);

            if (DebugForLoadTime)
            {
                Debug.Log(string.Format("### >>>> Process OnFinish :{0} use Time:{1} ms", assetName, (System.DateTime.Now - time).TotalMilliseconds));
            }
        }
    }


    public static int QueueCacheDepth
    {
        set
        {
            AssetCache.QueueDepth = value;
        }

        get
        {
            return AssetCache.QueueDepth;
        }
    }

    public static string DumpAssetbundleCache()
    {
        return AssetCache.DumpCache();
    }

    public static void ClearAllCach()
    {
        AssetCache.ClearAllCache();
    }

    public static void ClearAssetCache(int cacheKey, List<string> excepts = null)
    {
        AssetCache.ClearCache(cacheKey, excepts);
    }

    public static int CacheKey(string key)
    {
        return AssetCache.CacheKey(key);
    }

    public static int CacheKey(AssetCacheType cacheType)
    {
        return AssetCache.CacheKey(cacheType);
    }

    /// <summary>
    /// Versions are compared as whole numbers, and a string that does not parse counts as 0, so
    /// "12" is greater than "9" and "1.2" compares equal to "0".
    /// </summary>
    public static int CompareVersion(string versionL, string versionR)
    {
        long vl = 0, vr = 0;
        long.TryParse(versionL, out vl);
        long.TryParse(versionR, out vr);
        return vl.CompareTo(vr);
    }

    public static void Init()
    {
        CreateLoader();
    }

    /// <summary>
    /// Destroys any earlier pool first, so calling Init again replaces the loaders instead of
    /// adding more.
    /// </summary>
    static void CreateLoader()
    {
        DestroyLoader();
        for (int i = 0; i < loaderCount; i++)
        {
            var buildInObj = new GameObject("_AssetLoaderBuildin");
            // Keeps the loader objects out of the hierarchy and out of saved scenes.
            buildInObj.hideFlags = HideFlags.HideAndDontSave;
            AssetBundleLoader loader = buildInObj.AddComponent<AssetBundleLoader>();
            loaders.Add(loader);
        }
    }

    static void DestroyLoader()
    {
        foreach (AssetBundleLoader loader in loaders)
        {
            Object.Destroy(loader.gameObject);
        }

        loaders.Clear();
    }

    public static void Update()
    {
        CheckLoadQueue();
    }

    /// <summary>
    /// Drops queued requests without calling their callbacks; loads already handed to a loader
    /// continue.
    /// </summary>
    public static void ClearLoadQueuq()
    {
        loadQueueHigh.Clear();
        loadQueueMiddle.Clear();
        loadQueueLow.Clear();
    }

    /// <summary>
    /// Returns the loader's Loading enumerator, which does nothing until the caller runs it, for
    /// example with StartCoroutine. AssetCache is not consulted first, and the loader destroys
    /// itself when done.
    /// </summary>
    public static IEnumerator LoadAssetAsync(string assetName, OnLoadFinished loadFinished = null, OnLoadProgress loadProgress = null, int cacheKey = (int)AssetCacheType.NoCache)
    {
        var go = new GameObject("_AssetLoaderImm");
        go.hideFlags = HideFlags.HideAndDontSave;
        AssetBundleLoader loader = go.AddComponent<AssetBundleLoader>();

        var loadInfo = new AssetBundleLoader.LoadInfo();
        loadInfo.assetName = assetName;
        loadInfo.assetType = AssetTypes.Object;
        loadInfo.cacheKey = cacheKey;
        loadInfo.autoDestroy = true;
        loadInfo.loadProgress = (step, progress) =>
        {
            if (loadProgress != null)
                loadProgress(step, progress);
        };
        loadInfo.loadFinished = asset =>
        {
            if (asset == null)
            {
                Debug.LogWarning("Can't load asset [" + assetName + "]");
            }

            try
            {
                if (loadFinished != null)
                    loadFinished(asset);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Load asset [" + assetName + "] failed. " + ex);
            }
        };

        return loader.Loading(loadInfo);
    }

    public static void LoadAsset(string assetName,
                                    OnLoadFinished loadFinished = null,
                                    OnLoadProgress loadProgress = null,
                                    int cacheKey = (int)AssetCacheType.NoCache,
                                    AssetLoadPriority priority = AssetLoadPriority.Middle)
    {
        var li = new LoadItem();
        li.assetName = assetName;
        li.assetType = AssetTypes.Object;
        li.cacheKey = cacheKey;
        li.loadPriority = priority;
        li.loadFinished = loadFinished;
        li.loadProgress = loadProgress;

        TryLoadAsset(li);
    }

    public static void LoadScene(string assetName, OnLoadFinished loadFinished = null, OnLoadProgress loadProgress = null)
    {
        var li = new LoadItem();
        li.assetName = assetName;
        li.assetType = AssetTypes.Scene;
        li.cacheKey = (int)AssetCacheType.NoCache;
        li.loadPriority = AssetLoadPriority.Immediate;
        li.loadFinished = loadFinished;
        li.loadProgress = loadProgress;

        TryLoadAsset(li);
    }

    /// <summary>
    /// A hit delivers the asset synchronously inside LoadAsset or LoadScene; a callback that throws
    /// is logged and the call still counts as a hit.
    /// </summary>
    static bool TryLoadFromCache(LoadItem li)
    {
        Object objFromCache;
        if (AssetCache.TryGetAsset(li.assetName, out objFromCache, li.cacheKey))
        {
            try
            {
                if (onDebugAssetLoading != null)
                    onDebugAssetLoading(li.assetName, objFromCache, li.assetType);

                li.OnFinish(objFromCache);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("TryLoadFromCache:" + li.assetName + " | Got Exception:" + ex);
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    static void TryLoadAsset(LoadItem li)
    {
        if (TryLoadFromCache(li))
            return;

        // The dedicated loader has autoDestroy set, so its GameObject is removed after the
        // callback; it has not run Start yet, so StartLoad defers the request until Start runs.
        if (li.loadPriority == AssetLoadPriority.Immediate)
        {
            var go = new GameObject("_AssetLoaderImm");
            go.hideFlags = HideFlags.HideAndDontSave;
            AssetBundleLoader loader = go.AddComponent<AssetBundleLoader>();

            LoadAsset(loader, li, true);
        }
        else
        {
            if (li.loadPriority == AssetLoadPriority.High)
            {
                loadQueueHigh.Enqueue(li);
            }
            else if (li.loadPriority == AssetLoadPriority.Middle)
            {
                loadQueueMiddle.Enqueue(li);
            }
            else
            {
                loadQueueLow.Enqueue(li);
            }

            // Checks at once rather than waiting for the next Update, so an idle loader can take
            // the item within this call.
            CheckLoadQueue();
        }
    }

    /// <summary>
    /// Walks the pool in order and gives each idle loader the next item by priority, stopping once
    /// the queues are empty. Before Init the pool is empty and items stay queued.
    /// </summary>
    static void CheckLoadQueue()
    {
        if (loadQueueHigh.Count <= 0
            && loadQueueMiddle.Count <= 0
            && loadQueueLow.Count <= 0)
            return;

        foreach (AssetBundleLoader loader in loaders)
        {
            if (loader.IsLoading)
                continue;

            LoadItem li = GetLoadInfo();
            if (li == null)
                return;

            LoadAsset(loader, li);
        }
    }

    /// <summary>
    /// Strict priority: a Low item waits until the High and Middle queues are both empty, and
    /// within a queue items leave in the order they arrived.
    /// </summary>
    static LoadItem GetLoadInfo()
    {
        if (loadQueueHigh.Count > 0)
        {
            return loadQueueHigh.Dequeue();
        }
        else if (loadQueueMiddle.Count > 0)
        {
            return loadQueueMiddle.Dequeue();
        }
        else if (loadQueueLow.Count > 0)
        {
            return loadQueueLow.Dequeue();
        }

        return null;
    }

    /// <summary>
    /// Wraps the caller's callbacks so a missing object asset is logged and a throwing callback is
    /// logged instead of ending the loader's coroutine. Scene loads finish with a null asset, so
    /// they are left out of the missing-asset log.
    /// </summary>
    static void LoadAsset(AssetBundleLoader loader, LoadItem li, bool destroyLoader = false)
    {
        var loadInfo = new AssetBundleLoader.LoadInfo();
        loadInfo.assetName = li.assetName;
        loadInfo.assetType = li.assetType;
        loadInfo.cacheKey = li.cacheKey;
        loadInfo.autoDestroy = destroyLoader;
        loadInfo.loadProgress = (step, progress) =>
        {
            if (li.loadProgress != null)
                li.loadProgress(step, progress);
        };
        loadInfo.loadFinished = asset =>
        {
            if (asset == null && li.assetType != AssetTypes.Scene)
            {
                Debug.LogWarning("Can't load asset [" + li.assetName + "]");
            }

            try
            {
                if (li.loadFinished != null)
                    li.loadFinished(asset);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Load asset [" + li.assetName + "] failed. " + ex);
            }
        };

        loader.StartLoad(loadInfo);
    }
}
