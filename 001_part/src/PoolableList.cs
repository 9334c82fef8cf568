/*
 * A list that empties itself when reset for reuse through pooling.
 */
using System.Collections.Generic;
using UnityEngine;


public class PoolableList<T> : List<T>, IPoolable
{
    public void Reset()
    {
        Clear();
    }
}
