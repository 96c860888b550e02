/*
 * Two generators seeded 0 must agree on every nextBits and nextFloat value. Each value must stay
 * in its range, and more than 1000 distinct values must appear.
 */
using System.Collections.Generic;
using Xunit;

public class CoralRandomTests
{
    [Fact]
    public void NextBitsAndNextFloat_RepeatPerSeedAndStayInRange()
    {
        CoralRandom first = new CoralRandom();
        CoralRandom second = new CoralRandom();
        first.seed = 0;
        second.seed = 0;
        HashSet<uint> seen = new HashSet<uint>();
        foreach (int n in new int[] { 3, 8, 16, 20, 24 })
        {
            for (int i = 0; i < 1000; ++i)
            {
                uint bits = first.nextBits(n);
                Assert.Equal(second.nextBits(n), bits);
                Assert.InRange(bits, 0u, (1u << n) - 1);
                seen.Add(bits);
                float f = first.nextFloat();
                Assert.Equal(second.nextFloat(), f);
                // 0.99999994f is the largest float below 1, so this checks [0, 1).
                Assert.InRange(f, 0.0f, 0.99999994f);
            }
        }
        Assert.True(seen.Count > 1000);
    }
}
