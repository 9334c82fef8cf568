// Stand-in for PAParticleField, a third-party particle-field asset that keeps its particles around a
// target camera: here it only keeps the camera it is given and draws nothing.
using UnityEngine;

public class PAParticleField : MonoBehaviour
{
    public Camera targetCamera;
}
