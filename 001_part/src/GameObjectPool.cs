using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reuses GameObjects. The pool only stores them: callers activate what they take and deactivate
/// what they give back. Pooled objects destroyed in the meantime (say by a scene change) are
/// skipped.
/// </summary>
public class GameObjectPool
{
    readonly Stack<GameObject> pool = new Stack<GameObject>();

    public GameObject TakeOrNew(Func<GameObject> factory)
    {
        while (pool.Count > 0)
        {
            GameObject pooled = pool.Pop();
            if (pooled != null)
            {
                return pooled;
            }
        }
        return factory();
    }

    public void GiveBackToPool(GameObject pooled)
    {
        if (pooled != null)
        {
            pool.Push(pooled);
        }
    }
}
