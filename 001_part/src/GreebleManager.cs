/*
 * Creates one compute-based greeble builder for each greeble in the item database and drives them
 * all. Setup builds them only when the device supports both instancing and compute shaders. Tick
 * calls each builder's LateTick, and Dispose releases each one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class GreebleManager : ITickable, IDisposable
{
    private GreebleComputeBuilder.Factory builderFactory;

    private List<GreebleComputeBuilder> greeblers = new List<GreebleComputeBuilder>();

    [Inject]
    public void Inject(GreebleComputeBuilder.Factory builderFactory)
    {
        this.builderFactory = builderFactory;
    }

    public void Setup()
    {
        // If either check fails, the list stays empty, so Tick and Dispose have nothing to do.
        if (!SystemInfo.supportsInstancing)
        {
            Debug.Log("[GREEBLE] Greebles not setup, system does not support instancing");
            return;
        }

        if (!SystemInfo.supportsComputeShaders)
        {
            Debug.Log("[GREEBLE] Greebles not setup, system does not support compute shaders");
            return;
        }
        
        // Each Create call also starts that builder's worker thread and allocates its GPU buffers.
        foreach (var greeble in ItemDatabase.singleton.greebles)
        {
            greeblers.Add(builderFactory.Create(greeble));
        }
    }

    public void Tick()
    {
        foreach (var greebleBuilder in greeblers)
        {
            greebleBuilder.LateTick();
        }
    }

    public void Dispose()
    {
        foreach (var greebleBuilder in greeblers)
        {
            greebleBuilder.Dispose();
        }
    }
}
