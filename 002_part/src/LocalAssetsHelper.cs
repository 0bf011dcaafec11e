using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Members carry explicit values from -2 to 4, so any integer that is stored or compared keeps its
/// meaning even if the members are reordered.
/// </summary>
public enum AssetCacheType
{
	CacheBundle		=		-2,		//缓存的Bundle
	NoCache			=		-1,		//不缓存
	Eternal			=		0,		//遊戲期間永久不释放
	ByScene			=		1,		//以场景为周期进行释放/主角死亡时会重置
	ByMainWarrior	=		2,		//以创建/死亡主角为周期，会被释放
	Queue			=		3,		//队列附加释放
	ByStage			=		4,		//以Stage周期作为释放计数
}

/// <summary>
/// 用于本地资源的验证与自动保存
/// </summary>
public class LocalAssetsHelper : MonoBehaviour
{
	/// <summary>
	/// 正在执行的工作类型
	/// </summary>
	public enum kWorkState
	{
		kWS_STOP,
		kWS_WORKING,
	}

	/// <summary>
	/// 工作数据
	/// </summary>
	public class FileData
	{
		public FileData(AssetbundleCatalog.GameAssetNode _asset, byte[] _bytes)
		{
			asset = _asset;
			bytes = _bytes;
		}

		public AssetbundleCatalog.GameAssetNode asset { get; private set; }
		public byte[] bytes { get; private set; }
	}

	/// <summary>
	/// 状态代码
	/// </summary>
	public enum LocalAssetState
	{
		/// <summary>
		/// 存在并且已经认证过
		/// </summary>
		ExistsAndAuthed,

		/// <summary>
		/// 只有资源并没有认证
		/// </summary>
		ExistsOnly,

		/// <summary>
		/// 不存在
		/// </summary>
		NoExists,
	}

	/// <summary>
	/// 当前优先的等级划分
	/// </summary>
	public static int lastestLevelOfLocalAssets
	{
		// The value is kept in PlayerPrefs under a fixed key and reads as -1 until something sets
		// it.
		get { return PlayerPrefs.GetInt("LastestLocalAssetsLevel", -1); }
		set { PlayerPrefs.SetInt("LastestLocalAssetsLevel", value); }
	}

	/// <summary>
	/// 工作状态
	/// </summary>
	private kWorkState WorkState = kWorkState.kWS_STOP;

