/*
 * Collects the indexes of job members whose end-point segment passes an elevation test between
 * minZ and maxZ, then stores them as a member-id-list resource whose returned string is the tool's
 * result. All reading happens in the delegate handed to EnqueueOnMainThread, under one read-only
 * transaction.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using DesignData.SDS2.Detail;
using GeometryUtils;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
public static async Task<string> GetMemberIdsInElevationRange(
        double minZ, double maxZ)
    =>  await EnqueueOnMainThread(() =>
    {
        RequireCurrentJob();
        
        var memberIdsInRange = new List<int>();
        
        using (var readOnlyTransactionForTable =
            new ReadOnlyTransaction(currentJob, writeExceptions: false))
        {
            // Refreshes only the member table before the members are read.
            readOnlyTransactionForTable.RefreshTable(Table.Member);
            
            foreach (var memberHandle in currentJob.Members)
            {
                var memberBrief = MemberBrief.Get(memberHandle);
                // Members without a brief are skipped and never listed.
                if (memberBrief == null) continue;
                
                // Read through dynamic, so X, Y and Z bind at run time and are cast to double; a
                // missing end yields a null point, not a skipped member.
                dynamic startLocation = memberBrief.Left?.Location;
                dynamic endLocation   = memberBrief.Right?.Location;
                
                Point3DData startPoint = startLocation == null
                    ? null
                    : new Point3DData((double)startLocation.X, (double)startLocation.Y, (double)startLocation.Z);
                Point3DData endPoint   = endLocation == null
                    ? null
                    : new Point3DData((double)endLocation.X, (double)endLocation.Y, (double)endLocation.Z);
                
                // Null end points are passed on unchanged, leaving their handling to
                // SegmentInElevation.
                if (Geometry.SegmentInElevation(startPoint, endPoint, minZ, maxZ, Geometry.DefaultTolerance))
                    memberIdsInRange.Add(memberHandle.Index);
            }
        }
        
        // An empty list is still stored, with its count and both bounds.
        return StoreResource(
            "member-id-list",
            memberIdsInRange,
            memberIdsInRange.Count,
            new Dictionary<string, object>
            {
                ["MinZ"] = minZ,
                ["MaxZ"] = maxZ
            });
    });
}
