/// <summary>
/// The coral's own random numbers: a 32-bit linear congruential sequence, so the same seed gives
/// the same run. Every seed, 0 included, gives a varying sequence, since the step always adds an
/// odd constant.
/// </summary>
public class CoralRandom
{
    public uint seed;

    /// <summary>
    /// Returns n random bits (1 to 24) as a number from 0 to 2^n - 1. They are the top bits of the
    /// state, which repeat far less often than the low ones.
    /// </summary>
    public uint nextBits(int n)
    {
        seed = seed * 1664525u + 1013904223u;
        return seed >> (32 - n);
    }

    /// <summary>
    /// Returns a number in [0, 1) with 24 bits of precision.
    /// </summary>
    public float nextFloat()
    {
        return nextBits(24) / 16777216.0f;
    }
}
