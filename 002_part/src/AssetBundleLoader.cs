/*
 * Runs asset loads on a MonoBehaviour and refuses a new request while one is in progress. Loading
 * picks either a bundle fetched through WWW or a Resources load, then OnAssetLoadFinished hands
 * the result to the caller's callbacks or loads a scene by name. A LoadInfo carries the asset
 * name, type, cache key and callbacks through every stage. StartLoad may be called before Unity
 * has run Start, in which case the request is held in cachedLoadInfo and started from Start.
 * Bundle downloads are shared with other loaders through GameAsset.wwwMap, and a reference count
 * decides when a download is disposed and its entry removed.
 */
using UnityEngine;
using System.Collections;
using System.Security.Cryptography;

internal class AssetBundleLoader : MonoBehaviour
{
    /// <summary>
    /// One load request, built by GameAsset from its own queued item or directly by LoadAssetAsync,
    /// with the caller's callbacks wrapped inside loadFinished and loadProgress.
    /// </summary>
    public class LoadInfo
    {
        public string assetName;
        public GameAsset.AssetTypes assetType = GameAsset.AssetTypes.Object;
        /// <summary>
        /// LoadAssetFromResource caches the asset only when this is positive; the WWW path treats
        /// CacheBundle as keeping the shared download alive, and any other value besides NoCache as
        /// caching the main asset.
        /// </summary>
        public int cacheKey = (int)AssetCacheType.NoCache;
        /// <summary>
        /// When true, the loader's GameObject is destroyed after the finish callback returns;
        /// GameAsset sets it for loaders created for a single request.
        /// </summary>
        public bool autoDestroy = false;
        public AssetBundleLoader.OnLoadProgress loadProgress;
        public AssetBundleLoader.OnLoadFinished loadFinished;
        public System.DateTime time = System.DateTime.Now;

        /// <summary>
        /// Exceptions from loadFinished are not caught here; OnAssetLoadFinished wraps every call
        /// in try/catch so the coroutine still reaches its cleanup.
        /// </summary>
        public void OnFinish(Object asset)
        {
            if (GameAsset.DebugForLoadTime)
            {
                Debug.Log(string.Format("### >>>> Load :{0} use Time:{1} ms", assetName, (System.DateTime.Now - time).TotalMilliseconds));
                // Reset so the second log measures only the callback's own duration, not the load
                // before it.
                time = System.DateTime.Now;
            }

            if (loadFinished != null)
                loadFinished(asset);

            if (GameAsset.DebugForLoadTime)
            {
                Debug.Log(string.Format("### >>>> Process OnFinish :{0} use Time:{1} ms", assetName, (System.DateTime.Now - time).TotalMilliseconds));
            }
        }

        public string GetAssetbundleName()
        {
            return GameAssetConfig.GetAssetbundleName(assetName, assetType);
        }

        /// <summary>
        /// The node's AssetSize is the length LoadAssetFromWWW compares the downloaded bytes
        /// against.
        /// </summary>
        public AssetbundleCatalog.GameAssetNode GetAssetCatalogNode()
        {
            return GameAssetConfig.catalog.GetNode(GetAssetbundleName());
        }
    }

    /// <summary>
    /// Holds a request that arrived before Start ran; only one is held, so a second early StartLoad
    /// replaces the first.
    /// </summary>
    AssetBundleLoader.LoadInfo cachedLoadInfo = null;

    /// <summary>
    /// True for the whole Loading coroutine, including the finish callback;
    /// GameAsset.CheckLoadQueue hands requests only to loaders where this is false.
    /// </summary>
    public bool IsLoading = false;

    /// <summary>
    /// Becomes true at the end of Start; until then StartLoad defers instead of starting a
    /// coroutine.
    /// </summary>
    private bool isStart = false;
    private bool isStartForLoad = false;

    public delegate void OnLoadFinished(Object asset);
    public delegate void OnLoadProgress(int step, float progress);

