using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests : GameTest
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void FitDistanceFramesTheCommentsExample()
    {
        // fov 60, aspect 16/9, a corner at x 1000: about 1160 m.
        Bounds box = new Bounds(Vector3.zero, new Vector3(2000f, 0f, 0f));
        Assert.InRange(IslandOverview.FitDistance(box, 60f, 16f / 9f), 1155f, 1165f);
    }

    // Slices at z 0 and 10 whose left edges are -10 and -6: at z 5 the left edge is -8. Inside, the
    // margin is -0.2; coming back from outside it is 0.5.
    [Theory]
    [InlineData(-7.9f, 5f, -0.2f, true)]
    [InlineData(-8.1f, 5f, -0.2f, true)]
    [InlineData(-7.9f, 5f, 0.5f, false)]
    [InlineData(-7.4f, 5f, 0.5f, true)]
    [InlineData(0f, 10.5f, -0.2f, false)]
    public void RockSilhouetteInterpolatesBetweenSlicesWithHysteresis(float x, float z, float margin, bool inside)
    {
        NomanisanVAB vab = new GameObject("VAB").AddComponent<NomanisanVAB>();
        List<float[]> slices = (List<float[]>)typeof(NomanisanVAB).GetField("slices", Private).GetValue(vab);
        slices.Add(new[] { 0f, -10f, 10f, -10f, 10f });
        slices.Add(new[] { 10f, -6f, 6f, -10f, 10f });
        object result = typeof(NomanisanVAB).GetMethod("InsideRock", Private).Invoke(vab, new object[] { new Vector3(x, 0f, z), margin });
        Assert.Equal(inside, result);
    }

    [Theory]
    [InlineData("1.5, -2, 3", true)]
    [InlineData("1, 2", false)]
    [InlineData("1, NaN, 3", false)]
    [InlineData("1, Infinity, 3", false)]
    public void NumbersTakeExactlyTheCountOfFiniteValues(string line, bool read)
    {
        object result = typeof(NomanisanVAB).GetMethod("Numbers", Private).Invoke(null, new object[] { line, 3 });
        Assert.Equal(read ? new[] { 1.5f, -2f, 3f } : null, result);
    }
}
