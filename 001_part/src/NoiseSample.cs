using System;

/// <summary>
/// One noise reading: the value and its derivative. The derivative is taken in the noise's input
/// space and already scaled by the frequency, so for a height field sampled at (world x, world z, 0)
/// derivative.x is the slope along world x and derivative.y the slope along world z.
/// </summary>
[Serializable]
public struct NoiseSample
{
    public float value;
    public v3 derivative;

    /// <summary>
    /// Summing samples sums values and derivatives, so octaves can be stacked.
    /// </summary>
    public static NoiseSample operator +(NoiseSample a, NoiseSample b)
    {
        a.value += b.value;
        a.derivative = a.derivative + b.derivative;
        return a;
    }

    /// <summary>
    /// Scaling a sample scales its derivative too, so the slope matches the scaled value.
    /// </summary>
    public static NoiseSample operator *(NoiseSample a, float b)
    {
        a.value *= b;
        a.derivative = a.derivative * b;
        return a;
    }
}
