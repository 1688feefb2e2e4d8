using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using DesignData.SDS2.Database;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Python;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace sds2_mcp;

sealed internal partial class SDS2ToolsImpl
{
    // =========================================================================
    //  TOP-LEVEL COLUMN VALIDATION (throws McpProtocolException on bad names)
    // =========================================================================
    static void ValidateConnectionMaterialScheduleColumns(
        List<(int, int, string, CreatedMaterialRefs)> matches,
        IReadOnlyList<string> matCols, IReadOnlyList<string> boltCols, IReadOnlyList<string> weldCols)
    {
        // get sample objects to validate column names
        if (matCols != null)
        {
            // Stays null unless some match's first material handle resolves to an existing member
            // with an in-range index. Only the first handle of each match is tried, so a match
            // whose first handle is stale is skipped even if its later handles are valid.
            Material? sampleMaterial = null;
#pragma warning disable CS8600
#pragma warning disable CS8602
            foreach (var (_, _, _, refs) in matches)
            {
                var refHandle = refs.Materials.FirstOrDefault();
                if (refHandle == null) continue;
                var m = Member.Get(new MemberHandle(refHandle.MemberNumber));
                var list = m?.GetMaterial();
                if (list != null && refHandle.MaterialIndex >= 0 && refHandle.MaterialIndex < list.Count)
                { sampleMaterial = list[refHandle.MaterialIndex]; break; }
            }
            // Select is lazy and FirstOrDefault stops at the first column with a non-null error,
            // so later columns are never checked. For columns ["A", "B"] where only B fails, the
            // message is "B: " followed by that error.
            var bad = matCols.Select(col => (col, err: ValidateMaterialScheduleColumn(col, sampleMaterial)))
                            .FirstOrDefault(x => x.err != null);
            // If no column fails, FirstOrDefault returns the default tuple, whose col is null, so
            // no exception is thrown.
            if (bad.col != null) throw new McpProtocolException(bad.col + ": " + bad.err);
#pragma warning restore CS8600
#pragma warning restore CS8602
        }
        // Repeats the material check for bolts: the sample comes from the first in-range
        // BoltIndex, and the first failing column throws.
        if (boltCols != null)
        {
            Bolt? sampleBolt = null;
#pragma warning disable CS8600
#pragma warning disable CS8602
            foreach (var (_, _, _, refs) in matches)
            {
                var h = refs.Bolts.FirstOrDefault();
                if (h == null) continue;
                var m = Member.Get(new MemberHandle(h.MemberNumber));
                var list = m?.GetBolts();
                if (list != null && h.BoltIndex >= 0 && h.BoltIndex < list.Count)
                { sampleBolt = list[h.BoltIndex]; break; }
            }
            var bad = boltCols.Select(col => (col, err: ValidateBoltScheduleColumn(col, sampleBolt)))
                              .FirstOrDefault(x => x.err != null);
            if (bad.col != null) throw new McpProtocolException(bad.col + ": " + bad.err);
#pragma warning restore CS8600
#pragma warning restore CS8602
        }
        // Repeats the material check for welds, using WeldIndex against the member's weld list.
        if (weldCols != null)
        {
            Weld? sampleWeld = null;
#pragma warning disable CS8600
#pragma warning disable CS8602
            foreach (var (_, _, _, refs) in matches)
            {
                var h = refs.Welds.FirstOrDefault();
                if (h == null) continue;
                var m = Member.Get(new MemberHandle(h.MemberNumber));
                var list = m?.GetWelds();
                if (list != null && h.WeldIndex >= 0 && h.WeldIndex < list.Count)
                { sampleWeld = list[h.WeldIndex]; break; }
            }
            var bad = weldCols.Select(col => (col, err: ValidateWeldScheduleColumn(col, sampleWeld)))
                              .FirstOrDefault(x => x.err != null);
            if (bad.col != null) throw new McpProtocolException(bad.col + ": " + bad.err);
        }
#pragma warning restore CS8600
#pragma warning restore CS8602
    }

    // =========================================================================
    //  ROW-BUILDER HELPERS
    // =========================================================================

