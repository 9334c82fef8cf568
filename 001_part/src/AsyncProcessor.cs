using UnityEngine;

/// <summary>
/// Asynchronous routine handler.
/// </summary>
public class AsyncProcessor : MonoBehaviour
{
}
