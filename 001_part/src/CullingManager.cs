/*
 * Keeps a pool of bounding spheres, one per registered CullingRequester, in a Unity CullingGroup
 * so visible objects can be found and acted on. Requesters take the next free slot on
 * registration. Removal moves the last slot into the freed one and tells the moved requester its
 * new index, so slots stay packed from 0 to usedIndex - 1. Tick refreshes sphere positions at a
 * fixed interval. RequeryVisible must run before ActionOnVisible, which walks only the indices
 * from the last query.
 */
using UnityEngine;

using Zenject;
using System;
using System.Runtime.CompilerServices;

public class CullingManager : IDisposable, ITickable {
    private CullingGroup cullingGroup;
    private BoundingSphere[] spheres;
    private CullingRequester[] requesters;
    int usedIndex = 0;
    private Settings settings;

    [Inject]
    public void Inject(Settings settings) {
        this.settings = settings;
        cullingGroup = new CullingGroup();
        spheres = new BoundingSphere[settings.maxAvailable];
        requesters = new CullingRequester[settings.maxAvailable];
        results = new int[settings.maxAvailable];
        usedIndex = 0;

        // The group keeps a reference to this array, so later writes to its entries (as in Tick)
        // are what it culls against.
        cullingGroup.SetBoundingSpheres(spheres);

        // Toggle off things that are over a distance away

        float[] distances = new float[] { settings.distance };
        cullingGroup.SetBoundingDistances(distances);
    }

    [Serializable]
    public class Settings {
        public float distance;
        public float updateInterval;
        public int maxAvailable;
    }
    
    private float lastTick = 0;

    private int[] results;
    private int totalVisible = 0;

    public void RequeryVisible() {
        totalVisible = cullingGroup.QueryIndices(true, results, 0);
    }

    public void ActionOnVisible(Action<GameObject> action) {
        for (int i = 0; i < totalVisible; ++i) {
            action(requesters[results[i]].gameObject);
        }
    }

    /// <summary>
    /// Appends at usedIndex with a fixed radius of 1 and returns the slot. Returns -1 once all
    /// maxAvailable slots are taken, e.g. the fourth call when maxAvailable is 3.
    /// </summary>
    public int AddRequester(CullingRequester requester) {
        if (usedIndex < spheres.Length) {
            int origIndex = usedIndex;
            spheres[usedIndex] = new BoundingSphere(requester.transform.position, 1f);
            requesters[usedIndex] = requester;
            cullingGroup.SetBoundingSphereCount(usedIndex + 1);
            usedIndex += 1;

            return origIndex;
        } else {
            return -1;
        }
    }

    public void RemoveTransform(int index) {
        // Dispose nulls the group, so removals arriving after it do nothing.
        if (cullingGroup == null) {
            return;
        }
        int usedIndexCopy = usedIndex;
        try {
            cullingGroup.EraseSwapBack(index);

            // Each static swap-back decrements its own counter, so both counters end one lower,
            // and the sphere count shrinks to match.
            CullingGroup.EraseSwapBack<BoundingSphere>(index, spheres, ref usedIndexCopy);
            CullingGroup.EraseSwapBack<CullingRequester>(index, requesters, ref usedIndex);

            cullingGroup.SetBoundingSphereCount(usedIndexCopy);
        }
        catch (Exception e) {
            Debug.Log(string.Format("usedIndex: {0}\tindex: {1}", usedIndex, index));
            throw e;
        }
        if (usedIndexCopy > 0) {
            // Need to also change the index of the one which would have been swapped in
            requesters[index].ChangeIndex(index);
        }
    }
    
    /// <summary>
    /// Positions are copied only when more than updateInterval seconds have passed, not every
    /// frame.
    /// </summary>
    public void Tick() {
        if (Time.time - lastTick > settings.updateInterval) {
            lastTick = Time.time;

            // update all the positions of the bounding spheres
            for (int i = 0; i < usedIndex; ++i) {
                spheres[i] = new BoundingSphere(requesters[i].transform.position, 1f);
            }
        }
    }

    public void Dispose() {
        cullingGroup.Dispose();
        cullingGroup = null;
    }

    public void SetCamera(Camera c) {
        cullingGroup.targetCamera = c;
    }

    public void SetReferenceTransform(Transform t) {
        cullingGroup.SetDistanceReferencePoint(t);
    }
}