    static Dictionary<string, object?> ConnectionMaterialScheduleRowBase(
        int connectionMemberNumber, int connectionEnd, string designedConnectionType,
        int owningMemberNumber, string itemKind, int itemIndex) =>
        new Dictionary<string, object?> {
            ["ConnectionMemberNumber"] = connectionMemberNumber,
            ["ConnectionEnd"] = connectionEnd,
            ["DesignedConnectionType"] = designedConnectionType,
            ["OwningMemberNumber"] = owningMemberNumber,
            ["ItemKind"] = itemKind,
            ["ItemIndex"] = itemIndex
        };

    /// <summary>
    /// Adds one row per material handle that still resolves. A handle is dropped without error if
    /// its member is gone or its index falls outside the member's material list.
    /// </summary>
    static void AppendConnectionMaterialRows(
        List<Dictionary<string, object?>> rows,
        int connectionMemberNumber, int connectionEnd, string designedConnectionType,
        List<MaterialHandle> materials, IReadOnlyList<string> columns)
    {
        foreach (var handle in materials)
        {
            Member member = Member.Get(new MemberHandle(handle.MemberNumber));
            var list = member?.GetMaterial();
            if (list == null || handle.MaterialIndex < 0 || handle.MaterialIndex >= list.Count) continue;
            var material = list[handle.MaterialIndex];
            var row = ConnectionMaterialScheduleRowBase(connectionMemberNumber, connectionEnd, designedConnectionType, handle.MemberNumber, "Material", handle.MaterialIndex);
            foreach (var col in columns)
            {
                // The evaluator returns its own key, so the stored key need not equal the
                // requested column name. A key that matches a base field or an earlier column
                // overwrites that value.
                var (key, val) = Instance!.EvalMaterialScheduleColumn(handle.MemberNumber, handle.MaterialIndex, material, col);
                row[key] = val;
            }
            rows.Add(row);
        }
    }

    /// <summary>
    /// Unlike the material and weld helpers, this does not resolve the handle first. Every bolt
    /// handle yields a row, and evaluation receives only the member number and bolt index.
    /// </summary>
    static void AppendConnectionBoltRows(
        List<Dictionary<string, object?>> rows,
        int connectionMemberNumber, int connectionEnd, string designedConnectionType,
        List<BoltHandle> bolts, IReadOnlyList<string> columns)
    {
        foreach (var handle in bolts)
        {
            var row = ConnectionMaterialScheduleRowBase(connectionMemberNumber, connectionEnd, designedConnectionType, handle.MemberNumber, "Bolt", handle.BoltIndex);
            foreach (var col in columns)
            {
                var (key, val) = Instance!.EvalBoltScheduleColumn(handle.MemberNumber, handle.BoltIndex, col);
                row[key] = val;
            }
            rows.Add(row);
        }
    }

    /// <summary>
    /// Drops welds whose member is missing or whose WeldIndex is out of range, in the same way as
    /// materials.
    /// </summary>
    static void AppendConnectionWeldRows(
        List<Dictionary<string, object?>> rows,
        int connectionMemberNumber, int connectionEnd, string designedConnectionType,
        List<WeldHandle> welds, IReadOnlyList<string> columns)
    {
        foreach (var handle in welds)
        {
            // Fetches the member so the Weld object itself can be passed to the column evaluator
            // along with its number and index.
            Member member = Member.Get(new MemberHandle(handle.MemberNumber));
            var list = member?.GetWelds();
            if (list == null || handle.WeldIndex < 0 || handle.WeldIndex >= list.Count) continue;
            var weld = list[handle.WeldIndex];
            var row = ConnectionMaterialScheduleRowBase(connectionMemberNumber, connectionEnd, designedConnectionType, handle.MemberNumber, "Weld", handle.WeldIndex);
            foreach (var col in columns)
            {
                var (key, val) = Instance!.EvalWeldScheduleColumn(handle.MemberNumber, handle.WeldIndex, weld, col);
                row[key] = val;
            }
            rows.Add(row);
        }
    }

    // =========================================================================
    //  GetConnectionMaterialSchedule
    // =========================================================================

