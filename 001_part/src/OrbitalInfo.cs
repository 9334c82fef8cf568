/*
 * Supplies a center and size for OrbitalControl; by default these are the origin and zero.
 */
using UnityEngine;

public class OrbitalInfo : MonoBehaviour
{

    public virtual Vector3 GetCenter()
    {
        return Vector3.zero;    
    }

    public virtual float GetSize()
    {
        return 0.0f;
    }
}
