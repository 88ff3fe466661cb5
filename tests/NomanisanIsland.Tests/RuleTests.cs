using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests
{
    [Fact]
    public void FitDistanceFramesTheCommentsExample()
    {
        // fov 60, aspect 16/9, a corner at x 1000: about 1160 m.
        Bounds box = new Bounds(Vector3.zero, new Vector3(2000f, 0f, 0f));
        Assert.InRange(IslandOverview.FitDistance(box, 60f, 16f / 9f), 1155f, 1165f);
    }
}
