using Xunit;
namespace SlopeSafePaving.Tests
{
    public sealed class SlopeRuleTests
    {
        // Arrays are [x, z]: [0, 1] west, [1, 0] south, [0, 2] north-west, [2, 2] north-east.
        static float[,] Local(float west, float south, float northWest, float southEast, float northEast)
        { return new float[3, 3] { { 0f, west, northWest }, { south, 0f, 0f }, { southEast, 0f, northEast } }; }

        [Fact]
        public void LocalSurfaceChecksEachTouchingTriangleGradient()
        {
            // The summary's example: rises 0.7 and 0.7 along a triangle's legs pass 45 degrees, 0.8 and 0.7 fail.
            Assert.True(SlopeRule.AllowsLocalSurface(Local(0.7f, 0.7f, 0.7f, 0.7f, 0f), 1f, 45f));
            Assert.False(SlopeRule.AllowsLocalSurface(Local(0.8f, 0.7f, 0.7f, 0.7f, 0f), 1f, 45f));
            // Wider spacing makes the same rises gentler.
            Assert.True(SlopeRule.AllowsLocalSurface(Local(0.8f, 0.7f, 0.7f, 0.7f, 0f), 2f, 45f));
            // The north-east corner touches none of the six triangles; the north-west one does.
            Assert.True(SlopeRule.AllowsLocalSurface(Local(0f, 0f, 0f, 0f, 10f), 1f, 10f));
            Assert.False(SlopeRule.AllowsLocalSurface(Local(0f, 0f, 10f, 0f, 0f), 1f, 10f));
            Assert.False(SlopeRule.AllowsLocalSurface(Local(0f, 0f, 0f, 10f, 0f), 1f, 10f));
        }

        [Fact]
        public void LimitsAndMissingHeightsRefuse()
        {
            // At 90 degrees there is no finite tangent, so even flat ground is refused.
            Assert.False(SlopeRule.AllowsLocalSurface(Local(0f, 0f, 0f, 0f, 0f), 1f, 90f));
            Assert.False(SlopeRule.AllowsLocalSurface(Local(float.NaN, 0f, 0f, 0f, 0f), 1f, 45f));
            Assert.False(SlopeRule.AllowsLocalSurface(new float[2, 3], 1f, 45f));
            Assert.False(SlopeRule.AllowsFootprint(new float[3, 2], 1f, 45f));
            Assert.False(SlopeRule.AllowsFootprint(new float[3, 3] { { 0f, float.NaN, 0f }, { 0f, 0f, 0f }, { 0f, 0f, 0f } }, 1f, 45f));
        }

        [Fact]
        public void FootprintTakesTheSteeperSideAndUsesBordersOnlyAsNeighbours()
        {
            // A V with both sides rising 1 has no central difference but fails 30 degrees on either side.
            Assert.False(SlopeRule.AllowsFootprint(new float[3, 3] { { 0f, 1f, 0f }, { 0f, 0f, 0f }, { 0f, 1f, 0f } }, 1f, 30f));
            // A steep border corner is no neighbour of the inner point.
            Assert.True(SlopeRule.AllowsFootprint(new float[3, 3] { { 10f, 0f, 0f }, { 0f, 0f, 0f }, { 0f, 0f, 0f } }, 1f, 30f));
            // In 4 by 3 both inner points are checked, so a drop beside the second one fails.
            Assert.False(SlopeRule.AllowsFootprint(new float[4, 3] { { 0f, 0f, 0f }, { 0f, 0f, 0f }, { 0f, 0f, 0f }, { 0f, -10f, 0f } }, 1f, 30f));
        }
    }
}
