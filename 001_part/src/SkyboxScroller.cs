/*
 * Scrolls the skybox material's _Offset property by speed per second and resets it to zero once it
 * passes wraparound. The component and property id are fetched in the first Update. If no material
 * is assigned, a copy of the skybox material is made and used.
 */
using UnityEngine;

[RequireComponent(typeof(Skybox))]
public class SkyboxScroller : MonoBehaviour
{
    private Skybox box;
    public Material mat;
    private float val;
    private int id;
    public float speed;
    public float wraparound;
    // Update is called once per frame
    void Update()
    {
        
        if (box == null)
        {
            box = GetComponent<Skybox>();
            id = Shader.PropertyToID("_Offset");
        }
        
        if (mat == null)
        {
            mat = new Material(box.material);
            box.material = mat;
        }

        val += speed * Time.deltaTime;

        if (val > wraparound)
        {
            // The value resets to 0, not to val minus wraparound, so any overshoot is dropped.
            // Example: with wraparound 1, a val of 1.02 becomes 0.
            val = 0;
        }
        
        mat.SetFloat(id, val);
    }
}