    /// <summary>
    /// A busy loader drops the request with only a log message and no callback, so callers check
    /// IsLoading before calling.
    /// </summary>
    public void StartLoad(AssetBundleLoader.LoadInfo loadInfo)
    {
        if (isStart)
        {
            if (!IsLoading)
            {
                StartCoroutine(Loading(loadInfo));
            }
            else
            {
                Debug.Log("Start load " + loadInfo.assetName + " failed : loader is busy.");
            }
        }
        else
        {
            cachedLoadInfo = loadInfo;
            isStartForLoad = true;
        }
    }

    void Start()
    {
        // Keeps the loader alive across scene changes, including one triggered by a scene load
        // this loader itself starts.
        DontDestroyOnLoad(this);

        if (isStartForLoad)
        {
            StartCoroutine(Loading(cachedLoadInfo));
            isStartForLoad = false;
        }

        isStart = true;
    }

    /// <summary>
    /// GameAsset.LoadAssetAsync returns this enumerator directly without going through StartLoad,
    /// so the caller is responsible for running it.
    /// </summary>
    public IEnumerator Loading(AssetBundleLoader.LoadInfo li)
    {
        IsLoading = true;
        if (GameAssetConfig.assetBundleLoadType == GameAssetConfig.AssetBundleLoadTypes.File
            || GameAssetConfig.assetBundleLoadType == GameAssetConfig.AssetBundleLoadTypes.WWW)
        {
            // In Pre and Semi update modes a bundle missing from both streaming and local storage
            // is handed to LocalAssetsHelper to resolve, and the coroutine then polls every 0.13 s
            // until it appears in local storage.
            if (GameAssetConfig.updateTypes == GameAssetConfig.AssetbundleUpdateTypes.Pre
                || GameAssetConfig.updateTypes == GameAssetConfig.AssetbundleUpdateTypes.Semi)
            {
                string abname = GameAssetConfig.GetAssetbundleName(li.assetName, li.assetType);
                if (!LocalAssetsHelper.IsAssetbundleInStreaming(abname)
                    && !LocalAssetsHelper.IsAssetbundleInLocal(abname))
                {
                    if (LocalAssetsHelper.TrySolveAssetbundleNotFoundException(abname))
                    {
                        do
                        {
                            yield return new WaitForSeconds(0.13f);
                        } while (!LocalAssetsHelper.IsAssetbundleInLocal(abname));
                    }
                    else
                    {
                        Debug.LogError("AssetbundleLoader Loading Faild: Not found " + abname + " in streaming/local and try solve faild!!");
                        // Cleared before leaving so the loader can take another request; no
                        // callback runs in this case.
                        IsLoading = false;
                        yield break;
                    }
                }
            }
            yield return StartCoroutine(LoadAssetFromWWW(li));
        }
        else
        {
            yield return StartCoroutine(LoadAssetFromResource(li));
        }

        IsLoading = false;
    }

    /// <summary>
    /// Loads by asset path through Resources.LoadAssetAtPath, reporting step 0 progress as 0 and
    /// then 1 with a frame yielded between. A Scene request skips the load and reaches
    /// OnAssetLoadFinished with a null asset, which then loads the scene by name.
    /// </summary>
    IEnumerator LoadAssetFromResource(AssetBundleLoader.LoadInfo li)
    {
        if (li.loadProgress != null)
            li.loadProgress(0, 0);
        yield return null;
        Object asset = null;
        if (li.assetType == GameAsset.AssetTypes.Object)
        {
            asset = Resources.LoadAssetAtPath(li.assetName, typeof(UnityEngine.Object));
            if (asset != null && li.cacheKey > 0)
                AssetCache.CacheAsset(li.assetName, asset, 0, li.cacheKey);
        }
        if (li.loadProgress != null)
            li.loadProgress(0, 1);

        yield return null;

        if (GameAsset.DebugForResourceLoad && Application.isEditor)
        {
            //send delay to force to test pause and resume
            float waitSeconds = UnityEngine.Random.Range(0.05f, 0.3f);
            // Uses realtimeSinceStartup so the delay is not scaled or stopped by Time.timeScale.
            float endTime = Time.realtimeSinceStartup + waitSeconds;
            while (Time.realtimeSinceStartup < endTime)
            {
                yield return null;
            }
        }

        yield return StartCoroutine(OnAssetLoadFinished(li, asset));
        if (li.autoDestroy)
            Destroy(gameObject);
    }