    public static async Task<List<Dictionary<string, object?>>> GetConnectionMaterialSchedule(
        string? memberNumbersResource,
        MemberEnd? end,
        ConnectionType? connectionType,
        IReadOnlyList<string>? materialColumns,
        IReadOnlyList<string>? boltColumns,
        IReadOnlyList<string>? weldColumns,
        IReadOnlyList<string>? groupBy)
    {
        // The whole lookup, including reading storedResources, runs inside the delegate given to
        // EnqueueOnMainThread, and its result is awaited.
        return await EnqueueOnMainThread<List<Dictionary<string, object?>>>(() =>
        {
            // --- gather member IDs ---
            List<int> memberIds;
            // A null or empty resource name means every member gathered by GatherAllMemberIds.
            if (string.IsNullOrEmpty(memberNumbersResource))
            {
                memberIds = GatherAllMemberIds();
            }
            else
            {
                // The named resource must exist, its Kind must be exactly "member-id-list"
                // (case-sensitive), and its payload must be a List<int>. Each failed check throws
                // McpProtocolException.
                if (!storedResources.TryGetValue(memberNumbersResource, out var stored))
                    throw new McpProtocolException(
                        $"Resource {memberNumbersResource} not found.");
                if (!string.Equals(stored.Kind, "member-id-list", StringComparison.Ordinal))
                    throw new McpProtocolException(
                        $"Resource kind must be 'member-id-list' but was '{stored.Kind}'.");
                if (stored.Payload is not List<int> ids)
                    throw new McpProtocolException(
                        $"Resource payload for {memberNumbersResource} is not a member number list.");
                memberIds = ids;
            }

            // Hands the resolved ids to the overload that takes a List<int>. The stored list
            // object itself is passed on.
            return GetConnectionMaterialSchedule(
                memberIds, end, connectionType,
                materialColumns, boltColumns, weldColumns, groupBy);
        });
    }

