/*
 * Draws a pipe on the client and animates the items inside it. SetSubscription reads points, stack
 * and speed, builds cumulative lengths, a mesh or a growing build animation, one capsule collider
 * per segment and, off the server, a line segment in the subscription's line manager. Each frame
 * UpdateAutoPrefabs places a pooled prefab for every listed item at a point set by its due time,
 * fading those near the ends. ResetView undoes colliders, segment and prefabs so the viewer can be
 * reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PipeViewer : WorldObjectViewer
{
    List<GameObject> prefabs = new List<GameObject>();
    public MeshFilter pipeHolder;
    List<GameObject> colliders;
    public float radius;
    public int vertexCount;
    public int stack;
    float pipeSpeed;
    /// <summary>
    /// Distance from the first point to each point: points (0,0,0), (3,0,0), (3,4,0) give 0, 3, 7.
    /// </summary>
    float[] pipeTotalLength;
    LinkedListNode<LSeg> lineSegmentNode;
    int UID; // "Unique" identifier for this object, represented as an int. Random number but unchanges
    /// <summary>
    /// Nine dither steps; a fade value within gradationWidth of either end picks a partial step.
    /// </summary>
    const int staticGradations = 9;
    const float gradationWidth = 0.11f;
    /// <summary>
    /// Shared by every viewer and filled by the first SetSubscription that finds it null.
    /// </summary>
    private static MaterialPropertyBlock[] staticblocks;
    v3[] usingPipes;

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        if (colliders == null) colliders = new List<GameObject>();
        colliders.Clear();// Remove all colliders if reusing object
        if (subscription.TryGetObjectKey(Pipe.PipePositionKey, out usingPipes)) {
            int count = usingPipes.Length;
            pipeTotalLength = new float[usingPipes.Length];
            pipeTotalLength[0] = 0;
            for(int i =1; i < count; i++)
            {
                pipeTotalLength[i] = pipeTotalLength[i-1]+((usingPipes[i]-usingPipes[i-1]).magnitude);
            }
            if (!manualBuild) {
                // A cl_p key chooses the growing build animation; while that runs, manualBuild
                // keeps a later subscription from replacing its mesh.
                if (subscription.TryGetObjectKey<string>("cl_p", out string placedKey)) {
                    ManualBuildAnim(usingPipes);
                } else {
                    Mesh mesh = MeshHelper.BuildPipeMesh(usingPipes, transform.position, vertexCount, radius,0.5f, 1, false);
                    mesh.RecalculateBounds();
                    pipeHolder.sharedMesh=mesh;
                }
            }
            // Each segment gets a capsule centred on its midpoint, its axis turned onto the
            // segment, its height equal to the segment length.
            for (int i = 1; i < usingPipes.Length; i++) {
                GameObject c = new GameObject("Collider");
                CapsuleCollider coll = c.AddComponent<CapsuleCollider>();
                c.transform.SetParent(transform,false);
                c.transform.SetPositionAndRotation(0.5f * (usingPipes[i] + usingPipes[i - 1]), Quaternion.FromToRotation(Vector3.up, usingPipes[i] - usingPipes[i - 1]));
                coll.radius = radius;
                coll.height = (usingPipes[i] - usingPipes[i - 1]).magnitude;
                colliders.Add(c);
            }
        }
        subscription.TryGetStructKey<int>(Pipe.PipeStackKey, out stack);
        // Only clients register the segment here, and ResetView removes it under the same
        // condition.
        if (!controller.isServer) {
            v3 f = usingPipes[usingPipes.Length - 1];
            controller.GetLineManagerForSub(subscription).AddSegment(
                new Vector2(usingPipes[0].x, usingPipes[0].z),
                new Vector2(f.x, f.z),
                out lineSegmentNode,
                stack);
        }
        subscription.TryGetStructKey<float>(Pipe.PipeSpeedKey, out pipeSpeed);
        subscription.RequestViewUpdate(this);

        if (staticblocks == null)
        {
            staticblocks = new MaterialPropertyBlock[staticGradations];
            for (var i = 0;i < staticGradations; i++)
            {
                staticblocks[i] = new MaterialPropertyBlock();
                staticblocks[i].SetFloat("_Dither", (i+1) / (float)staticGradations);
            }    
        }
        // Offsets each pipe's spin phase so items in different pipes do not rotate in step.
        UID = GetInstanceID();
    }

    /// <summary>
    /// Maps a 0-1 position to a block: t = 0.05 gives floor(0.05*9/0.11) = 4, dither 5/9; t = 0.95
    /// mirrors to 4; the middle gets the last block, dither 1. Negative t counts as 0.
    /// </summary>
    private static MaterialPropertyBlock GetBlock(float t) {
        if(t < gradationWidth)
        {
            int gradation = Mathf.FloorToInt(Mathf.Max(t, 0f)*staticGradations/gradationWidth);
            return staticblocks[gradation];
        } else if(t > 1-gradationWidth)
        {
            int gradation = Mathf.FloorToInt((1-t)*staticGradations/gradationWidth);
            return staticblocks[gradation];
        }
        return staticblocks[staticGradations-1];
    }

    // Destroys the model associated with this pipe, as well as its physics
    public override void ResetView()
    {
        base.ResetView();
        for (int i = 0; i < colliders.Count; i++) {
            Destroy(colliders[i]);
        }
        colliders.Clear();
        if (subscription != null && !controller.isServer) {
            controller.GetLineManagerForSub(subscription).RemoveSegment(lineSegmentNode);
        }
        lineSegmentNode = null;
        manualBuild = false;
        for(int i = 0; i < prefabs.Count; i++)
        {
            Destroy(prefabs[i]);
        }
        prefabs.Clear();
    }

    public override void UpdateView()
    {
        base.UpdateView();
        UpdateAutoPrefabs();
    }
    void Update()
    {
        // Force Update View
        UpdateAutoPrefabs();
    }

    void UpdateAutoPrefabs(){
        if(subscription!=null){
            float t = controller.GetTime();

            // Items due up to backShift seconds ahead are spread over the pipe; speed 2 gives a 2
            // second window.
            float backShift =4f/pipeSpeed;

            // c is the minimum gap between consecutive items in pipe fractions; maximumAllowedT
            // holds the last placed item's value.
            float c = 0.2f;
            float maximumAllowedT = 1+c;
            float totalLength = this.pipeTotalLength[this.pipeTotalLength.Length-1];
            if(subscription.TryGetStructKey("Pipe_Total", out int count)){
                for(int i = 0; i < count; i++){
                    // Get item itself for the item shape/material, and its time
                    subscription.TryGetStructKey(PipeInventory.GetItemKey(i), out int itemID);
                    // Get stack time of pipe
                    Item item = ItemDatabase.singleton.ItemFromType(itemID);
                    // Unknown item types are logged and skipped without moving their prefab.
                    if(item==null){
                        Debug.Log(itemID);
                        continue;
                    }
                    subscription.TryGetStructKey(PipeInventory.GetTimeKey(i), out float st);

                    // Instantiate
                    while(i>=prefabs.Count){
                        // The pool grows to reach index i and shrinks only in ResetView; surplus
                        // prefabs are hidden after the loop.
                        GameObject pre = Instantiate<GameObject>(ItemDatabase.singleton.automationPrefab, transform, false);
                        prefabs.Add(pre);
                    }

                    // pipe's stack time is when the item will appear to "leave" the machine. So backShift it by production time to find the "leaving the conveyor" distance.
                    float targetT = 1-(st-t)/(backShift); // so a targetT of zero is on the surface (just leaving, so picked up by a new machine soon, and targetT of 1 (backShifted by a lot) is just about to spawn.
                    targetT = Mathf.Min(targetT, maximumAllowedT-c); // Clamp it to remain not far beyond the length.
                    
                    // Each item is held at least c below the one before: a first item at 0.9 caps
                    // the next at 0.7, so queued items do not overlap.
                    if(targetT < maximumAllowedT){
                        maximumAllowedT = targetT;
                    }

                    // cache object
                    GameObject obj = prefabs[i];
                    obj.SetActive(true);

                    // With instancing the fade comes from a shared property block; otherwise one
                    // of three material variants is picked, 0.2 within 0.03 of an end, 0.5 within
                    // 0.06, 0.9 elsewhere.
                    if(SystemInfo.supportsInstancing)
                    {
                        MeshRenderer r = obj.GetComponent<RendererReference>().target as MeshRenderer;
                        
                        // Set the material and block proerties right to inject properties directly into shader
                        r.SetPropertyBlock(GetBlock(targetT));
                        r.sharedMaterial = item.GetAutomationMaterial();
                    } else
                    {
                        MeshRenderer r = obj.GetComponent<RendererReference>().target as MeshRenderer;
                        float newT = 0.9f;
                        if(targetT < 0.03f)
                        {
                            newT = 0.2f;
                        }else if(targetT < 0.06f)
                        {
                            newT = 0.5f;
                        }else if(targetT > 0.97f)
                        {
                            newT = 0.2f;
                        }else if(targetT > 0.94f)
                        {
                            newT = 0.5f;
                        }
                        r.sharedMaterial = item.GetAutomationMaterial(newT);
                    }

                    // Find pipe segment that contains targetT
                    for(int j = 1; j <  usingPipes.Length; j++){
                        // Stops at the first point whose cumulative fraction exceeds targetT, or
                        // the last segment: lengths 0, 3, 7 and targetT 0.5 stop at j = 2,
                        // rescaled to (0.5 - 3/7)/(1 - 3/7) = 0.125.
                        float testT = (pipeTotalLength[j]/totalLength);
                        if(testT > targetT || j==usingPipes.Length-1){
                            // If within this segment,
                            float pre = (pipeTotalLength[j-1]/totalLength);
                            // Determine coordinates
                            Quaternion rot = Quaternion.AngleAxis(100f*targetT+4f*Time.time+UID, Vector3.up) * Quaternion.AngleAxis(10f*Mathf.Sin(Time.time*0.4f), Vector3.forward);
                            float addT = Mathf.Sin(targetT*2 + Time.time*0.1f);
                            targetT = (targetT-pre)/(testT-pre);
                            // Transform it between the point at the end, and the point before the end
                            Vector3 pos = Vector3.Lerp(usingPipes[usingPipes.Length-(j-1)-1], usingPipes[usingPipes.Length-j-1], targetT);
                            obj.transform.SetPositionAndRotation(pos + addT * 0.1f * Vector3.up, rot);
                            break;
                        }
                    }
                }

                for(int i = count; i < prefabs.Count; i++){
                    prefabs[i].SetActive(false);
                }
            }
        }
    }

    public float initialDelay;
    public float manualBuildConnectTime;
    public AnimationCurve manualBuildConnectCurve;
    public GameObject endConnectParticles;
    private bool manualBuild;
    private float startTime;
    public void ManualBuildAnim(v3[] usingPipes){
        this.usingPipes = usingPipes;
        manualBuild = true;
        StartCoroutine(manualBuildCoroutine());
    }

    IEnumerator manualBuildCoroutine()
    {
        RebuildHighlight rebuild = gameObject.AddComponent<RebuildHighlight>();
        Mesh mesh = MeshHelper.BuildPipeMesh(usingPipes, transform.position, vertexCount, radius,0.5f, 1, true);
        Mesh animMesh = new Mesh();
        float totalDistance = 0;
        animMesh.vertices = mesh.vertices;
        animMesh.triangles = mesh.triangles;
        animMesh.uv = mesh.uv;
        animMesh.MarkDynamic();
        Vector3[] targetVerts = mesh.vertices;
        int outputVertexCount = vertexCount;
        Vector3[] verts = mesh.vertices;
        List<v3> outputPipePositions = new List<v3>();
        // Rebuilds the centre line from the mesh: each ring holds vertexCount vertices, and the
        // midpoint of its first vertex and the one halfway round is its centre.
        for(int i = 0; i < verts.Length; i+= outputVertexCount){
            outputPipePositions.Add((verts[i]+verts[i+outputVertexCount/2])/2);
        }
        for(int i = 1; i < outputPipePositions.Count; i++)
        {
            totalDistance += (outputPipePositions[i]-outputPipePositions[i-1]).magnitude;
        }
        yield return new WaitForSeconds(initialDelay);
        startTime = Time.time;
        // Over manualBuildConnectTime the curve gives how far along the centre line the growing
        // tip has reached.
        while(Time.time < startTime + manualBuildConnectTime){
            Vector3[] dynamicLevelVertices = animMesh.vertices;
            float t = manualBuildConnectCurve.Evaluate((Time.time-startTime)/manualBuildConnectTime) * (totalDistance) + 0.000001f; // This might be important to quidn out weirdness in slerping
            // For segment AB between points
            float pre = 0;
            float next = 0;
            for(int i = 0; i < verts.Length/outputVertexCount - 1; i++){
                pre = next;
                next += (outputPipePositions[i+1]-outputPipePositions[i]).magnitude;
                float x = 0;
                // A passed segment shows its far ring in full; the segment holding the tip places
                // its far ring x of the way along and folds every later ring onto that same point.
                if(t > next){
                    // Everything in between these is rendered.
                    x = 1;
                    SetCirclePos(dynamicLevelVertices, targetVerts, (i+1)*outputVertexCount, i*outputVertexCount, outputVertexCount, x);
                } else if(t < next && t != pre && t > pre){
                    x = (t-pre)/(next-pre);
                    SetCirclePos(dynamicLevelVertices, targetVerts, (i+1)*outputVertexCount, i*outputVertexCount, outputVertexCount, x);
                    // Prepare the rest of the pipe, for the sake of the build system, even if it isn't visually the best thing to do.
                    for(int k = i+1; k < outputPipePositions.Count; k++){
                        SetCirclePos(dynamicLevelVertices, targetVerts, (k)*outputVertexCount, i*outputVertexCount, outputVertexCount, x);
                    }
                    break;
                }
            }

            animMesh.vertices = dynamicLevelVertices;
            animMesh.RecalculateNormals();
            animMesh.RecalculateBounds();
            pipeHolder.sharedMesh=animMesh;
            yield return new WaitForEndOfFrame();
        }
        
        // After the growth, particles play at the first point aimed along the first segment and
        // the final mesh replaces the animated one.
        GameObject go = Instantiate(endConnectParticles);
        go.transform.position = usingPipes[0];
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, usingPipes[1]-usingPipes[0]);
        go.GetComponent<ParticleSystem>().Play();
        mesh = MeshHelper.BuildPipeMesh(usingPipes, transform.position, vertexCount, radius,0.5f, 1, false);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        pipeHolder.sharedMesh=mesh;
        Destroy(rebuild);
    }

    /// <summary>
    /// Writes num vertices from indexA as a lerp between the ring at indexB and the next ring: num
    /// 8, indexB 16, indexA 32 sets vertices 32-39 between targets 16-23 and 24-31.
    /// </summary>
    void SetCirclePos(Vector3[] editing, Vector3[] target, int indexA, int indexB, int num, float t){
        for(int i = 0; i < num; i++){
            Vector3 A = target[indexB+i];
            Vector3 B = target[indexB+i+num];
            editing[indexA+i] = (Vector3.Lerp(A,B,t));
        }
    }
}
