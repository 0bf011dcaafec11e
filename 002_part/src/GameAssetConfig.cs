using System;
using System.IO;

/// <summary>
/// Where bundles are found and how they load. The game sets the roots and the catalog at start.
/// </summary>
public static class GameAssetConfig
{
    public enum AssetBundleLoadTypes
    {
        File,
        WWW,
        Resources,
    }

    public enum AssetbundleUpdateTypes
    {
        Pre,
        Semi,
        Require,
    }

    public static AssetBundleLoadTypes assetBundleLoadType = AssetBundleLoadTypes.File;
    public static AssetbundleUpdateTypes updateTypes = AssetbundleUpdateTypes.Pre;
    public static AssetbundleCatalog catalog;

    public static string streamingRoot;
    public static string localRoot;
    public static string httpRoot;

    /// <summary>
    /// Whether a name is in the streaming folder; by default the file exists there.
    /// </summary>
    public static Func<string, bool> funIsInStreamimg = name => File.Exists(Path.Combine(streamingRoot, name));

    public static string streamingRootUrl
    {
        get { return new Uri(Path.GetFullPath(streamingRoot)).AbsoluteUri; }
    }

    public static string localRootUrl
    {
        get { return new Uri(Path.GetFullPath(localRoot)).AbsoluteUri; }
    }

    public static string GetPathFromLocal(string name)
    {
        return Path.Combine(localRoot, name);
    }

    public static string CombineAssetbundleUrl(string root, string name)
    {
        return root.TrimEnd('/') + "/" + name;
    }

    public static string GetAssetbundleHttpUrl(string name)
    {
        return CombineAssetbundleUrl(httpRoot, name);
    }

    /// <summary>
    /// An asset "Prefabs/Hero" is in "prefabs_hero.assetbundle"; a scene "Town" in "Town.unity3d".
    /// </summary>
    public static string GetAssetbundleName(string assetName, GameAsset.AssetTypes assetType)
    {
        if (assetType == GameAsset.AssetTypes.Scene)
            return assetName + ".unity3d";

        return assetName.ToLower().Replace('/', '_') + ".assetbundle";
    }
}