    // =========================================================================
    //  GROUPING HELPER — optionally emits a <col>s list column per group
    //  via identityListColumn (e.g. "Key" or "ConnectionMemberNumber").
    // =========================================================================
    static List<Dictionary<string, object?>> GroupScheduleRows(
        List<Dictionary<string, object?>> rows, IReadOnlyList<string> groupByColumns, string? identityListColumn = null, int identityListCap = 50)
    {
        // An empty groupBy throws even when rows is empty.
        if (groupByColumns.Count == 0)
            throw new McpProtocolException("groupBy must name at least one column.");
        // One pass: bucket rows by a composite key built from the groupBy values.
        var order = new List<string>();
        // keyValues keeps each group's column values as taken from its first row. order records
        // the first-seen sequence that results follow.
        var keyValues = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        var buckets = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var compositeKey = new System.Text.StringBuilder();
            var kv = new Dictionary<string, object?>();
            foreach (var groupCol in groupByColumns)
            {
                // The check runs per row, so an empty rows list never throws for an unknown
                // column.
                if (!row.TryGetValue(groupCol, out object? v)) throw new McpProtocolException($"groupBy column '{groupCol}' is not one of the requested/returned columns.");
                kv[groupCol] = v;
                // For groupBy ["ItemKind", "OwningMemberNumber"], a bolt row on member 12 gives
                // "ItemKind=Bolt\x01OwningMemberNumber=12\x01". A null value maps to "\0null\0" so
                // it does not merge with the string "null". Values are compared by ToString, so 5
                // and "5" fall in the same group.
                compositeKey.Append(groupCol).Append('=').Append(v?.ToString() ?? "\0null\0").Append('\x01');
            }
            var ck = compositeKey.ToString();
            if (!keyValues.ContainsKey(ck)) { order.Add(ck); keyValues[ck] = kv; buckets[ck] = new List<Dictionary<string, object?>>(); }
            buckets[ck].Add(row);
        }
        // Emit one aggregate row per group in first-seen group order.
        var results = new List<Dictionary<string, object?>>();
        foreach (var ck in order)
        {
            var grouped = buckets[ck];
            // A groupBy column named "Count" would be overwritten by the row count.
            var aggregate = new Dictionary<string, object?>(keyValues[ck]) { ["Count"] = grouped.Count };
            if (identityListColumn != null)
            {
                // Collects the distinct non-null values using default equality. With 53 distinct
                // values and a cap of 50, the first 50 are listed, followed by "+3 more". The
                // output column adds an "s", so "Key" becomes "Keys".
                var distinct = grouped.Select(r => r.TryGetValue(identityListColumn, out var v) ? v : null).Where(v => v != null).Distinct().ToList();
                var shown = distinct.Take(identityListCap).ToList();
                if (distinct.Count > identityListCap) shown.Add($"+{distinct.Count - identityListCap} more");
                aggregate[$"{identityListColumn}s"] = shown;
            }
            results.Add(aggregate);
        }
        return results;
    }
    // end GroupScheduleRows

    private GridLineData? FindGridLine(string name)
    {
        // No open job gives null, the same result as no matching name.
        if (currentJob == null) return null;
        // Refreshes the grid-line table before reading handles, so the search uses current
        // database contents.
        GridLine.RefreshDatabaseTable();
        GridLineHandleList handles = currentJob.GetGridLineHandles();
        foreach (GridLineHandle handle in handles)
        {
            GridLine? gridLine = GridLine.Get(handle);
            if (gridLine == null) continue;
            // Names match case-insensitively, and the first match in handle order wins.
            if (!string.Equals(gridLine.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            // The axes and origin come from the ToGlobalCoordinates matrix. The bounds are passed
            // max corner first, then min, to follow the constructor's argument order.
            Matrix m = gridLine.ToGlobalCoordinates;
            BoundingBox2D bbox = gridLine.ViewBounds2D;
            return new GridLineData(
                gridLine.ArcType.ToString(),
                gridLine.DepthIn,
                gridLine.DepthOut,
                gridLine.GridBubbleOffset,
                new Vector3DData(m.XAxis.X, m.XAxis.Y, m.XAxis.Z),
                new Vector3DData(m.YAxis.X, m.YAxis.Y, m.YAxis.Z),
                new Vector3DData(m.ZAxis.X, m.ZAxis.Y, m.ZAxis.Z),
                new Point3DData(m.Origin.X, m.Origin.Y, m.Origin.Z),
                gridLine.GridType.ToString(),
                gridLine.IsAutoPinPermitted,
                gridLine.IsForDetail,
                gridLine.LineType.ToString(),
                gridLine.Name,
                gridLine.Radius,
                new Point2DData(bbox.MaxX, bbox.MaxY),
                new Point2DData(bbox.MinX, bbox.MinY),
                gridLine.ViewType.ToString());
        }
        // Reached only when no grid line carries the name.
        return null;
    }
    // end FindGridLine

    public static async Task<GridLineData?> GetGridLine(string name)
    {
        Task<GridLineData?> t = new Task<GridLineData?>(() => {
            return Instance!.FindGridLine(name);});
        lock (Instance!.todo) Instance.todo.Enqueue(t);
        return await t;
    }
    //end GetGridLine

    public static async Task<List<GridLineSummary>> ListGridLines()
    {
        Task<List<GridLineSummary>> t = new Task<List<GridLineSummary>>(() =>
        {
            List<GridLineSummary> gridLineSummaryList = new();
            // Returns an empty list rather than null when no job is open.
            if (currentJob == null) return gridLineSummaryList;
            GridLine.RefreshDatabaseTable();
            GridLineHandleList currentJobGridLineHandles = currentJob.GetGridLineHandles();
            foreach (GridLineHandle handle in currentJobGridLineHandles)
            {
                GridLine? gridLine = GridLine.Get(handle);
                if (gridLine == null) continue;
                // Every grid line that still resolves is listed, with no filtering by type or
                // view.
                gridLineSummaryList.Add(new GridLineSummary(gridLine.Name, gridLine.GridType.ToString()));
            }
            return gridLineSummaryList;
        });
        lock (Instance!.todo) Instance.todo.Enqueue(t);
        return await t;
    }
    // end ListGridLines
}
// end class
