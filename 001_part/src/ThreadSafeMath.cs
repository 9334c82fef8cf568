using System;

/// <summary>
/// The Mathf roundings the world simulation needs off the main thread. They round as Mathf does:
/// RoundToInt sends halves to the even neighbour, e.g. 2.5 gives 2 and 3.5 gives 4.
/// </summary>
public static class ThreadSafeMath
{
    public static int CeilToInt(float f)
    {
        return (int)Math.Ceiling(f);
    }

    public static int FloorToInt(float f)
    {
        return (int)Math.Floor(f);
    }

    public static int RoundToInt(float f)
    {
        return (int)Math.Round(f);
    }
}