    /// <summary>
    /// In Require mode the bundle comes from its HTTP url; otherwise a streaming copy wins over a
    /// local one, and with neither the coroutine ends without calling any callback.
    /// </summary>
    IEnumerator LoadAssetFromWWW(AssetBundleLoader.LoadInfo li)
    {
        string url = "";
        string abName = li.GetAssetbundleName();
        if (GameAssetConfig.updateTypes == GameAssetConfig.AssetbundleUpdateTypes.Require)
        {
            url = GameAssetConfig.GetAssetbundleHttpUrl(abName);
        }
        else if (LocalAssetsHelper.IsAssetbundleInStreaming(abName))
        {
            url = GameAssetConfig.CombineAssetbundleUrl(GameAssetConfig.streamingRootUrl, abName);
        }
        else if (LocalAssetsHelper.IsAssetbundleInLocal(abName))
        {
            url = GameAssetConfig.CombineAssetbundleUrl(GameAssetConfig.localRootUrl, abName);
        }
        else
        {
            Debug.LogError("LoadAssetFromWWW Can not get url:" + abName + "for loading.");
            yield break;
        }

        if (li.loadProgress != null)
            li.loadProgress(0, 0);
        while (!Caching.ready)
            yield return null;

        AssetBundle abRef = null;
        GameAsset.WWWRef wwwRef = null;

        // Only the first loader to request a bundle creates the download and checks it; a later
        // loader for the same name finds the entry and goes straight to waiting on the shared
        // WWWRef below.
        if (!GameAsset.wwwMap.TryGetValue(abName, out wwwRef))
        {
            wwwRef = new GameAsset.WWWRef(new WWW(url));
            GameAsset.wwwMap.Add(abName, wwwRef);
            // A failed load from a url not starting with "http" is restarted once from the HTTP
            // url; any other outcome, including a failed http load, leaves the loop.
            while (true)
            {
                while (!wwwRef.isDone)
                {
                    if (li.loadProgress != null)
                        li.loadProgress(0, wwwRef.www.progress);
                    yield return null;
                }

                //check size
                var assetNode = li.GetAssetCatalogNode();
                // These three checks only log; the bundle is still read below, so a size mismatch
                // alone does not trigger the retry.
                if (!string.IsNullOrEmpty(wwwRef.www.error))
                {
                    Debug.LogError("LoadAssetFromWWW with www error:" + wwwRef.www.error + " url:" + wwwRef.www.url);
                }
                else if (wwwRef.www.bytes == null || wwwRef.www.bytes.Length != assetNode.AssetSize)
                {
                    Debug.LogError(string.Format("LoadAssetFromWWW with www got size unmathed. www:{0} require:{1} url:{2}"
                        , wwwRef.www.bytes == null ? 0 : wwwRef.www.bytes.Length
                        , assetNode.AssetSize
                        , wwwRef.www.url));
                }
                else if (wwwRef.www.assetBundle == null || (li.assetType != GameAsset.AssetTypes.Scene && wwwRef.www.assetBundle.mainAsset == null))
                {
                    Debug.LogWarning(string.Format("LoadAssetFromWWW Invalid bundle:{0} broken url:{1}!! "
                        , li.assetName
                        , wwwRef.www.url));
                }

                abRef = wwwRef.assetBundle;
                if ((abRef == null) && !wwwRef.www.url.StartsWith("http"))
                {
                    wwwRef.ResetWWW(new WWW(GameAssetConfig.GetAssetbundleHttpUrl(abName)));
                    Debug.LogWarning(string.Format(">>>>>>>>>Retry LoadAssetFromWWW {0} from web with url:{1} ", li.assetName, wwwRef.www.url));
                }
                else
                {
                    break;
                }
            }

            //cache it
            if ((abRef != null) && wwwRef.www.url.StartsWith("http"))
            {
                LocalAssetsHelper.SaveDataSync(GameAssetConfig.GetPathFromLocal(abName), wwwRef.www.bytes, 20480);
            }

            if (li.assetType != GameAsset.AssetTypes.Scene
                && abRef != null && abRef.mainAsset != null)
            {
                // CacheBundle adds an extra Retain so the count goes 0 → 1 here, 2 below and back
                // to 1 after Release, leaving the download and its bundle in wwwMap.
                if (li.cacheKey == (int)AssetCacheType.CacheBundle)
                {
                    wwwRef.Retain();
                }
                else if (li.cacheKey != (int)AssetCacheType.NoCache)
                    AssetCache.CacheAsset(li.assetName, abRef.mainAsset, wwwRef.www.bytes.Length, li.cacheKey);
            }
        }

        // Each loader holds a reference while it uses the bundle; without CacheBundle the count
        // goes 0 → 1 here and back to 0 at Release, which disposes the WWW and removes the map
        // entry.
        wwwRef.Retain();
        // Needed for loaders that found an existing entry, whose download may still be running.
        while (!wwwRef.isDone)
            yield return null;
        abRef = wwwRef.assetBundle;

        if (li.loadProgress != null)
            li.loadProgress(0, 1);

        // Scenes get null because OnAssetLoadFinished loads them by name; the bundle stays loaded
        // until the Release that follows this call.
        yield return StartCoroutine(OnAssetLoadFinished(li, (abRef != null && li.assetType != GameAsset.AssetTypes.Scene) ? abRef.mainAsset : null));

        if (wwwRef != null)
        {
            wwwRef.Release();
            if (wwwRef.refCount <= 0)
            {
                GameAsset.wwwMap.Remove(abName);
            }
        }

        if (li.autoDestroy)
            Destroy(gameObject);
    }

