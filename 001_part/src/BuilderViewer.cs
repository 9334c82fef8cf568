/*
 * Displays a builder. Two wheel transforms ease toward the control point the builder publishes,
 * and highlighting shows a ghost volume over the area where items can land. UpdateView reads the
 * target from the subscription, and Update eases the wheels toward it each frame. The ghost is one
 * static mesh shared by all viewers. Its triangle indices are built on first use, and its
 * world-space vertices are recomputed from the item's BuilderParameters on each highlight, using
 * Builder's placement math.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class BuilderViewer : FreeMovementNodeViewer, IHighlightable
{
    [Header("DemoPosViewer")]
    public GameObject demoPosViewer;

    public float wheelSmoothTime;

    [Header("Wheel X Info")]
    public Transform wheelXTransform;
    public Vector3 wheelXRotationVector;
    public float wheelXDeltaMultiplier;
    /// <summary>
    /// Rest rotation captured in Start; turn angles are applied on top of it.
    /// </summary>
    Quaternion initialXRotation;

    [Header("Wheel Z Info")]
    public Transform wheelZTransform;
    public Vector3 wheelZRotationVector;
    public float wheelZDeltaMultiplier;
    Quaternion initialZRotation;

    //Subscription keys
    public const string SKEY_ControlPos = "builder_controlPos";

    //Mesh Sim vars
    Vector2 wheelVelo;
    Vector2 wheelPos;
    Vector2 targetWheelPos;

    /// <summary>
    /// Shared by every viewer; each highlight rewrites its vertices, so every ghost showing it
    /// changes together.
    /// </summary>
    static Mesh ghostMesh;
    static int[] ghostMeshTriangles;
    static Vector3[] ghostMeshVertices;
    /// <summary>
    /// Points per arc. The vertices form four rows of this many: the near arc and far arc on the
    /// ground, then each of them raised 1.5 units.
    /// </summary>
    const int semiCircleMeshDivisions = 5;

    void Start()
    {
        // The ghost stays hidden until Highlight.
        demoPosViewer.SetActive(false);

        initialXRotation = wheelXTransform.localRotation;
        initialZRotation = wheelZTransform.localRotation;
    }

    public override void UpdateView()
    {
        base.UpdateView();

        //Reads the target wheel position from the control position.
        subscription.TryGetStructKey(SKEY_ControlPos, out v2 targetWheel);
        targetWheelPos = targetWheel.vector2;
    }

	public void Highlight()
	{
        //We use the BuilderParameters to build this mesh.
        SetGhostTransformForItem(demoPosViewer, transform.position, transform.rotation, item);
        demoPosViewer.SetActive(true);
    }

    public void Unhighlight()
    {
        if(demoPosViewer != null)
        {
            demoPosViewer.SetActive(false);
        }
    }

    void Update()
    {
        //The wheels smoothly follow the control position.
        wheelPos = Vector2.SmoothDamp(wheelPos, targetWheelPos, ref wheelVelo, wheelSmoothTime);
        // Angle in degrees is the smoothed control times the multiplier; for example x 0.5 with
        // multiplier 90 turns the wheel 45° about its axis.
        wheelXTransform.localRotation = initialXRotation * Quaternion.AngleAxis(wheelPos.x * wheelXDeltaMultiplier, wheelXRotationVector);
        wheelZTransform.localRotation = initialZRotation * Quaternion.AngleAxis(wheelPos.y * wheelZDeltaMultiplier, wheelZRotationVector);
    }

    public static void SetGhostTransformForItem(GameObject demoPosViewer, Vector3 pos, Quaternion rot, Item item)
    {
        //We use the BuilderParameters to build this mesh.
        BuilderParameters bp = (BuilderParameters)item.buildParameters;
        int divides = semiCircleMeshDivisions;
        int triangleIndex = 0;

        if (ghostMesh == null)
        {
            ghostMesh = new Mesh();
            ghostMeshTriangles = new int[(((divides - 1) * 8) + 4) * 3];
            ghostMeshVertices = new Vector3[divides * 4];

            //Make side triangles
            for (int i = 0; i < divides - 1; i++)
            {
                // With divides 5 this uses vertices 10+i, 15+i and 11+i, joining the raised near
                // row to the raised far row as the top surface.
                ghostMeshTriangles[triangleIndex] = 2 * divides + i;
                ghostMeshTriangles[triangleIndex + 1] = 2 * divides + i + divides;
                ghostMeshTriangles[triangleIndex + 2] = 2 * divides + i + 1;

                ghostMeshTriangles[triangleIndex + 3] = 2 * divides + i + 1;
                ghostMeshTriangles[triangleIndex + 4] = 2 * divides + i + divides;
                ghostMeshTriangles[triangleIndex + 5] = 2 * divides + i + divides + 1;

                triangleIndex += 6;
            }

            //Make back up triangles
            for (int i = 0; i < divides - 1; i++)
            {
                // Joins the near ground row (0..4) to its raised copy (10..14), forming the wall
                // along the near arc.
                ghostMeshTriangles[triangleIndex] = i;
                ghostMeshTriangles[triangleIndex + 1] = i + 2 * divides;
                ghostMeshTriangles[triangleIndex + 2] = i + 1;

                ghostMeshTriangles[triangleIndex + 3] = i + 2 * divides;
                ghostMeshTriangles[triangleIndex + 4] = i + 1 + 2 * divides;
                ghostMeshTriangles[triangleIndex + 5] = i + 1;

                triangleIndex += 6;
            }

            //Make front up triangles
            for (int i = 0; i < divides - 1; i++)
            {
                // Forms the matching wall along the far arc (rows 5..9 and 15..19), wound the
                // other way so it faces out.
                ghostMeshTriangles[triangleIndex] = divides + i;
                ghostMeshTriangles[triangleIndex + 1] = divides + i + 1;
                ghostMeshTriangles[triangleIndex + 2] = divides + i + 2 * divides;

                ghostMeshTriangles[triangleIndex + 3] = divides + i + 2 * divides;
                ghostMeshTriangles[triangleIndex + 4] = divides + i + 1;
                ghostMeshTriangles[triangleIndex + 5] = divides + i + 1 + 2 * divides;

                triangleIndex += 6;
            }

            //Make side edge triangles
            int edgeIndex = 0;

            // End cap at x = 0, joining vertices 0, 5, 15 and 10.
            ghostMeshTriangles[triangleIndex] = edgeIndex;
            ghostMeshTriangles[triangleIndex + 1] = edgeIndex + divides;
            ghostMeshTriangles[triangleIndex + 2] = edgeIndex + divides + 2 * divides;

            ghostMeshTriangles[triangleIndex + 3] = edgeIndex + divides + 2 * divides;
            ghostMeshTriangles[triangleIndex + 4] = edgeIndex + 2 * divides;
            ghostMeshTriangles[triangleIndex + 5] = edgeIndex;

            triangleIndex += 6;

            edgeIndex = divides - 1;

            // End cap at x = 1 (vertices 4, 9, 19 and 14), wound opposite to the first cap.
            ghostMeshTriangles[triangleIndex] = edgeIndex;
            ghostMeshTriangles[triangleIndex + 1] = edgeIndex + divides + 2 * divides;
            ghostMeshTriangles[triangleIndex + 2] = edgeIndex + divides;

            ghostMeshTriangles[triangleIndex + 3] = edgeIndex + divides + 2 * divides;
            ghostMeshTriangles[triangleIndex + 4] = edgeIndex;
            ghostMeshTriangles[triangleIndex + 5] = edgeIndex + 2 * divides;

            // Vertices are assigned before triangles because Unity rejects indices beyond the
            // current vertex count.
            ghostMesh.vertices = ghostMeshVertices;

            ghostMesh.triangles = ghostMeshTriangles;
        }

        //Place vertices
        triangleIndex = 0;
        Vector3 localUp = Vector3.up * 1.5f;

        // For divides 5, target x steps through 0, 0.25, 0.5, 0.75 and 1, spanning the full width
        // at depth 0; the next loop repeats this at depth 1.
        for (int i = 0; i < divides; i++)
        {
            ghostMeshVertices[triangleIndex] = Builder.BuildPosForNormalizedTargetPosition(pos, rot,
                                                        bp.buildOffset, bp.buildDistance, bp.buildWidth,
                                                        new v2(i / (float)(divides - 1), 0));
            ghostMeshVertices[triangleIndex + 2 * divides] = ghostMeshVertices[triangleIndex] + localUp;

            triangleIndex++;
        }

        for (int i = 0; i < divides; i++)
        {
            ghostMeshVertices[triangleIndex] = Builder.BuildPosForNormalizedTargetPosition(pos, rot,
                                                        bp.buildOffset, bp.buildDistance, bp.buildWidth,
                                                        new v2(i / (float)(divides - 1), 1));
            ghostMeshVertices[triangleIndex + 2 * divides] = ghostMeshVertices[triangleIndex] + localUp;

            triangleIndex++;
        }

        // Bounds must be recomputed because the vertices move on each call, or culling would use
        // the old area.
        ghostMesh.vertices = ghostMeshVertices;
        ghostMesh.RecalculateBounds();

        //Set Mesh.
        demoPosViewer.GetComponent<MeshFilter>().sharedMesh = ghostMesh;
        // Passing false keeps the CPU copy, so later highlights can rewrite the vertices.
        ghostMesh.UploadMeshData(false);
        // Vertices are already world positions, so the object transform is reset to identity.
        demoPosViewer.transform.position = Vector3.zero;
        demoPosViewer.transform.localScale = Vector3.one;
        demoPosViewer.transform.rotation = Quaternion.identity;
    }
}
