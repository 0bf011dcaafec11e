/*
 * Keeps loaded Unity assets in memory under integer cache keys, so later lookups by asset name can
 * return them without loading again. Keys below 1000 select one of five per-type lists built in
 * the static constructor, while keys from CacheKey(string) start at 1001 and each map to a single
 * slot in customCacheSet. CacheAsset adds entries, TryFindAsset searches every list and then the
 * custom slots and raises access counts, ClearCache and ClearAllCache drop entries, and DumpCache
 * reports sizes, also reading GameAsset.wwwMap. All state is static and shared by every caller.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

internal class AssetCache
{
    /// <summary>
    /// One cached entry. accessCount starts at 1, rises on each hit in TryFindAsset and decides
    /// which Queue entry is evicted first; size is summed by DumpCache, which divides it by 1024 to
    /// print Kb.
    /// </summary>
    public class CacheNode
    {
        public string assetName = "";
        public UnityEngine.Object asset = null;
        public int accessCount = 1;
        public float size = 0;
    }
    /// <summary>
    /// Last custom key handed out. CacheKey(string) increments before use, so the first custom key
    /// is 1001 and custom keys stay apart from type keys below 1000.
    /// </summary>
    static int keyGener = 1000;  
    static Dictionary<string, int> customKeys = new Dictionary<string, int>();
    static AssetCacheType[] CACHE_TYPES;
    /// <summary>
    /// Maximum number of entries in the Queue list; the QueueDepth setter clamps it to at least 1.
    /// </summary>
    static int __QueueDepth = 20;

    /// <summary>
    /// Per-type lists keyed by the int value of each AssetCacheType. The constructor adds one list
    /// per type, so any key below 1000 used elsewhere must be one of those values or the dictionary
    /// indexer throws KeyNotFoundException.
    /// </summary>
    static Dictionary<int, List<CacheNode>> cacheSet = null;
    static Dictionary<int, CacheNode> customCacheSet = null;

    static AssetCache()
    {
        CACHE_TYPES = new AssetCacheType[]{ AssetCacheType.ByScene, 
                AssetCacheType.ByMainWarrior,  AssetCacheType.Queue, AssetCacheType.Eternal,AssetCacheType.ByStage};
        cacheSet = new Dictionary<int, List<CacheNode>>(CACHE_TYPES.Length);
        foreach (AssetCacheType type in CACHE_TYPES)
        {
            cacheSet.Add((int)type, new List<CacheNode>());
        }
        customCacheSet = new Dictionary<int, CacheNode>();
    }
    // Reserve 1000 Key for user custom cache
    public static int CacheKey(string customKey)
    {
        int cacheID;
        // The same string always returns the key it was first given: the first two new strings get
        // 1001 and 1002, and asking for the first again returns 1001.
        if (!customKeys.TryGetValue(customKey, out cacheID))
        {
            keyGener++;
            customKeys.Add(customKey, keyGener);
            return keyGener;
        }
        return cacheID;
    }
    public static int CacheKey(AssetCacheType cacheType)
    {
        return (int)cacheType;
    }
    public static int QueueDepth
    {
        get { return __QueueDepth; }
        set { __QueueDepth = Math.Max(1, value); }
    }
    public static string DumpCache()
    {
        StringBuilder sb = new StringBuilder();
        float totalSize = 0;
        sb.AppendLine(">>>>>>>>>>>>>>>> Assetbundle Cache Dump Begin <<<<<<<<<<<<<<<<<");
        // Totals are kept in bytes and only scaled when printed: a 2048-byte node shows as 2.00Kb,
        // and the final line divides by 1024 twice to give Mb.
        foreach (AssetCacheType type in CACHE_TYPES)
        {
            var lst = cacheSet[(int)type];
            float tSize = 0;
            foreach (var ci in lst)
            {
                tSize += ci.size;
                sb.AppendLine(string.Format("{0} Cache:{1} AccessCount:{2} Size:{3:f2}Kb Asset:{4}",
                            type, ci.assetName, ci.accessCount, ci.size / 1024, ci.asset != null ? ci.asset.name : "null"));
            }
            sb.AppendLine(string.Format("{0} Cached Count:{1} Size:{2:f2}Kb", type, lst.Count, tSize / 1024));
            totalSize += tSize;
        }
        // dump custom key cache
        {
            float cusSize = 0;
            // Iterates customKeys rather than customCacheSet, so slots of keys not made by
            // CacheKey(string) are counted below but not listed individually.
            foreach (var kv in customKeys)
            {
                CacheNode ci;
                if (customCacheSet.TryGetValue(kv.Value, out ci))
                {
                    cusSize += ci.size;
                    sb.AppendLine(string.Format("Custom Cache:{0} asset:{1} AccessCount:{2} Size:{3:f2}Kb Asset:{4}",
                            kv.Key, ci.assetName, ci.accessCount, ci.size / 1024, ci.asset != null ? ci.asset.name : "null"));
                }
            }
            sb.AppendLine(string.Format("Custom Cached Count:{0} Size:{1:f2} Kb", customCacheSet.Count, cusSize / 1024));
            totalSize += cusSize;
        }
        // dump www cache
        {
            float cusSize = 0;
            foreach (var kv in GameAsset.wwwMap)
            {
                // A bundle adds to the total only once it is done and its downloaded bytes exist;
                // otherwise it adds 0 but is still listed.
                float bytes = kv.Value.isDone && kv.Value.www != null && kv.Value.www.bytes != null ? kv.Value.www.bytes.Length : 0;
                cusSize += bytes;
                sb.AppendLine(string.Format("WWW Bundler:{0} RC:{1} isDone:{2} Size:{3:f2}Kb",
                            kv.Key, kv.Value.refCount, kv.Value.isDone, bytes / 1024));
            }
            sb.AppendLine(string.Format("WWW Bundler Cached Count:{0} Size:{1:f2} Kb", GameAsset.wwwMap.Count, cusSize / 1024));
            totalSize += cusSize;
        }
        sb.AppendLine(string.Format(">>>>>>>>>>>>>>>> Assetbundle Cache Dump Finished Total Size:{0:f3}Mb <<<<<<<<<<<<<<<<<", totalSize / 1024 / 1024));

        return sb.ToString();
    }
    public static bool CacheAsset(string assetName, UnityEngine.Object asset, float size, int cacheKey)
    {
        // Returns false for non-positive keys, null assets or empty names; every other call
        // returns true, including one whose name is already cached.
        if (cacheKey <= 0 || asset == null || string.IsNullOrEmpty(assetName))
        {
            return false;
        }
        if (cacheKey < 1000)
        {
            var lst = cacheSet[cacheKey];
            // A name already in this list is kept as it is: the new asset and size are ignored and
            // its access count is not reset.
            foreach (var ci in lst)
            {
                if (ci.assetName == assetName)
                {
                    return true;
                }
            }
            CacheNode cINew = new CacheNode();
            cINew.size = size;
            cINew.asset = asset;
            cINew.assetName = assetName;
            // Only the Queue type is bounded, and it evicts before adding until there is room.
            // Each pass finds the smallest accessCount and removes the first node holding it: with
            // depth 2 and counts [3, 1], the node with 1 goes and the new node enters at 1.
            if (cacheKey == (int)AssetCacheType.Queue)
            {
                while (lst.Count >= QueueDepth)
                {
                    int min = 99999999;
                    foreach (var node in lst)
                    {
                        if (node.accessCount < min)
                        {
                            min = node.accessCount;
                        }
                    }
                    for (int i = 0; i < lst.Count; ++i)
                    {
                        if (lst[i].accessCount <= min)
                        {
                            // The reference is cleared before removal so the dropped node no
                            // longer holds the asset.
                            lst[i].asset = null;
                            lst.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            lst.Add(cINew);
            return true;
        }
        // customCacheSet holds one node per custom key: the most recent asset name stored under
        // it.
        CacheNode ci1;
        if (customCacheSet.TryGetValue(cacheKey, out ci1))
        {
            // Storing the same name again leaves the node and its access count alone; a different
            // name replaces every field and restarts the count at 1.
            if (ci1.assetName != assetName)
            {
                ci1.assetName = assetName;
                ci1.accessCount = 1;
                ci1.size = size;
                ci1.asset = asset;
            }
        }
        else
        {
            ci1 = new CacheNode();
            ci1.assetName = assetName;
            ci1.accessCount = 1;
            ci1.size = size;
            ci1.asset = asset;

            customCacheSet.Add(cacheKey, ci1);
        }
        return true;
    }
    public static void ClearCache(int cacheKey, List<string> excepts)
    {
        // Keys below 1 are ignored; keys from 1 to 999 clear a type list, and 1000 or more clear a
        // custom slot.
        if (cacheKey < 1) { return; }
        if (cacheKey < 1000)
        {
            var lst = cacheSet[cacheKey];
            if (excepts == null || excepts.Count == 0)
            {
                foreach (var node in lst)
                {
                    node.asset = null;
                }
                lst.Clear();
            }
            else
            {
                CacheNode ci = null;
                // Because nodes are removed while walking forward, the index steps back after each
                // RemoveAt so the element that shifted into slot i is not skipped.
                for (int i = 0; i < lst.Count; ++i)
                {
                    ci = lst[i];
                    if (excepts.Contains(ci.assetName))
                    {
                        continue;
                    }
                    ci.asset = null;
                    lst.RemoveAt(i);
                    i--;
                }
            }
        }
        else
        {
            CacheNode ci;
            if (customCacheSet.TryGetValue(cacheKey, out ci))
            {
                // A custom slot is removed unless its current asset name is in excepts.
                if (excepts == null || excepts.Count == 0 || !excepts.Contains(ci.assetName))
                {
                    customCacheSet.Remove(cacheKey);
                }
            }
        }
    }
    public static void ClearAllCache()
    {
        // Empties every type list and every custom slot at once, with no exception list.
        foreach (var kv in cacheSet)
        {
            kv.Value.Clear();
        }
        customCacheSet.Clear();
    }
    /// <summary>
    /// Delegates to TryFindAsset, which searches every type list and then every custom slot.
    /// </summary>
    public static bool TryGetAsset(string name, out UnityEngine.Object asset, int cacheKey)
    {
        return TryFindAsset(name, out asset);
    }
    public static bool TryFindAsset(string name, out UnityEngine.Object asset)
    {
        asset = null;
        // Lists are searched in CACHE_TYPES order and the first live match wins, so a name cached
        // under several types resolves to the earliest type in that order. A matching node whose
        // asset compares equal to null, as a destroyed Unity object does, is dropped and the
        // search goes on.
        foreach (AssetCacheType type in CACHE_TYPES)
        {
            var lst = cacheSet[(int)type];
            for (int i = 0; i < lst.Count; ++i)
            {
                if (lst[i].assetName == name)
                {
                    if (lst[i].asset == null)
                    {
                        lst.RemoveAt(i);
                        --i;
                        continue;
                    }
                    lst[i].accessCount++;
                    asset = lst[i].asset;
                    return true;
                }
            }
        }
        // Custom slots are searched only after every type list misses; the first slot with the
        // name is returned and its count raised.
        foreach (var ci in customCacheSet.Values)
        {
            if (ci.assetName == name)
            {
                asset = ci.asset;
                ci.accessCount++;
                return true;
            }
        }

        return false;
    }
}