	/// <summary>
	/// This is an optional hook for recovering a missing asset bundle;
	/// TrySolveAssetbundleNotFoundException returns false while no hook is set.
	/// </summary>
	private static System.Func<string, bool> funcAssetbundlNotFoundSolution;
	/// <summary>
	/// A method set here replaces the built-in MD5 in GenFileMD5Hash for every later call.
	/// </summary>
	public static void SetFileMd5AlgorithmMethod(System.Func<string, string> method) { funcFileMd5Algorithm = method; }
	public static void SetAssetbundleNotFoundSolution(System.Func<string, bool> method) { funcAssetbundlNotFoundSolution = method; }
	public static bool TrySolveAssetbundleNotFoundException(string abName) { return funcAssetbundlNotFoundSolution != null && funcAssetbundlNotFoundSolution(abName); }
	public static bool IsFileInLocal(string path) { return File.Exists(GameAssetConfig.GetPathFromLocal(path)); }
	public static bool IsFileInStreaming(string path) { return GameAssetConfig.funIsInStreamimg(path); }
	/// <summary>
	/// The asset name and type map to a bundle name and then to a catalog node, and presence is
	/// judged by that node's stamp file, not by the bundle data.
	/// </summary>
	public static bool IsAssetInStreaming(string asset, GameAsset.AssetTypes assettype) 
	{
		AssetbundleCatalog.GameAssetNode node = GameAssetConfig.catalog.GetNode(GameAssetConfig.GetAssetbundleName(asset, assettype));
		return GameAssetConfig.funIsInStreamimg(node.AssetStemp);
	}
	public static bool IsAssetbundleInStreaming(string abname)
	{
		AssetbundleCatalog.GameAssetNode node = GameAssetConfig.catalog.GetNode(abname);
		return GameAssetConfig.funIsInStreamimg(node.AssetStemp);
	}
	public static bool IsAssetbundleInStreaming(AssetbundleCatalog.GameAssetNode node)
	{
		return GameAssetConfig.funIsInStreamimg(node.AssetStemp);
	}
	/// <summary>
	/// Local presence is judged by the stamp marker; SaveFile writes that marker only after the
	/// bundle bytes are written successfully.
	/// </summary>
	public static bool IsAssetbundleInLocal(string abname)
	{
		AssetbundleCatalog.GameAssetNode node = GameAssetConfig.catalog.GetNode(abname);
		return File.Exists(GameAssetConfig.GetPathFromLocal(node.AssetStemp));
	}
	public static bool IsAssetbundleInLocal(AssetbundleCatalog.GameAssetNode node)
	{
		return File.Exists(GameAssetConfig.GetPathFromLocal(node.AssetStemp));
	}
	/// <summary>
	/// Creates the directory, truncates or creates the file and writes it in chunks clamped to
	/// 32–40960 bytes. For example, 50000 bytes with the default size are written as 20480, 20480
	/// and 9040. Any exception is logged and yields false; an empty array leaves an empty file.
	/// </summary>
	public static bool SaveDataSync(string path, byte[] abData, int bufferSize = 20480)
	{
		try
		{
			string dirName = Path.GetDirectoryName(path);
			if( !Directory.Exists(dirName) )
				Directory.CreateDirectory(dirName);

			using( FileStream fs = new FileStream(path, FileMode.Create) )
			{
				int writepos = 0;
				int rest = abData.Length;

				bufferSize = Mathf.Clamp(bufferSize, 32, 40 * 1024);
				while( rest > 0 )
				{
					int reqLen = Mathf.Min(bufferSize, rest);
					fs.Write(abData, writepos, reqLen);
					writepos += reqLen;
					rest -= reqLen;
				}

				fs.Flush();
				fs.Close();
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			return false;
		}

		return true;
	}

	/// <summary>
	/// The work runs on the pooled LocalAssetsHelper instance; the returned enumerator does nothing
	/// until the caller iterates or starts it.
	/// </summary>
	public static IEnumerator VerfyLocalAssets( List<AssetbundleCatalog.GameAssetNode> assets, bool checkMd5, Action<List<AssetbundleCatalog.GameAssetNode>> onFinish, Action<float> onProcess = null )
	{
		return MonoInstancePool.GetInstance<LocalAssetsHelper>(null).VerfyLocalAssetsInternal(assets, checkMd5, onFinish, onProcess);
	}

	/// <summary>
	/// 验证资源是否保存成功，以及验证资源是否有问题
	/// </summary>
	/// <param name="assets"></param>
	/// <returns></returns>
	private IEnumerator VerfyLocalAssetsInternal( List<AssetbundleCatalog.GameAssetNode> assets, bool checkMd5, Action<List<AssetbundleCatalog.GameAssetNode>> onFinish, Action<float> onProcess )
	{
		// Collects the nodes found neither locally nor in streaming assets.
		List<AssetbundleCatalog.GameAssetNode> ret = new List<AssetbundleCatalog.GameAssetNode>();
		int count = 0;
		for (int i = 0; i < assets.Count; ++i)
		{
			if (!IsAssetbundleInStreamingOrLocal(assets[i]))
				ret.Add(assets[i]);
			else
			{
				// Only found nodes advance progress and yield a frame, so missing nodes keep it
				// below 1. For example, with 4 nodes and 1 missing, progress peaks at 0.75.
				count++;
				if (onProcess != null)
					onProcess((float)count / assets.Count);

				yield return null;
			}
		}

		// This runs once the loop ends, with an empty list when every node was found or the input
		// was empty.
		onFinish(ret);
	}

	public static bool IsAssetbundleInStreamingOrLocal(AssetbundleCatalog.GameAssetNode asset)
	{
		return IsAssetbundleInLocal(asset) || IsAssetbundleInStreaming(asset);
	}

	/// <summary>
	/// 开始进行资源的本地化
	/// </summary>
	/// <param name="assetNode"></param>
	/// <param name="assetbundle"></param>
	public static void StartSaveAssetbundle(AssetbundleCatalog.GameAssetNode assetNode, byte[] assetbundle)
	{
		// A null node is ignored, which also covers the name overload when the catalog lookup
		// returns null.
		if (assetNode == null)
			return;

		// Skips a node whose AssetName is already queued; the item being written was already
		// dequeued, so it is not matched.
		foreach (var v in queue)
		{
			var fd = v as FileData;
			if (fd != null && fd.asset.AssetName == assetNode.AssetName)
				return;
		}

		queue.Enqueue(new FileData(assetNode, assetbundle));
		// If a save is already running, StartWorking returns and the running save picks this item
		// up when it finishes.
		MonoInstancePool.GetInstance<LocalAssetsHelper>(null).StartWorking();
	}

	public static bool SaveAssetbundleStempFile(AssetbundleCatalog.GameAssetNode assetNode)
	{
		string path = GameAssetConfig.GetPathFromLocal(assetNode.AssetStemp);
		string dir = Path.GetDirectoryName(path);

		if (File.Exists(path))
			return true;

		if (!Directory.Exists(dir))
			Directory.CreateDirectory(dir);

		// Retries only on UnauthorizedAccessException and blocks the calling thread 100 ms each
		// time. It gives up after 102 attempts, about 10 seconds. Other exceptions propagate to
		// the caller; SaveFile catches them.
		for (int i = 0; ; ++i)
		{
			try
			{
				File.WriteAllText(path, "");
			}
			catch (System.UnauthorizedAccessException e)
			{
				if (i > 100)
				{
					Debug.LogException(e);
					return false;
				}

				System.Threading.Thread.Sleep(100);
				continue;
			}
			break;
		}
		
		return true;
	}

	public static void StartSaveAssetbundle(string assetName, byte[] assetbundle)
	{
		var node = GameAssetConfig.catalog.GetNode(assetName);
		StartSaveAssetbundle(node, assetbundle);
	}

	/// <summary>
	/// A static, non-generic queue of FileData shared by all instances, so items are cast when
	/// dequeued.
	/// </summary>
	private static Queue queue = new Queue();
	private static Func<string, string> funcFileMd5Algorithm = null;

	private void StartWorking()
	{
		// Keeps one save running at a time; each finished save calls this again, so the queue
		// drains one item after another.
		if (WorkState != kWorkState.kWS_STOP || queue.Count == 0)
			return;

		FileData data = queue.Dequeue() as FileData;
		StartCoroutine(SaveFile(data));
	}

	private IEnumerator SaveFile(FileData data)
	{
		WorkState = kWorkState.kWS_WORKING;

		// Defers the blocking write to the next frame instead of the caller's frame.
		yield return null;
		// Bundle bytes go under AssetName, while the marker goes under AssetStemp.
		string path = GameAssetConfig.GetPathFromLocal(data.asset.AssetName);
		// The data is written before its marker, and the marker only when the data was written, so
		// a marker never stands beside a failed or partial file. A marker that cannot be written is
		// logged, and the queue goes on.
		try
		{
			if (SaveDataSync(path, data.bytes))
				SaveAssetbundleStempFile(data.asset);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
		// The state must return to stop before StartWorking, or the next queued item would be
		// refused.
		WorkState = kWorkState.kWS_STOP;
		StartWorking();
	}

	/// <summary>
	/// A missing bundle file gives NoExists, a bundle without its marker gives ExistsOnly, and both
	/// present gives ExistsAndAuthed.
	/// </summary>
	public static LocalAssetState AssetInLocalState (AssetbundleCatalog.GameAssetNode assetNode)
	{
		if (!File.Exists(GameAssetConfig.GetPathFromLocal(assetNode.AssetName)))
			return LocalAssetState.NoExists;

		if (!File.Exists(GameAssetConfig.GetPathFromLocal(assetNode.AssetStemp)))
			return LocalAssetState.ExistsOnly;

		return LocalAssetState.ExistsAndAuthed;
	}

	public static string GenFileMD5Hash(string fullpath)
	{
		/// 自定义对文件进行Md5
		if (funcFileMd5Algorithm != null)
		{
			return funcFileMd5Algorithm(fullpath);
		}
		/// end 自定义对文件进行Md5

		string result = "";
		string md5 = "";
		byte[] hash;
		FileStream file = null;
		MD5CryptoServiceProvider md5Maker = new MD5CryptoServiceProvider();

		try
		{
			// FileShare.Read lets other readers keep the file open during hashing.
			file = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read);
			hash = md5Maker.ComputeHash(file);
			md5 = BitConverter.ToString(hash);
			md5 = md5.Replace("-", "");
			result = md5;
		}
		catch (Exception ex)
		{
			Debug.LogError("Md5 Maker Error >> " + ex.Message);
			// Errors return null rather than an empty string, so callers can tell a failure from a
			// hash.
			return null;
		}
		finally
		{
			if (file != null)
				file.Close();
			md5Maker.Dispose();
		}

		// The 16 hash bytes become 32 lowercase hex characters with the dashes removed.
		return result.ToLower();
	}
}