    /// <summary>
    /// Progress step 1 is the scene load, while object assets report only step 0. Callback
    /// exceptions are logged so cleanup in the calling coroutine still runs.
    /// </summary>
    IEnumerator OnAssetLoadFinished(AssetBundleLoader.LoadInfo li, Object asset)
    {
        if (GameAsset.onDebugAssetLoading != null)
            GameAsset.onDebugAssetLoading(li.assetName, asset, li.assetType);

        if (li.assetType == GameAsset.AssetTypes.Scene)
        {
            if (li.loadProgress != null)
                li.loadProgress(1, 0);
            yield return null;

            AsyncOperation ao = Application.LoadLevelAsync(li.assetName);
            if (ao == null)
            {
                Debug.LogWarning("Can't load scene [" + li.assetName + "]");
            }
            else
            {
                while (!ao.isDone)
                {
                    if (li.loadProgress != null)
                        li.loadProgress(1, ao.progress);
                    yield return null;
                }
            }

            if (li.loadProgress != null)
                li.loadProgress(1, 1);
            try
            {
                // Scene completion passes null, so a scene's finish callback never receives an
                // asset.
                li.OnFinish(null);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("OnAssetLoadFinished Got Exception:" + ex);
            }
        }
        else
        {
            try
            {
                li.OnFinish(asset);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("OnAssetLoadFinished Got Exception:" + ex);
            }

            // After a Material is delivered the coroutine waits 0.3 s, which keeps IsLoading set
            // and the loader out of the queue for that time.
            if (asset is Material)
            {
                yield return new WaitForSeconds(.3f);
            }
        }

    }

    Object GetAssetFromAssetBundle(AssetBundle bundle, GameAsset.AssetTypes assetType)
    {
        Object res = null;
        if (assetType == GameAsset.AssetTypes.Object)
        {
            if (bundle.mainAsset is Object)
                res = bundle.mainAsset;
        }

        return res;
    }

    private string ComputeMD5Hash(byte[] data)
    {
        var md5 = "";
        byte[] hash;
        MD5 md5Hasher = new MD5CryptoServiceProvider();
        try
        {
            hash = md5Hasher.ComputeHash(data);
            md5 = System.BitConverter.ToString(hash);
            md5 = md5.Replace("-", "");
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Md5 Maker Error >> " + ex.Message);
            return "";
        }

        return md5.ToLower();
    }
}
