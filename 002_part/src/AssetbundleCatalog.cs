using System.Collections.Generic;
using System.IO;

/// <summary>
/// The list of bundles that ships beside them: one bundle a line, "name, size, stamp".
/// </summary>
public class AssetbundleCatalog
{
    public class GameAssetNode
    {
        /// <summary>
        /// The bundle's file name.
        /// </summary>
        public string AssetName;

        /// <summary>
        /// The bundle's byte count.
        /// </summary>
        public long AssetSize;

        /// <summary>
        /// The empty marker file that says a copy of the bundle is complete.
        /// </summary>
        public string AssetStemp;
    }

    Dictionary<string, GameAssetNode> nodes = new Dictionary<string, GameAssetNode>();

    public static AssetbundleCatalog Load(string path)
    {
        var catalog = new AssetbundleCatalog();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] fields = line.Split(',');
            if (fields.Length < 3)
                continue;

            var node = new GameAssetNode();
            node.AssetName = fields[0].Trim();
            node.AssetSize = long.Parse(fields[1].Trim());
            node.AssetStemp = fields[2].Trim();
            catalog.nodes[node.AssetName] = node;
        }

        return catalog;
    }

    public GameAssetNode GetNode(string name)
    {
        GameAssetNode node;
        nodes.TryGetValue(name, out node);
        return node;
    }
}
