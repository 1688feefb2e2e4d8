using DesignData.SDS2.Model;
using DesignData.SDS2.Primitives;
using Xunit;
using End = DesignData.SDS2.Model.MemberEnd;

namespace sds2_mcp.Tests;

/// <summary>The spatial tools: members by elevation, by box and on a straight grid line.</summary>
[Collection("server")]
public class SpatialToolsTests(McpServerFixture server)
{
    /// <summary>
    /// In the plane Y = 0 (grid A): beams at Z 120 (1) and 240 (2) from X 0 to 240, a column at
    /// X 240 from Z 0 to 240 (3). In the plane Y = 240 (grid B): a brace from (0, 0) to (240, 120) in
    /// X, Z (4) and a beam at Z 120 from X 0 to 120 (5). Member 6 has no right end.
    /// </summary>
    private static void OpenJob()
    {
        var job = new DesignData.SDS2.Database.Job { Name = "Spatial job" };
        job.MemberList.AddRange([
            Make(1, (0, 0, 120), (240, 0, 120)),
            Make(2, (0, 0, 240), (240, 0, 240)),
            Make(3, (240, 0, 0), (240, 0, 240)),
            Make(4, (0, 240, 0), (240, 240, 120)),
            Make(5, (0, 240, 120), (120, 240, 120)),
            Make(6, (0, 0, 120), null),
        ]);
        // A grid line's view looks along its Z axis; its X axis runs along the line, its Y axis up.
        job.GridLineList.Add(new GridLine
        {
            Handle = new(0), Name = "A", GridType = GridType.Straight,
            ToGlobalCoordinates = new() { YAxis = new() { Z = 1 }, ZAxis = new() { Y = -1 } },
        });
        // View X runs from -60 at the origin, so the bounds 60..180 take model X 0..120 only; view Y is Z.
        job.GridLineList.Add(new GridLine
        {
            Handle = new(1), Name = "B", GridType = GridType.StraightFinite,
            ToGlobalCoordinates = new() { YAxis = new() { Z = 1 }, ZAxis = new() { Y = 1 }, Origin = new() { X = -60, Y = 240 } },
            ViewBounds2D = new() { MinX = 60, MinY = 100, MaxX = 180, MaxY = 360 },
        });
        job.GridLineList.Add(new GridLine { Handle = new(2), Name = "1", GridType = GridType.CurvedFinite });
        McpServerFixture.Open(job);
    }

    private static Member Make(int number, (double X, double Y, double Z) left, (double X, double Y, double Z)? right) => new()
    {
        Handle = new(number),
        Left = new End { Location = new Point3D { X = left.X, Y = left.Y, Z = left.Z } },
        Right = right is { } r ? new End { Location = new Point3D { X = r.X, Y = r.Y, Z = r.Z } } : null,
    };

    private async Task<int[]> Ids(string tool, object arguments) =>
        (await server.PayloadAsync(await server.CallTextAsync(tool, arguments))).EnumerateArray().Select(e => e.GetInt32()).ToArray();

    [Fact]
    public async Task Elevation_range_takes_members_with_both_ends_in_it()
    {
        OpenJob();

        // Ends lying on the bounds count; the column and the brace reach below 120.
        Assert.Equal(new[] { 1, 2, 5 }, await Ids("GetMemberIdsInElevationRange", new { minZ = 120, maxZ = 240 }));
    }

    [Fact]
    public async Task Box_takes_members_inside_it_or_crossing_it()
    {
        OpenJob();

        var box = new { minX = 0, minY = -12, minZ = 120, maxX = 240, maxY = 12, maxZ = 240 };
        // The column is half inside: it crosses the box but is not inside it.
        Assert.Equal(new[] { 1, 2 }, await Ids("GetMemberIdsInsideBoundingBox", box));
        Assert.Equal(new[] { 1, 2, 3 }, await Ids("GetMemberIdsIntersectingBoundingBox", box));
    }

    [Fact]
    public async Task Box_crossing_follows_the_segment_not_its_extent_and_bounds_may_be_reversed()
    {
        OpenJob();

        // The brace runs through X 100..140 at Z 50..70: both its ends lie outside this box.
        var through = new { minX = 140, minY = 250, minZ = 80, maxX = 100, maxY = 230, maxZ = 40 };
        Assert.Equal(new[] { 4 }, await Ids("GetMemberIdsIntersectingBoundingBox", through));
        Assert.Empty(await Ids("GetMemberIdsInsideBoundingBox", through));
        // At X 180..240 the brace is at Z 90..120, above this box, though its extent overlaps it.
        Assert.Empty(await Ids("GetMemberIdsIntersectingBoundingBox", new { minX = 180, minY = 230, minZ = 0, maxX = 240, maxY = 250, maxZ = 40 }));
        Assert.Equal(new[] { 1, 2, 5 }, await Ids("GetMemberIdsInElevationRange", new { minZ = 240, maxZ = 120 }));
    }

    [Fact]
    public async Task Straight_gridline_takes_members_in_its_plane_and_within_finite_bounds()
    {
        OpenJob();

        Assert.Equal(new[] { 1, 2, 3 }, await Ids("GetMemberIdsOnStraightGridline", new { gridlineName = "A" }));
        // The brace lies in grid B's plane but runs past its bounds.
        Assert.Equal(new[] { 5 }, await Ids("GetMemberIdsOnStraightGridline", new { gridlineName = "B" }));
        Assert.Contains("Gridline a not found.", await server.CallErrorAsync("GetMemberIdsOnStraightGridline", new { gridlineName = "a" }));
        Assert.Contains("Gridline 1 is a curved gridline (type: CurvedFinite).",
            await server.CallErrorAsync("GetMemberIdsOnStraightGridline", new { gridlineName = "1" }));
    }
}
