using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Collects the exceptions the game catches, from any thread, for crash reporting. AddToss only
/// queues; BuildTossers, run on the main thread every frame, logs what was queued and keeps it.
/// The newest maxKept exceptions are kept.
/// </summary>
public static class UnityCrashAnalyticsTosser
{
    public const int maxKept = 100;

    static readonly object tossLock = new object();
    static readonly List<Exception> pending = new List<Exception>();
    static readonly List<Exception> kept = new List<Exception>();
    static bool setup;

    /// <summary>
    /// Starts reporting; exceptions queued before it are reported at the next BuildTossers.
    /// </summary>
    public static void Setup()
    {
        lock (tossLock)
        {
            setup = true;
        }
        Debug.Log("[CRASH] Crash analytics ready");
    }

    /// <summary>
    /// Safe from any thread; null is ignored.
    /// </summary>
    public static void AddToss(Exception exception)
    {
        if (exception == null)
        {
            return;
        }
        lock (tossLock)
        {
            pending.Add(exception);
        }
    }

    /// <summary>
    /// Logs the exceptions queued since the last call and moves them to the kept list. Before
    /// Setup they stay queued.
    /// </summary>
    public static void BuildTossers()
    {
        List<Exception> tossing;
        lock (tossLock)
        {
            if (!setup || pending.Count == 0)
            {
                return;
            }
            tossing = new List<Exception>(pending);
            pending.Clear();
            kept.AddRange(tossing);
            if (kept.Count > maxKept)
            {
                kept.RemoveRange(0, kept.Count - maxKept);
            }
        }
        for (int i = 0; i < tossing.Count; i++)
        {
            Debug.LogWarning("[CRASH] Reported exception: " + tossing[i].GetType().Name + ": " + tossing[i].Message);
        }
    }

    /// <summary>
    /// The exceptions kept so far, oldest first, followed by those still queued.
    /// </summary>
    public static Exception[] GetTosses()
    {
        lock (tossLock)
        {
            List<Exception> all = new List<Exception>(kept);
            all.AddRange(pending);
            return all.ToArray();
        }
    }
}
