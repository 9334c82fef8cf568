/*
 * Destroys its GameObject once more than destructionTime seconds have passed since Start, first
 * spawning postDestructionPrefab, if one is set, at the same position and rotation.
 */
using UnityEngine;

public class DestroyAfterTime : MonoBehaviour
{
    public GameObject postDestructionPrefab;
    public float destructionTime;
    private float startTime;

    private void Start()
    {
        startTime = Time.time;
    }
    
    private void Update()
    {
        if (Time.time - startTime > destructionTime)
        {
            if (postDestructionPrefab != null)
            {
                var obj = Instantiate(postDestructionPrefab);
                obj.transform.position = transform.position;
                obj.transform.rotation = transform.rotation;
            }
            Destroy(gameObject);
        }
    }
}
