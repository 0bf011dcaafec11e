using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;
using static EngineLoop;
using Object = UnityEngine.Object;

public class PartTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary root.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("part").FullName;
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Grows with each Bundle call, so a rewritten catalog still lists the bundles made earlier in
    /// the same test.
    /// </summary>
    readonly List<string> catalogLines = new List<string>();
    /// <summary>
    /// Counts every HTTP request, including those answered with 404.
    /// </summary>
    int requests;

    /// <summary>
    /// GameAsset and GameAssetConfig are static, so each test sets them up again rather than
    /// inheriting another test's state.
    /// </summary>
    public PartTests()
    {
        foreach (var folder in new[] { "streaming", "local", "web" })
            Directory.CreateDirectory(Path.Combine(root, folder));
        GameAssetConfig.streamingRoot = Path.Combine(root, "streaming");
        GameAssetConfig.localRoot = Path.Combine(root, "local");
        GameAssetConfig.catalog = new AssetbundleCatalog();
        GameAssetConfig.assetBundleLoadType = GameAssetConfig.AssetBundleLoadTypes.File;
        GameAssetConfig.updateTypes = GameAssetConfig.AssetbundleUpdateTypes.Pre;

        // Port 0 makes the OS pick a free port. The probe is stopped once the port is known, so
        // that HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        GameAssetConfig.httpRoot = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(GameAssetConfig.httpRoot);
        listener.Start();
        // Not awaited on purpose. The serve loop runs in the background until Dispose closes the
        // listener.
        _ = Serve();

        // A null solution means a missing bundle has no fallback, unless a test sets one.
        LocalAssetsHelper.SetAssetbundleNotFoundSolution(null);
        GameAsset.ClearAllCach();
        GameAsset.Init();
        // One frame lets whatever work Init has queued run before the test starts.
        Frames(1);
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which ends Serve.
        listener.Close();
    }

    // The web root: files of root/web by name.
    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Any failure to get a request, including the listener being closed, stops the loop
            // for good.
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            // Interlocked because this continuation may run on another thread while the test
            // thread reads the counter.
            Interlocked.Increment(ref requests);
            // Maps the URL path to a file, for example "/hero_web.assetbundle" to
            // root/web/hero_web.assetbundle.
            string path = Path.Combine(root, "web", ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
                ctx.Response.OutputStream.Write(File.ReadAllBytes(path));
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Lists the bundle of an asset in the catalog and writes it into the folders named, with its
    /// marker in the streaming and local folders.
    /// </summary>
    byte[] Bundle(string asset, GameAsset.AssetTypes type, params string[] folders)
    {
        // Tests below show the name for "Hero/Missing" as "hero_missing.assetbundle".
        string name = GameAssetConfig.GetAssetbundleName(asset, type);
        byte[] data = Encoding.ASCII.GetBytes("UnityFS " + name);
        // Catalog row: bundle name, byte size, marker name.
        catalogLines.Add(name + ", " + data.Length + ", " + name + ".ok");
        File.WriteAllLines(Path.Combine(root, "catalog.txt"), catalogLines);
        // The catalog is written out and loaded again on every call, so it always matches
        // catalogLines.
        GameAssetConfig.catalog = AssetbundleCatalog.Load(Path.Combine(root, "catalog.txt"));
        foreach (var folder in folders)
        {
            File.WriteAllBytes(Path.Combine(root, folder, name), data);
            // Only the streaming and local folders get the ".ok" marker. With no folders, the
            // bundle exists only in the catalog.
            if (folder != "web")
                File.WriteAllText(Path.Combine(root, folder, name + ".ok"), "");
        }
        return data;
    }

    static AssetbundleCatalog.GameAssetNode Node(string asset)
    {
        // Always looks up the Object type, so it suits only bundles made with AssetTypes.Object.
        return GameAssetConfig.catalog.GetNode(GameAssetConfig.GetAssetbundleName(asset, GameAsset.AssetTypes.Object));
    }

    static Object? Load(string asset, int cacheKey = -1, GameAsset.OnLoadProgress? progress = null)
    {
        bool done = false;
        Object? result = null;
        GameAsset.LoadAsset(asset, a => { result = a; done = true; }, progress, cacheKey);
        // Fails the test after about 10 seconds if the callback never fires. Returns whatever the
        // callback passed, which may be null.
        RunUntil(() => done);
        return result;
    }

    // True when the load is answered at once, from the cache.
    static bool FromCache(string asset, int cacheKey)
    {
        bool done = false;
        // No frame runs between the call and the return, so done is true only if LoadAsset called
        // back synchronously.
        GameAsset.LoadAsset(asset, a => done = true, null, cacheKey);
        return done;
    }

    string ResourceFile(string name)
    {
        string path = Path.Combine(root, name);
        // The file's content is its own name. With the Resources load type, the returned full path
        // serves as the asset name.
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void PreLoadsFromStreamingFolder()
    {
        Bundle("Hero/Pre", GameAsset.AssetTypes.Object, "streaming");
        var progress = new List<float>();

        // Progress arrives as (step, value), and only the values are kept.
        var asset = Load("Hero/Pre", -1, (step, p) => progress.Add(p));

        Assert.Equal("hero_pre", asset!.name);
        Assert.Equal(1f, progress.Last());
        // Zero requests shows that a streaming copy never reaches the web.
        Assert.Equal(0, requests);
    }

    [Fact]
    public void RequireLoadsFromWebAndSavesLocally()
    {
        GameAssetConfig.updateTypes = GameAssetConfig.AssetbundleUpdateTypes.Require;
        byte[] data = Bundle("Hero/Web", GameAsset.AssetTypes.Object, "web");

        var asset = Load("Hero/Web");

        Assert.Equal("hero_web", asset!.name);
        // The downloaded bytes must now also sit in the local folder, unchanged.
        Assert.Equal(data, File.ReadAllBytes(GameAssetConfig.GetPathFromLocal("hero_web.assetbundle")));
        Assert.Equal(1, requests);
    }

    [Fact]
    public void BrokenLocalCopyIsFetchedAgainFromWeb()
    {
        GameAssetConfig.updateTypes = GameAssetConfig.AssetbundleUpdateTypes.Semi;
        byte[] data = Bundle("Hero/Broken", GameAsset.AssetTypes.Object, "local", "web");
        // The local copy keeps its marker but its content is replaced. It must be rejected and
        // fetched again, in one request.
        File.WriteAllText(GameAssetConfig.GetPathFromLocal("hero_broken.assetbundle"), "<html>");

        var asset = Load("Hero/Broken");

        Assert.Equal("hero_broken", asset!.name);
        Assert.Equal(1, requests);
        Assert.Equal(data, File.ReadAllBytes(GameAssetConfig.GetPathFromLocal("hero_broken.assetbundle")));
    }

    [Fact]
    public void MissingBundleWaitsForNotFoundSolution()
    {
        // Listed in the catalog but in no folder, so only the solution can supply it.
        byte[] data = Bundle("Hero/Missing", GameAsset.AssetTypes.Object);
        string? solved = null;
        LocalAssetsHelper.SetAssetbundleNotFoundSolution(name =>
        {
            solved = name;
            // The solution saves the bytes itself and returns true. The load is expected to carry
            // on from that save.
            LocalAssetsHelper.StartSaveAssetbundle(name, data);
            return true;
        });

        var asset = Load("Hero/Missing");

        Assert.Equal("hero_missing.assetbundle", solved);
        Assert.Equal("hero_missing", asset!.name);
    }

    [Fact]
    public void MissingBundleWithoutSolutionLogsError()
    {
        Bundle("Hero/Nowhere", GameAsset.AssetTypes.Object);
        bool called = false;

        string output = CaptureLog(log =>
        {
            GameAsset.LoadAsset("Hero/Nowhere", a => called = true);
            // Twenty frames give a failing load time to finish, and the callback must still never
            // fire.
            Frames(20);
        });

        Assert.False(called);
        Assert.Contains("[Error] AssetbundleLoader Loading Faild: Not found hero_nowhere.assetbundle", output);
    }

    [Fact]
    public void QueueKeyServesSecondLoadFromCacheWithoutDownload()
    {
        GameAssetConfig.updateTypes = GameAssetConfig.AssetbundleUpdateTypes.Require;
        Bundle("Hero/Cached", GameAsset.AssetTypes.Object, "web");
        int queue = GameAsset.CacheKey(AssetCacheType.Queue);

        var first = Load("Hero/Cached", queue);
        Object? second = null;
        // No frames run here, so second is set only if the queue cache answers synchronously.
        GameAsset.LoadAsset("Hero/Cached", a => second = a, null, queue);

        Assert.Same(first, second);
        Assert.Equal(1, requests);
        // The dump counts both loads as accesses of one entry.
        Assert.Contains("Queue Cache:Hero/Cached AccessCount:2", GameAsset.DumpAssetbundleCache());
    }

    [Fact]
    public void QueueCacheDepthEvictsLeastAccessed()
    {
        GameAssetConfig.assetBundleLoadType = GameAssetConfig.AssetBundleLoadTypes.Resources;
        int queue = GameAsset.CacheKey(AssetCacheType.Queue);
        string a = ResourceFile("a"), b = ResourceFile("b"), c = ResourceFile("c");
        // Trace: a has 2 accesses (its load plus the cache hit) and b has 1. Loading c goes over
        // the depth of 2, and b, the least accessed, is evicted.
        GameAsset.QueueCacheDepth = 2;
        try
        {
            Load(a, queue);
            Load(b, queue);
            Assert.True(FromCache(a, queue));
            Load(c, queue);

            Assert.True(FromCache(a, queue));
            Assert.True(FromCache(c, queue));
            Assert.False(FromCache(b, queue));
        }
        finally
        {
            // The depth is static, so it is set back to 20 for later tests.
            GameAsset.QueueCacheDepth = 20;
        }
    }

    [Fact]
    public void ClearAssetCacheKeepsExcepts()
    {
        GameAssetConfig.assetBundleLoadType = GameAssetConfig.AssetBundleLoadTypes.Resources;
        int scene = GameAsset.CacheKey(AssetCacheType.ByScene);
        int custom = GameAsset.CacheKey("clear-test");
        string a = ResourceFile("a"), b = ResourceFile("b"), c = ResourceFile("c");
        Load(a, scene);
        Load(b, scene);
        Load(c, custom);

        // Clears the key's entries except those listed. Without a list, as below, the whole key is
        // cleared.
        GameAsset.ClearAssetCache(scene, new List<string> { a });
        GameAsset.ClearAssetCache(custom, new List<string> { c });

        Assert.True(FromCache(a, scene));
        Assert.False(FromCache(b, scene));
        Assert.True(FromCache(c, custom));

        GameAsset.ClearAssetCache(custom);
        Assert.False(FromCache(c, custom));
    }

    [Fact]
    public void CacheKeyOfNameIsFixedAndAboveBuiltIns()
    {
        int first = GameAsset.CacheKey("key-one");

        // Named keys start at 1001 or above. The same name gets the same key, and each new name
        // gets the next one.
        Assert.True(first >= 1001);
        Assert.Equal(first, GameAsset.CacheKey("key-one"));
        Assert.Equal(first + 1, GameAsset.CacheKey("key-two"));
    }

    [Fact]
    public void CacheBundleKeepsDownloadInWwwMap()
    {
        Bundle("Hero/Kept", GameAsset.AssetTypes.Object, "streaming");
        Bundle("Hero/Dropped", GameAsset.AssetTypes.Object, "streaming");

        // The CacheBundle key keeps the bundle's download in wwwMap with one reference. A plain
        // load's entry is gone a few frames later.
        Load("Hero/Kept", GameAsset.CacheKey(AssetCacheType.CacheBundle));
        Load("Hero/Dropped");
        Frames(3);

        Assert.Equal(1, GameAsset.wwwMap["hero_kept.assetbundle"].refCount);
        Assert.False(GameAsset.wwwMap.ContainsKey("hero_dropped.assetbundle"));
    }

    [Fact]
    public void LoadSceneFinishesWithNullAfterLevel()
    {
        Bundle("Town", GameAsset.AssetTypes.Scene, "streaming");
        bool done = false, levelLoaded = false;
        Object? result = null;

        CaptureLog(log =>
        {
            GameAsset.LoadScene("Town", a =>
            {
                result = a;
                // Read inside the callback, so it checks that the level had already loaded when
                // the callback fired.
                levelLoaded = log.ToString().Contains("Loaded level Town");
                done = true;
            });
            RunUntil(() => done);
        });

        // A scene load completes with null rather than with an object.
        Assert.Null(result);
        Assert.True(levelLoaded);
    }

    [Fact]
    public void ResourcesLoadTypeLoadsByPath()
    {
        GameAssetConfig.assetBundleLoadType = GameAssetConfig.AssetBundleLoadTypes.Resources;
        string path = ResourceFile("hero.prefab");

        Assert.Equal(path, Load(path)!.name);
        // A missing path still calls back, with null.
        Assert.Null(Load(Path.Combine(root, "none.prefab")));
    }

    [Fact]
    public void LoadAssetAsyncRunsAsCoroutine()
    {
        Bundle("Hero/Async", GameAsset.AssetTypes.Object, "streaming");
        Object? result = null;
        // The pooled helper only hosts the coroutine.
        var host = MonoInstancePool.GetInstance<LocalAssetsHelper>();

        host.StartCoroutine(GameAsset.LoadAssetAsync("Hero/Async", a => result = a));
        RunUntil(() => result != null);

        Assert.Equal("hero_async", result!.name);
    }

    [Fact]
    public void StartSaveAssetbundleWritesDataThenMarker()
    {
        Bundle("Hero/Save", GameAsset.AssetTypes.Object);
        var node = Node("Hero/Save");
        byte[] data = Encoding.ASCII.GetBytes("UnityFS saved");
        Assert.Equal(LocalAssetsHelper.LocalAssetState.NoExists, LocalAssetsHelper.AssetInLocalState(node));

        LocalAssetsHelper.StartSaveAssetbundle(node, data);
        // The save is done on a later frame, so right after the call the bundle still counts as
        // absent.
        Assert.Equal(LocalAssetsHelper.LocalAssetState.NoExists, LocalAssetsHelper.AssetInLocalState(node));
        Frames(1);

        Assert.Equal(LocalAssetsHelper.LocalAssetState.ExistsAndAuthed, LocalAssetsHelper.AssetInLocalState(node));
        Assert.Equal(data, File.ReadAllBytes(GameAssetConfig.GetPathFromLocal(node.AssetName)));
        // Deleting only the marker leaves the data without its authentication.
        File.Delete(GameAssetConfig.GetPathFromLocal(node.AssetStemp));
        Assert.Equal(LocalAssetsHelper.LocalAssetState.ExistsOnly, LocalAssetsHelper.AssetInLocalState(node));

        // A data file that cannot be written gets no marker.
        Bundle("Hero/Blocked", GameAsset.AssetTypes.Object);
        var blocked = Node("Hero/Blocked");
        // A directory at the data path makes the write fail.
        Directory.CreateDirectory(GameAssetConfig.GetPathFromLocal(blocked.AssetName));
        CaptureLog(log =>
        {
            LocalAssetsHelper.StartSaveAssetbundle(blocked, data);
            Frames(1);
        });
        Assert.False(File.Exists(GameAssetConfig.GetPathFromLocal(blocked.AssetStemp)));
    }

    [Fact]
    public void VerfyLocalAssetsReportsMissing()
    {
        Bundle("Hero/InLocal", GameAsset.AssetTypes.Object, "local");
        Bundle("Hero/InStreaming", GameAsset.AssetTypes.Object, "streaming");
        Bundle("Hero/Lost", GameAsset.AssetTypes.Object);
        var nodes = new List<AssetbundleCatalog.GameAssetNode> { Node("Hero/InLocal"), Node("Hero/InStreaming"), Node("Hero/Lost") };
        List<AssetbundleCatalog.GameAssetNode>? missing = null;

        // Only the bundle found in neither the local nor the streaming folder is reported.
        MonoInstancePool.GetInstance<LocalAssetsHelper>().StartCoroutine(LocalAssetsHelper.VerfyLocalAssets(nodes, false, m => missing = m));
        RunUntil(() => missing != null);

        Assert.Equal(new[] { Node("Hero/Lost") }, missing);
    }

    [Fact]
    public void GenFileMD5Hash()
    {
        string path = Path.Combine(root, "abc.txt");
        File.WriteAllText(path, "abc");

        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", LocalAssetsHelper.GenFileMD5Hash(path));
        // A missing file gives null. The log is captured to keep test output quiet.
        CaptureLog(log => Assert.Null(LocalAssetsHelper.GenFileMD5Hash(Path.Combine(root, "none"))));

        // A custom hashing method replaces the built-in one until it is reset to null.
        LocalAssetsHelper.SetFileMd5AlgorithmMethod(p => "custom " + Path.GetFileName(p));
        try
        {
            Assert.Equal("custom abc.txt", LocalAssetsHelper.GenFileMD5Hash(path));
        }
        finally
        {
            LocalAssetsHelper.SetFileMd5AlgorithmMethod(null);
        }
    }

    [Fact]
    public void SaveDataSyncWritesInChunksOrFails()
    {
        // 50000 bytes whose values wrap round every 256.
        byte[] data = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();
        // Neither "new" nor "dir" exists yet, so the save must create them.
        string path = Path.Combine(root, "new", "dir", "data.bin");

        Assert.True(LocalAssetsHelper.SaveDataSync(path, data));
        Assert.Equal(data, File.ReadAllBytes(path));
        // The target is an existing directory, so the save reports failure.
        CaptureLog(log => Assert.False(LocalAssetsHelper.SaveDataSync(Path.Combine(root, "new"), data)));
    }

    [Fact]
    public void CompareVersionIsNumeric()
    {
        // Compared as numbers: a string comparison would put "10" before "9". An empty version
        // ranks below "2".
        Assert.Equal(1, GameAsset.CompareVersion("10", "9"));
        Assert.Equal(0, GameAsset.CompareVersion("7", "7"));
        Assert.Equal(-1, GameAsset.CompareVersion("", "2"));
    }

    [Fact]
    public void MonoInstancePoolKeepsOneInstanceUntilDestroyed()
    {
        var first = MonoInstancePool.GetInstance<LocalAssetsHelper>("pool-test");
        Assert.Same(first, MonoInstancePool.GetInstance<LocalAssetsHelper>("pool-test"));

        // Once the instance is destroyed, the pool must hand out a fresh one.
        Object.Destroy(first);

        var second = MonoInstancePool.GetInstance<LocalAssetsHelper>("pool-test");
        Assert.NotSame(first, second);
        Assert.True(second != null);
        // Another type under the same name is an instance of its own.
        Assert.True(MonoInstancePool.GetInstance<OtherBehaviour>("pool-test") != null);
    }

    /// <summary>
    /// Exists only as a second MonoBehaviour type for the pool test.
    /// </summary>
    class OtherBehaviour : MonoBehaviour
    {
    }
}
