/*
 * Finds the members whose end-to-end segment lies within, or optionally crosses, an axis-aligned
 * box and stores their indexes as a resource. The scan runs inside a delegate given to
 * EnqueueOnMainThread and reads members under a read-only transaction. The returned string is
 * whatever StoreResource gives back for the collected list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ModelContextProtocol.Server;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;

namespace sds2_mcp
{
    internal sealed partial class SDS2ToolsImpl
    {
        /// <summary>
        /// The six bounds are passed to the geometry tests exactly as given, so minX is expected to
        /// be at most maxX, and likewise for Y and Z.
        /// </summary>
        [McpServerTool(Name = "get_member_ids_by_bounding_box"), Description("Ported from python sds2.utils.get_member_ids_by_bounding_box")]
        public static async Task<string> GetMemberIdsByBoundingBox(
            double minX,
            double minY,
            double minZ,
            double maxX,
            double maxY,
            double maxZ,
            bool includeCrossing)
        {
            return await EnqueueOnMainThread(() =>
            {
                RequireCurrentJob();

                var results = new List<int>();

                using (var txn = new ReadOnlyTransaction(currentJob, false))
                {
                    // The member table is refreshed before the loop walks currentJob.Members.
                    txn.RefreshTable(Table.Member);

                    foreach (var mh in currentJob.Members)
                    {
                        var mb = MemberBrief.Get(mh);
                        // Members without a brief record are skipped and never appear in the
                        // results.
                        if (mb == null) continue;

                        // Location is read dynamically, so X, Y and Z are cast to double at
                        // runtime; a missing end becomes a null point passed on unchanged.
                        dynamic left = mb.Left?.Location;
                        dynamic right = mb.Right?.Location;

                        Point3DData p1 = left == null ? null : new Point3DData((double)left.X, (double)left.Y, (double)left.Z);
                        Point3DData p2 = right == null ? null : new Point3DData((double)right.X, (double)right.Y, (double)right.Z);

                        // includeCrossing picks the test: true uses SegmentIntersectsBox, false
                        // uses SegmentInBox, both with the default tolerance.
                        bool ok = includeCrossing
                            ? GeometryUtils.Geometry.SegmentIntersectsBox(
                                p1, p2,
                                minX, minY, minZ,
                                maxX, maxY, maxZ,
                                GeometryUtils.Geometry.DefaultTolerance)
                            : GeometryUtils.Geometry.SegmentInBox(
                                p1, p2,
                                minX, minY, minZ,
                                maxX, maxY, maxZ,
                                GeometryUtils.Geometry.DefaultTolerance);

                        if (ok)
                            results.Add(mh.Index);
                    }
                }

                // The box and the crossing flag go into the metadata, so the stored list keeps the
                // query that produced it.
                return StoreResource(
                    kind: "member-id-list",
                    payload: results,
                    itemCount: results.Count,
                    metadata: new Dictionary<string, object>
                    {
                        ["MinX"] = minX,
                        ["MinY"] = minY,
                        ["MinZ"] = minZ,
                        ["MaxX"] = maxX,
                        ["MaxY"] = maxY,
                        ["MaxZ"] = maxZ,
                        ["IncludeCrossing"] = includeCrossing
                    });
            });
        }
    }
}
