/*
 * Pushes wind speed and direction into global shader properties at Start, in edit mode as well.
 * ResetWind can be called again after the fields change.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SetWindSettings : MonoBehaviour
{
    public float speed;

    public Vector3 direction;
    
    void Start()
    {
        ResetWind();   
    }

    public void ResetWind()
    {
        Shader.SetGlobalFloat("_WindSpeed", speed);

        // w is fixed at 0, so the direction is passed as a plain vector.
        Shader.SetGlobalVector("_WindDirection", new Vector4(direction.x, direction.y, direction.z, 0));
    }
}
