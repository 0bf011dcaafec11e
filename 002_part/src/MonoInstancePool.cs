using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// MonoBehaviour instance pool.
/// Singleton MonoBehaviours
/// </summary>
public abstract class MonoInstancePool
{
    static GameObject current = null;
    static Dictionary<string, Component> sInstancePool = new Dictionary<string, Component>();
    public static T GetInstance<T>(string sGameObjectName = null) where T : Component
    {
        // A name keys one instance of each type, so two types under one name are two instances.
        string sKey;
        if (null != sGameObjectName)
            sKey = typeof(T).FullName + "/" + sGameObjectName;
        else
            sKey = typeof(T).FullName;

        // Unity's overloaded == treats a destroyed component as null, so a destroyed instance is
        // dropped and recreated.
        if (sInstancePool.ContainsKey(sKey) && null == sInstancePool[sKey])
            sInstancePool.Remove(sKey);

        if (!sInstancePool.ContainsKey(sKey))
        {
            // All pooled components live on one hidden, persistent GameObject. If it is destroyed,
            // the next miss creates a new one.
            if(current == null)
            {
                current = new GameObject("__MonoInstancePool");
                current.hideFlags = HideFlags.HideAndDontSave;
                GameObject.DontDestroyOnLoad(current);   
            }
            
            sInstancePool.Add(sKey, current.AddComponent<T>());
        }

        return sInstancePool[sKey] as T;
    }
}
