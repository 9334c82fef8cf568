using System;
using System.Collections.Generic;

/// <summary>
/// One shared pool per type. TakeOrNew hands out a pooled object, or a new one from the factory
/// when the pool is empty; GiveBackToPool resets the object and keeps it for the next taker. An
/// object must not be used after it is given back. Safe to use from several threads.
/// </summary>
public static class ObjectPool<T> where T : class, IPoolable
{
    static readonly Stack<T> pool = new Stack<T>();

    public static T TakeOrNew(Func<T> factory)
    {
        lock (pool)
        {
            if (pool.Count > 0)
            {
                return pool.Pop();
            }
        }
        return factory();
    }

    public static void GiveBackToPool(T pooled)
    {
        if (pooled == null)
        {
            return;
        }
        pooled.Reset();
        lock (pool)
        {
            pool.Push(pooled);
        }
    }
}
