/*
 * Turns stored handle lists into tabular schedules and drawing and bill-of-material listings, and
 * builds those handle lists from member numbers, piecemarks or sheet types. A member-number
 * resource becomes a list of hole, hole-group or drawing handles, which StoreResource files under
 * a kind string; the schedule tools later accept a resource only if its kind and payload type
 * match. Each schedule checks every requested column path against a sample object first, then
 * evaluates the paths row by row through EvalScheduleColumnValue. Every public tool runs its body
 * through EnqueueOnMainThread, and most open a ReadOnlyTransaction on the current job and refresh
 * the member table before reading.
 */
using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Model;
using DesignData.SDS2.Setup;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using System.Text.RegularExpressions;
using ModelContextProtocol.Client;

namespace sds2_mcp;
internal sealed partial class SDS2ToolsImpl
{
    /// <summary>
    /// Returns a (header, value) pair for one cell; bad paths come back as a bracketed message in
    /// the value slot rather than an exception, so one odd column does not abort the schedule. For
    /// member 12, material 0, hole 3 and a column " Hole.Diameter ", if the pieces come out as Hole
    /// and Diameter, the header is "Diameter" and the evaluated path is "Hole(12,0,3).Diameter".
    /// </summary>
    private (string, object?) EvalHoleScheduleColumn(int memberNum, int matIndex, int holeIndex, string column)
    {
        // Trimming first means the shorthand test, the prefix stripping and the header all ignore
        // surrounding whitespace.
        var trimmedColumn = column.Trim();

        // bare shorthand tool syntax like "Hole.Area()" has no value for holes
        if (trimmedColumn.EndsWith("()", StringComparison.Ordinal))
            return (trimmedColumn, "[no computed values available for holes]");

        string expression = trimmedColumn;
        // Only the first matching prefix is removed because of the break, so the order of
        // _namespaceStripPrefixes decides which one wins when several could match.
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (expression.StartsWith(prefix, StringComparison.Ordinal))
            {
                expression = expression.Substring(prefix.Length);
                break;
            }
        }

        // Fewer than two pieces means a bare root such as "Hole" with no property to read, which
        // is reported in the cell.
        var segments = SplitExpressionPieces(expression);
        if (segments.Count < 2)
            return (expression, "[path needs at least Hole.Property]");

        // first segment must be "Hole"
        if (segments[0] != "Hole")
            return (expression, "[only Hole.* paths supported]");

        // The header drops the "Hole" root, so a row's key is the property path alone; two columns
        // that reduce to the same path write the same key and the later one wins.
        string header = string.Join(".", segments.Skip(1));
        // The member, material and hole indexes are baked into the path text so
        // EvalScheduleColumnValue can locate the exact hole without any other context.
        string evalPath = $"Hole({memberNum},{matIndex},{holeIndex})." + string.Join(".", segments.Skip(1));
        return EvalScheduleColumnValue(header, evalPath);
    }
    /// <summary>
    /// Builds one row per hole handle in input order; the three index keys come first, then one
    /// entry per column. Any missing member, out-of-range index or unloadable hole throws and
    /// returns no partial result.
    /// </summary>
    private static List<Dictionary<string, object?>> GenerateHoleSchedule(
        List<HoleHandle> holes,
        IReadOnlyList<string> columns)
    {
        RequireCurrentJob();
        // The transaction lives until the method returns, so every Member.Get and Hole.Get below
        // reads within it; refreshing the member table first makes those reads see current member
        // data.
        using var tx = new ReadOnlyTransaction(currentJob!, false);
        tx.RefreshTable(Table.Member);

        // Validate columns against a sample hole (optional)
        HoleHandle? sampleHoleHandle = holes.Count > 0 ? holes[0] : null;
        Hole? sampleHole = null;
        if (sampleHoleHandle is not null)
        {
            // The sample is built straight from the first handle without range checks; when the
            // list is empty the sample stays null and columns are checked against the type alone.
            var sampleMaterialHandle = new DesignData.SDS2.Database.MaterialHandle(
                new MemberHandle(sampleHoleHandle.MemberNumber),
                sampleHoleHandle.MaterialIndex);
            var sampleDatabaseHoleHandle = new DesignData.SDS2.Database.HoleHandle(sampleMaterialHandle, sampleHoleHandle.HoleIndex);
            sampleHole = Hole.Get(sampleDatabaseHoleHandle);
        }

        // Validate all columns
        var badColumns = columns
            .Select(col => new { col, detail = ValidateHoleScheduleColumn(col, sampleHole) })
            .Where(x => x.detail != null)
            .ToList();

        // Every column is checked before any row is built, but only the first failing column is
        // reported in the exception message.
        if (badColumns.Count > 0)
        {
            throw new McpProtocolException(badColumns[0].col + ": " + badColumns[0].detail);
        }

        var result = new List<Dictionary<string, object?>>();

        // Each handle is checked from the outside in, so the error names the first level that
        // fails: member, then material index, then hole index.
        foreach (var h in holes)
        {
            // Validate member → material → hole
            var memberHandle = new MemberHandle(h.MemberNumber);
            var member = Member.Get(memberHandle)
                          ?? throw new McpProtocolException($"Member {h.MemberNumber} not found");

            var mats = member.GetMaterial();
            // Indexes are zero-based; for a member with 2 materials, index 2 or -1 is rejected
            // here before the list is indexed.
            if (h.MaterialIndex < 0 || h.MaterialIndex >= mats.Count)
            {
                throw new McpProtocolException(
                    $"Material index {h.MaterialIndex} out of range for member {h.MemberNumber}");
            }

            var mat = mats[h.MaterialIndex]!;
            if (h.HoleIndex < 0 || h.HoleIndex >= mat.Holes.Count)
            {
                throw new McpProtocolException(
                    $"Hole index {h.HoleIndex} out of range for material {h.MaterialIndex} on member {h.MemberNumber}");
            }

            var materialHandle = new DesignData.SDS2.Database.MaterialHandle(memberHandle, h.MaterialIndex);
            var holeHandle = new DesignData.SDS2.Database.HoleHandle(materialHandle, h.HoleIndex);
            // Even with indexes in range the hole may fail to load, which is reported separately
            // from a range error.
            var holeObj = Hole.Get(holeHandle);
            if (holeObj is null)
                throw new McpProtocolException(
                    $"Could not load hole {h.HoleIndex} on material {h.MaterialIndex}, member {h.MemberNumber}");

            // Build row
            var row = new Dictionary<string, object?>
            {
                ["MemberNumber"] = h.MemberNumber,
                ["MaterialIndex"] = h.MaterialIndex,
                ["HoleIndex"] = h.HoleIndex
            };

            // Fill in each requested column
            foreach (var col in columns)
            {
                // The schedule builder is static but column evaluation is an instance method, so
                // it goes through the shared Instance.
                var (key, value) = Instance!.EvalHoleScheduleColumn(h.MemberNumber, h.MaterialIndex, h.HoleIndex, col);
                row[key] = value;
            }

            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Reads a hole-handle list produced earlier by GetHoleHandlesFromMembers or StoreHoleHandles
    /// and returns its schedule.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetHoleSchedule(
        [Description("URI to a resource of hole handles")]
        string holeHandlesResource,
        [Description("List of property paths (e.g. ['Hole.Location','Hole.Diameter'])")]
        IReadOnlyList<string> columns)
    {
        // All checks run inside the queued delegate, so their exceptions surface through the
        // awaited task.
        return await EnqueueOnMainThread(() =>
        {
            if (string.IsNullOrWhiteSpace(holeHandlesResource))
            {
                throw new McpProtocolException("URI to a resource of hole handles is required.");
            }

            // The checks run in a fixed order: blank URI, unknown URI, wrong kind, then wrong
            // payload type, each with its own message.
            if (!storedResources.TryGetValue(holeHandlesResource, out var stored))
            {
                throw new McpProtocolException($"Resource {holeHandlesResource} not found.");
            }

            // The kind comparison is ordinal and so case-sensitive; a member-id-list or
            // drawing-handle-list resource is rejected here.
            if (!string.Equals(stored.Kind, "hole-handle-list", StringComparison.Ordinal))
            {
                throw new McpProtocolException($"Resource kind must be 'hole-handle-list' but was '{stored.Kind}'.");
            }

            // The pattern both checks the payload type and binds it, so a stored payload of
            // another collection type fails even if its kind string matches.
            if (stored.Payload is not List<HoleHandle> handles)
            {
                throw new McpProtocolException($"Resource payload for {holeHandlesResource} is not a hole handle list.");
            }

            return GenerateHoleSchedule(handles, columns);
        });
    }
    /// <summary>
    /// Expands member numbers into one handle per hole on every material of each member, in member,
    /// then material, then hole order. A member with two materials holding 3 and 0 holes yields
    /// (n,0,0), (n,0,1) and (n,0,2).
    /// </summary>
    private static List<HoleHandle> GetHoleHandlesFromMemberIdsResource(string memberNumbersResource)
    {
        RequireCurrentJob();
        using var tx = new ReadOnlyTransaction(currentJob!, false);
        tx.RefreshTable(Table.Member);

        // A blank resource URI selects every member of the job; a resource holding an empty list
        // selects none.
        IEnumerable<int> memberNumbers;
        if (!string.IsNullOrWhiteSpace(memberNumbersResource))
        {
            if (!storedResources.TryGetValue(memberNumbersResource, out var stored))
            {
                throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
            }

            if (!string.Equals(stored.Kind, "member-id-list", StringComparison.Ordinal))
            {
                throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{stored.Kind}'.");
            }

            if (stored.Payload is not List<int> ids)
            {
                throw new McpProtocolException($"Resource payload for {memberNumbersResource} is not a member number list.");
            }

            // An empty member list gives an empty result; only no resource means every member.
            memberNumbers = ids;
        }
        else
        {
            // No inputs → use all members
            memberNumbers = currentJob!.Members.Select(h => h.Index);
        }

        // The transaction is disposed when this method returns, so callers that go on to read
        // holes open their own.
        var holes = new List<HoleHandle>();

        foreach (var memberNum in memberNumbers)
        {
            var memberHandle = new MemberHandle(memberNum);
            var member = Member.Get(memberHandle);
            // Unknown member numbers are skipped silently here, unlike the schedule builders,
            // which throw for them.
            if (member is null)
            {
                continue;
            }

            var mats = member.GetMaterial();
            // Only counts are read here; holes are not loaded, so this stays cheap for large
            // members.
            for (int mi = 0; mi < mats.Count; mi++)
            {
                var mat = mats[mi]!;
                for (int hi = 0; hi < mat.Holes.Count; hi++)
                {
                    holes.Add(new HoleHandle(memberNum, mi, hi));
                }
            }
        }

        return holes;
    }
    /// <summary>
    /// Collects each distinct hole group per material by loading every hole and reading its group
    /// index; a group no hole points to is never listed.
    /// </summary>
    private static List<HoleGroupHandle> GetHoleGroupHandlesFromMemberIdsResource(string memberNumbersResource)
    {
        RequireCurrentJob();
        using var tx = new ReadOnlyTransaction(currentJob!, false);
        tx.RefreshTable(Table.Member);

        IEnumerable<int> memberNumbers;
        if (!string.IsNullOrWhiteSpace(memberNumbersResource))
        {
            if (!storedResources.TryGetValue(memberNumbersResource, out var stored))
            {
                throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
            }

            if (!string.Equals(stored.Kind, "member-id-list", StringComparison.Ordinal))
            {
                throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{stored.Kind}'.");
            }

            if (stored.Payload is not List<int> ids)
            {
                throw new McpProtocolException($"Resource payload for {memberNumbersResource} is not a member number list.");
            }

            // An empty member list gives an empty result; only no resource means every member.
            memberNumbers = ids;
        }
        else
        {
            // No inputs → use all members
            memberNumbers = currentJob!.Members.Select(h => h.Index);
        }

        // Output order follows members and materials, while group order within one material
        // follows HashSet enumeration, which is not guaranteed to be sorted.
        var groups = new List<HoleGroupHandle>();

        foreach (var memberNum in memberNumbers)
        {
            var memberHandle = new MemberHandle(memberNum);
            var member = Member.Get(memberHandle);
            if (member is null)
            {
                continue;
            }

            var mats = member.GetMaterial();
            for (int mi = 0; mi < mats.Count; mi++)
            {
                var mat = mats[mi]!;
                var materialHandle = new DesignData.SDS2.Database.MaterialHandle(memberHandle, mi);

                // Many holes share a group, so the set keeps each group index once per material;
                // it is recreated per material because group indexes are only unique within a
                // material.
                var groupIndexes = new HashSet<int>();
                for (int hi = 0; hi < mat.Holes.Count; hi++)
                {
                    var hole = Hole.Get(new DesignData.SDS2.Database.HoleHandle(materialHandle, hi));
                    // Holes that fail to load or belong to no group contribute nothing.
                    if (hole is null || hole.Group is null)
                        continue;

                    groupIndexes.Add(hole.Group.Handle.HoleGroupIndex);
                }

                foreach (var groupIndex in groupIndexes)
                {
                    groups.Add(new HoleGroupHandle(memberNum, mi, groupIndex));
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Gathers hole handles, stores them as a "hole-handle-list" resource recording the source URI,
    /// and returns the total count, a preview and the new URI.
    /// </summary>
    public static async Task<HoleHandleResource> GetHoleHandlesFromMembers(
        [Description("URI to a resource of member numbers")]
        string memberNumbersResource,
        [Description("Number of handles to preview")]
        int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            var handles = GetHoleHandlesFromMemberIdsResource(memberNumbersResource);

            var resourceUri = StoreResource(
                "hole-handle-list",
                handles,
                handles.Count,
                new Dictionary<string, object?>
                {
                    ["InputResourceUri"] = memberNumbersResource
                });

            // A negative preview count is clamped to zero, giving an empty preview; a count larger
            // than the list returns the whole list.
            var previewLimit = Math.Max(previewCount, 0);
            var preview = handles.Take(previewLimit).ToList();

            return new HoleHandleResource(handles.Count, preview, resourceUri);
        });
    }
    /// <summary>
    /// Handle gathering finishes and ends its transaction before GenerateHoleSchedule opens its
    /// own; no resource is stored along the way.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetHoleScheduleFromMembers(
        [Description("URI to a resource of member numbers")]
        string memberNumbersResource,
        [Description("List of property paths (e.g. ['Hole.Location','Hole.Diameter'])")]
        IReadOnlyList<string> columns)
    {
        return await EnqueueOnMainThread(() =>
        {
            return GenerateHoleSchedule(GetHoleHandlesFromMemberIdsResource(memberNumbersResource), columns);
        });
    }


    /// <summary>
    /// Returns null when the column is usable and an error message otherwise; the checks mirror
    /// EvalHoleGroupScheduleColumn so a column that passes here evaluates to a value there.
    /// </summary>
    private static string? ValidateHoleGroupScheduleColumn(string column, object? sampleRoot = null)
    {
        string trimmedColumn = column.Trim();
        // Shorthand tool calls ending in "()" are refused outright for hole groups.
        if (trimmedColumn.EndsWith("()", StringComparison.Ordinal))
            return $"Unknown tool shorthand '{trimmedColumn}'. No computed values are available for hole groups.";

        string expression = trimmedColumn;
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (expression.StartsWith(prefix, StringComparison.Ordinal))
            {
                expression = expression.Substring(prefix.Length);
                break;
            }
        }

        var segments = SplitExpressionPieces(expression);
        // A single piece such as "HoleGroup" has no property to read and is rejected.
        if (segments.Count < 2)
            return "Needs at least HoleGroup.Property (e.g. 'HoleGroup.Diameter')";
        if (segments[0] != "HoleGroup")
            return $"'{segments[0]}' is not a supported root type. Use 'HoleGroup'";
        // Remaining pieces are resolved against the HoleGroup type, and against the sample group
        // when one loaded.
        return ValidateScheduleColumnSegments(typeof(HoleGroup), sampleRoot, segments);
    }
    /// <summary>
    /// Same cell rules as the hole evaluator: problems come back as bracketed text in the value
    /// slot, and the header is the path without its root.
    /// </summary>
    private (string, object?) EvalHoleGroupScheduleColumn(int memberNum, int matIndex, int groupIndex, string column)
    {
        string trimmedColumn = column.Trim();
        if (trimmedColumn.EndsWith("()", StringComparison.Ordinal))
            return (trimmedColumn, "[no computed values available for hole groups]");

        string expression = trimmedColumn;
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (expression.StartsWith(prefix, StringComparison.Ordinal))
            {
                expression = expression.Substring(prefix.Length);
                break;
            }
        }

        var segments = SplitExpressionPieces(expression);
        if (segments.Count < 2)
            return (expression, "[path needs at least HoleGroup.Property]");
        if (segments[0] != "HoleGroup")
            return (expression, "[only HoleGroup.* paths supported]");

        string header = string.Join(".", segments.Skip(1));
        // For member 7, material 1, group 2 and "HoleGroup.Diameter", the path becomes
        // "HoleGroup(7,1,2).Diameter".
        string evalPath = $"HoleGroup({memberNum},{matIndex},{groupIndex})." + string.Join(".", segments.Skip(1));
        return EvalScheduleColumnValue(header, evalPath);
    }
    /// <summary>
    /// Builds one row per stored hole-group handle, keyed by member, material and group index plus
    /// one entry per column.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetHoleGroupSchedule(
        [Description("URI to a resource of hole group handles")]
        string holeGroupsResource,
        [Description("List of property paths (e.g. ['HoleGroup.Diameter'])")]
        IReadOnlyList<string> columns)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using var tx = new ReadOnlyTransaction(currentJob!, false);
            tx.RefreshTable(Table.Member);

            var groups = GetHoleGroupListFromResource(holeGroupsResource);
            // The first handle supplies a sample group for validation; with no handles the columns
            // are checked against the type alone.
            var sampleGroupHandle = groups.Count > 0 ? groups[0] : null;
            HoleGroup? sampleGroup = null;
            if (sampleGroupHandle is not null)
            {
                var sampleMemberHandle = new MemberHandle(sampleGroupHandle.MemberNumber);
                var sampleMaterialHandle = new DesignData.SDS2.Database.MaterialHandle(sampleMemberHandle, sampleGroupHandle.MaterialIndex);
                sampleGroup = HoleGroup.Get(new DesignData.SDS2.Database.HoleGroupHandle(sampleMaterialHandle, sampleGroupHandle.HoleGroupIndex));
            }

            // All columns are validated before any row; the first failure is thrown.
            var badColumns = columns
                .Select(col => new { col, detail = ValidateHoleGroupScheduleColumn(col, sampleGroup) })
                .Where(x => x.detail != null)
                .ToList();
            if (badColumns.Count > 0)
                throw new McpProtocolException(badColumns[0].col + ": " + badColumns[0].detail);

            var result = new List<Dictionary<string, object?>>();
            foreach (var gh in groups)
            {
                var memberHandle = new MemberHandle(gh.MemberNumber);
                var member = Member.Get(memberHandle)
                    ?? throw new McpProtocolException($"Member {gh.MemberNumber} not found");
                var mats = member.GetMaterial();
                if (gh.MaterialIndex < 0 || gh.MaterialIndex >= mats.Count)
                    throw new McpProtocolException($"Material index {gh.MaterialIndex} out of range for member {gh.MemberNumber}");
                var mat = mats[gh.MaterialIndex]!;
                // A group is confirmed by scanning the material's holes for one that references
                // it, so a group index that no hole uses fails here even if HoleGroup.Get could
                // load it.
                var groupIndexes = new HashSet<int>();
                var matHandle = new DesignData.SDS2.Database.MaterialHandle(memberHandle, gh.MaterialIndex);
                for (int hi = 0; hi < mat.Holes.Count; hi++)
                {
                    var hole = Hole.Get(new DesignData.SDS2.Database.HoleHandle(matHandle, hi));
                    if (hole?.Group is not null)
                        groupIndexes.Add(hole.Group.Handle.HoleGroupIndex);
                }
                // For a material whose holes reference groups 0 and 2, a stored index of 1 is
                // rejected with this message.
                if (!groupIndexes.Contains(gh.HoleGroupIndex))
                    throw new McpProtocolException($"Hole group index {gh.HoleGroupIndex} not found on material {gh.MaterialIndex}, member {gh.MemberNumber}");
                var holeGroupHandle = new DesignData.SDS2.Database.HoleGroupHandle(matHandle, gh.HoleGroupIndex);
                var holeGroupObj = HoleGroup.Get(holeGroupHandle)
                    ?? throw new McpProtocolException($"Could not load hole group {gh.HoleGroupIndex} on material {gh.MaterialIndex}, member {gh.MemberNumber}");
                var row = new Dictionary<string, object?>
                {
                    ["MemberNumber"] = gh.MemberNumber,
                    ["MaterialIndex"] = gh.MaterialIndex,
                    ["HoleGroupIndex"] = gh.HoleGroupIndex
                };
                // Cells are written in column order, so a later column with the same header
                // replaces an earlier one.
                foreach (var col in columns)
                {
                    var cell = Instance!.EvalHoleGroupScheduleColumn(gh.MemberNumber, gh.MaterialIndex, gh.HoleGroupIndex, col);
                    row[cell.Item1] = cell.Item2;
                }
                result.Add(row);
            }
            return result;
        });
    }
    /// <summary>
    /// Stores the distinct groups of the chosen members as a "hole-group-handle-list" resource and
    /// returns count, preview and URI.
    /// </summary>
    public static async Task<HoleGroupHandleResource> GetHoleGroupsFromMembers(
        [Description("URI to a resource of member numbers")]
        string memberNumbersResource,
        [Description("Number of handles to preview")]
        int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            var handles = GetHoleGroupHandlesFromMemberIdsResource(memberNumbersResource);

            var resourceUri = StoreResource(
                "hole-group-handle-list",
                handles,
                handles.Count,
                new Dictionary<string, object?>
                {
                    ["InputResourceUri"] = memberNumbersResource
                });

            var previewLimit = Math.Max(previewCount, 0);
            var preview = handles.Take(previewLimit).ToList();

            return new HoleGroupHandleResource(handles.Count, preview, resourceUri);
        });
    }
    /// <summary>
    /// Stores caller-supplied hole handles as given, with no check that the members, materials or
    /// holes exist; bad handles only fail when a schedule resolves them.
    /// </summary>
    public static async Task<HoleHandleResource> StoreHoleHandles(
        [Description("List of hole handles")]
        IReadOnlyList<HoleHandle> holeHandles,
        [Description("Number of handles to preview")]
        int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            var resourceUri = StoreResource(
                "hole-handle-list",
                holeHandles,
                holeHandles.Count,
                new Dictionary<string, object?>());

            var previewLimit = Math.Max(previewCount, 0);
            var preview = holeHandles.Take(previewLimit).ToList();

            return new HoleHandleResource(holeHandles.Count, preview, resourceUri);
        });
    }
    /// <summary>
    /// Stores caller-supplied hole-group handles unchecked, with empty metadata, under the kind the
    /// group schedule expects.
    /// </summary>
    public static async Task<HoleGroupHandleResource> StoreHoleGroupHandles(
        [Description("List of hole group handles")]
        IReadOnlyList<HoleGroupHandle> holeGroupHandles,
        [Description("Number of handles to preview")]
        int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            var resourceUri = StoreResource(
                "hole-group-handle-list",
                holeGroupHandles,
                holeGroupHandles.Count,
                new Dictionary<string, object?>());

            var previewLimit = Math.Max(previewCount, 0);
            var preview = holeGroupHandles.Take(previewLimit).ToList();

            return new HoleGroupHandleResource(holeGroupHandles.Count, preview, resourceUri);
        });
    }
    /// <summary>
    /// Reads a hole-handle list through the shared helper, passing the expected kind and a parser
    /// for handles in wire form.
    /// </summary>
    private static List<HoleHandle> GetHoleHandleListFromResource(string holeHandlesResource)
    {
        return GetHandleListFromResource<HoleHandle>(holeHandlesResource, "hole-handle-list", TryParseHoleWireHandle);
    }

    /// <summary>
    /// The match ignores case, so "detailsheet" resolves to DetailSheet; as with any Enum.TryParse,
    /// a numeric string is accepted too. Anything else throws with the list of valid names.
    /// </summary>
    private static TableWithDrawings ParseTableWithDrawings(string tableName)
    {
        if (Enum.TryParse<TableWithDrawings>(tableName, ignoreCase: true, out var parsed))
            return parsed;

        var valid = string.Join(", ", Enum.GetNames(typeof(TableWithDrawings)));
        throw new McpProtocolException($"'{tableName}' is not a valid drawing table. Available: {valid}");
    }

    /// <summary>
    /// Stored handles carry the table as text, so each lookup parses it back into the database enum
    /// here.
    /// </summary>
    private static DesignData.SDS2.Database.DrawingHandle ToDatabaseDrawingHandle(DrawingHandle handle)
    {
        return new DesignData.SDS2.Database.DrawingHandle(ParseTableWithDrawings(handle.Table), handle.Index);
    }

    /// <summary>
    /// A null sheet type means no filter, so erection drawings are allowed; otherwise only
    /// ErectionView or ErectionSheet allow them.
    /// </summary>
    private static bool SheetTypeAllowsErectionDrawings(TableWithDrawings? sheetType)
        => !sheetType.HasValue || sheetType.Value == TableWithDrawings.ErectionView || sheetType.Value == TableWithDrawings.ErectionSheet;

    /// <summary>
    /// A null sheet type allows detail drawings; otherwise only Detail or DetailSheet does.
    /// </summary>
    private static bool SheetTypeAllowsDetailDrawings(TableWithDrawings? sheetType)
        => !sheetType.HasValue || sheetType.Value == TableWithDrawings.Detail || sheetType.Value == TableWithDrawings.DetailSheet;

    /// <summary>
    /// Files every drawing-handle list under one kind, "drawing-handle-list", which the schedule
    /// and bill tools later require.
    /// </summary>
    private static DrawingHandleResource BuildDrawingHandleListResource(IReadOnlyList<DrawingHandle> drawingHandles, int previewCount, Dictionary<string, object?> metadata)
    {
        var resourceUri = StoreResource("drawing-handle-list", drawingHandles, drawingHandles.Count, metadata);
        // A negative preview count becomes zero and yields an empty preview.
        var previewLimit = Math.Max(previewCount, 0);
        var preview = drawingHandles.Take(previewLimit).ToList();
        return new DrawingHandleResource(drawingHandles.Count, preview, resourceUri);
    }

    /// <summary>
    /// Finds drawings by each member's major piecemark, keeping the first occurrence of each
    /// drawing in member order. Members that do not load or have an empty piecemark are skipped.
    /// </summary>
    private static List<DrawingHandle> GatherDrawingHandlesFromMembers(List<int> memberNumbers, TableWithDrawings? sheetType)
    {
        RequireCurrentJob();

        var drawingHandles = new List<DrawingHandle>();
        // Members sharing a piecemark find the same drawings, so the set of (type, index) pairs
        // keeps each drawing once.
        var seen = new HashSet<(TableWithDrawings DrawingType, int DrawingIndex)>();

        // An empty member list gives no drawings, matching the handle-gathering helpers.
        foreach (var memberNum in memberNumbers)
        {
            var member = Member.Get(new MemberHandle(memberNum));
            if (member is null || string.IsNullOrEmpty(member.Piecemark))
                continue;

            // Lookup is by major piecemark only; erection drawings are found separately by
            // AppendErectionDrawings.
            var drawings = Drawing.Find(PiecemarkType.Major, member.Piecemark);
            foreach (var drawing in drawings)
            {
                // With a sheet type set, drawings of any other type are dropped before the
                // duplicate check.
                if (sheetType.HasValue && drawing.DrawingType != sheetType.Value)
                    continue;

                var key = (drawing.DrawingType, drawing.Handle.Index);
                if (seen.Add(key))
                    drawingHandles.Add(new DrawingHandle(drawing.DrawingType.ToString(), drawing.Handle.Index));
            }
        }

        return drawingHandles;
    }

    /// <summary>
    /// Adds a drawing's handle unless the sheet type filter excludes it or it is already listed.
    /// </summary>
    private static void AddDrawingHandle(List<DrawingHandle> drawingHandles, Drawing drawing, TableWithDrawings? sheetType)
    {
        if (sheetType.HasValue && drawing.DrawingType != sheetType.Value)
            return;
        var handle = new DrawingHandle(drawing.DrawingType.ToString(), drawing.Handle.Index);
        // The duplicate check is a linear List.Contains that relies on DrawingHandle equality, so
        // its cost grows with the list.
        if (!drawingHandles.Contains(handle))
            drawingHandles.Add(handle);
    }

    /// <summary>
    /// Adds a drawing's handle, then that of the sheet of the given table it is placed on, if any.
    /// </summary>
    private static void AddDrawingAndItsSheet(List<DrawingHandle> drawingHandles, Drawing drawing, TableWithDrawings sheetTable, TableWithDrawings? sheetType)
    {
        AddDrawingHandle(drawingHandles, drawing, sheetType);
        // The sheet passes through the same filter, so with sheetType ErectionView only the view
        // is kept and its sheet is dropped; with no filter both are added, the sheet after the
        // drawing.
        var sheet = Drawing.Get(sheetTable, drawing.Status.Sheet);
        if (sheet is not null)
            AddDrawingHandle(drawingHandles, sheet, sheetType);
    }

    /// <summary>The numbers of the job's members whose piecemark is one of the given marks.</summary>
    private static List<int> MemberNumbersWithPiecemarks(ICollection<string> piecemarks) =>
        currentJob!.Members
            .Where(h => Member.Get(h) is Member m && piecemarks.Contains(m.Piecemark))
            .Select(h => h.Index)
            .ToList();

    /// <summary>The drawing a stored handle names; a handle that names none is an error.</summary>
    private static Drawing RequireDrawing(DrawingHandle handle) =>
        Drawing.Get(ToDatabaseDrawingHandle(handle))
            ?? throw new McpProtocolException($"Drawing not found for table {handle.Table}, index {handle.Index}.");

    /// <summary>
    /// Appends every erection view that shows one of the members, followed by the erection sheet
    /// the view is placed on. Erection drawings are found by the members drawn on them, not by
    /// piecemark.
    /// </summary>
    private static void AppendErectionDrawings(List<DrawingHandle> drawingHandles, IEnumerable<int> memberNumbers, TableWithDrawings? sheetType)
    {
        // A set gives constant-time membership checks while every erection view in the job is
        // scanned.
        var members = memberNumbers.ToHashSet();
        // Views whose Members include none of the numbers are skipped, so an empty member list
        // adds nothing.
        foreach (var viewHandle in currentJob!.GetDrawingHandles(TableWithDrawings.ErectionView))
        {
            var view = Drawing.Get(viewHandle);
            if (view is not null && view.Members.Any(m => members.Contains(m.Index)))
                AddDrawingAndItsSheet(drawingHandles, view, TableWithDrawings.ErectionSheet, sheetType);
        }
    }

    /// <summary>
    /// Metadata is empty because the list comes from the caller rather than from another resource.
    /// </summary>
    public static async Task<DrawingHandleResource> StoreDrawingHandles(IReadOnlyList<DrawingHandle> drawingHandles, int previewCount)
    {
        // The handles are stored as given; a bad table name or index only surfaces when a later
        // tool resolves them.
        return await EnqueueOnMainThread(() =>
            BuildDrawingHandleListResource(drawingHandles, previewCount, new Dictionary<string, object?>()));
    }

    public static async Task<DrawingHandleResource> GetDrawingHandlesFromMembers(
        string memberNumbersResource, TableWithDrawings? sheetType, int previewCount, bool includeErectionDrawings)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using var tx = new ReadOnlyTransaction(currentJob!, false);
            tx.RefreshTable(Table.Member);

            // A blank URI selects every member; otherwise the member list is read from the stored
            // resource.
            var memberNumbers = string.IsNullOrWhiteSpace(memberNumbersResource)
                ? currentJob!.Members.Select(h => h.Index).ToList()
                : GetMemberListFromResource(memberNumbersResource);
            // Piecemark matches come first; erection drawings are appended after them and skipped
            // if already present.
            var drawingHandles = GatherDrawingHandlesFromMembers(memberNumbers, sheetType);
            // For example, sheetType Detail with includeErectionDrawings true adds nothing here,
            // since Detail is neither erection type.
            if (includeErectionDrawings && SheetTypeAllowsErectionDrawings(sheetType))
            {
                AppendErectionDrawings(drawingHandles, memberNumbers, sheetType);
            }

            return BuildDrawingHandleListResource(drawingHandles, previewCount,
                new Dictionary<string, object?> { ["InputResourceUri"] = memberNumbersResource });
        });
    }

    /// <summary>
    /// Finds drawings for piecemarks of the given type, optionally widening the result with
    /// erection drawings for major marks or parent Details for minor marks, and stores the list
    /// with the marks and mark type as metadata.
    /// </summary>
    public static async Task<DrawingHandleResource> GetDrawingHandlesFromPiecemarks(
        List<string> piecemarks, PiecemarkType piecemarkType, TableWithDrawings? sheetType, int previewCount,
        bool includeErectionDrawings, bool includeParentDetailSheets)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using var tx = new ReadOnlyTransaction(currentJob!, false);
            tx.RefreshTable(Table.Member);

            var drawingHandles = new List<DrawingHandle>();
            // Each mark's drawings pass through AddDrawingHandle, so the filter and duplicate
            // check apply, and a mark found on several drawings adds each once.
            foreach (var piecemark in piecemarks)
            {
                foreach (var drawing in Drawing.Find(piecemarkType, piecemark))
                    AddDrawingHandle(drawingHandles, drawing, sheetType);
            }

            // Erection drawings are looked up by member, so the marks are first mapped back to
            // member numbers; this only makes sense for major marks, which members carry.
            if (piecemarkType == PiecemarkType.Major && includeErectionDrawings && SheetTypeAllowsErectionDrawings(sheetType))
            {
                AppendErectionDrawings(drawingHandles, MemberNumbersWithPiecemarks(piecemarks), sheetType);
            }

            // A minor mark's own linkage misses the Detail of its parent member, which only lists
            // the mark as a bill line; that Detail and the DetailSheet it is placed on are added.
            if (piecemarkType == PiecemarkType.Minor && includeParentDetailSheets && SheetTypeAllowsDetailDrawings(sheetType))
            {
                // Every Detail in the job is scanned and its bill lines read, so this cost grows
                // with the number of Details.
                foreach (var detailHandle in currentJob!.GetDrawingHandles(TableWithDrawings.Detail))
                {
                    var detail = Drawing.Get(detailHandle);
                    // Mark comparison uses the List's default string equality, so it is
                    // case-sensitive.
                    if (detail is not null && detail.BillOfMaterial.GetLines().Any(l => piecemarks.Contains(l.MinorMark)))
                        AddDrawingAndItsSheet(drawingHandles, detail, TableWithDrawings.DetailSheet, sheetType);
                }
            }

            return BuildDrawingHandleListResource(drawingHandles, previewCount, new Dictionary<string, object?>
            {
                ["Piecemarks"] = piecemarks,
                ["PiecemarkType"] = piecemarkType.ToString()
            });
        });
    }

    /// <summary>
    /// Lists every drawing of one table, in the order the job returns them; the metadata records
    /// the table name.
    /// </summary>
    public static async Task<DrawingHandleResource> GetDrawingHandlesBySheetType(TableWithDrawings sheetType, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            // The table is written with ToString, which ParseTableWithDrawings reads back, so
            // these handles resolve later without change.
            var drawingHandles = currentJob!.GetDrawingHandles(sheetType)
                .Select(h => new DrawingHandle(h.Table.ToString(), h.Index))
                .ToList();
            return BuildDrawingHandleListResource(drawingHandles, previewCount,
                new Dictionary<string, object?> { ["SheetType"] = sheetType.ToString() });
        });
    }

    /// <summary>
    /// Strips the namespace from a drawing column. Drawing lives in the Detail namespace, which
    /// the shared prefixes would leave in front of it, so that prefix is tried first.
    /// </summary>
    private static string StripDrawingColumnNamespace(string column)
    {
        string expression = column.Trim();
        // The first prefix that matches ends the search, so a column holding no known prefix is
        // returned only trimmed.
        foreach (var prefix in _namespaceStripPrefixes.Prepend("DesignData.SDS2.Detail."))
        {
            if (expression.StartsWith(prefix, StringComparison.Ordinal))
                return expression.Substring(prefix.Length);
        }
        return expression;
    }

    /// <summary>
    /// Same rules as the hole check, but the root must be "Drawing" and paths are resolved against
    /// the Drawing type.
    /// </summary>
    private static string? ValidateDrawingScheduleColumn(string column, object? sampleRoot = null)
    {
        // Stripping and splitting match what the schedule does when building paths, so a column
        // that passes here evaluates the same way there.
        var segments = SplitExpressionPieces(StripDrawingColumnNamespace(column));
        if (segments.Count < 2)
            return "Needs at least Drawing.Property (e.g. 'Drawing.Name')";
        if (segments[0] != "Drawing")
            return $"'{segments[0]}' is not a supported root type. Use 'Drawing'";
        return ValidateScheduleColumnSegments(typeof(Drawing), sampleRoot, segments);
    }

    /// <summary>
    /// Builds one row per drawing handle with Table and Index keys plus one entry per column path,
    /// validating all columns first.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetDrawingScheduleFromDrawings(
        string drawingHandlesResource, IReadOnlyList<string> columns)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var handles = GetResourcePayload<List<DrawingHandle>>(drawingHandlesResource, "drawing-handle-list");
            // The sample may be null when the list is empty or the first handle names no drawing;
            // validation then uses the type alone.
            var sample = handles.Count > 0 ? Drawing.Get(ToDatabaseDrawingHandle(handles[0])) : null;
            var badColumns = columns
                .Select(col => new { col, detail = ValidateDrawingScheduleColumn(col, sample) })
                .Where(x => x.detail != null)
                .ToList();
            if (badColumns.Count > 0)
                throw new McpProtocolException(badColumns[0].col + ": " + badColumns[0].detail);

            // Each column's path below the Drawing root, the same for every row.
            var paths = columns.Select(col => string.Join(".", SplitExpressionPieces(StripDrawingColumnNamespace(col)).Skip(1))).ToList();
            var result = new List<Dictionary<string, object?>>();
            foreach (var handle in handles)
            {
                // The returned drawing is not used; the call exists so a handle naming no drawing
                // throws before its row is built.
                RequireDrawing(handle);
                var row = new Dictionary<string, object?>
                {
                    ["Table"] = handle.Table,
                    ["Index"] = handle.Index
                };
                foreach (var path in paths)
                {
                    // The table text and index go into the path, so for handle (Detail, 4) and
                    // path "Name" the evaluated text is "Drawing(Detail,4).Name" and the key is
                    // "Name".
                    var (key, value) = Instance!.EvalScheduleColumnValue(path, $"Drawing({handle.Table},{handle.Index}).{path}");
                    row[key] = value;
                }
                result.Add(row);
            }
            return result;
        });
    }

    /// <summary>
    /// Turns a sheet's bill of material into the numbers of the members whose piecemark appears on
    /// it, stored as a "member-id-list" that GetHoleHandlesFromMembers, GetHoleGroupsFromMembers
    /// and GetDrawingHandlesFromMembers accept.
    /// </summary>
    public static async Task<SheetMembersResource> GetSheetMembers(string sheetName, TableWithDrawings sheetType, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using var tx = new ReadOnlyTransaction(currentJob!, false);
            tx.RefreshTable(Table.Member);

            var sheet = Drawing.Get(sheetType, sheetName)
                ?? throw new McpProtocolException($"Sheet '{sheetName}' not found in {sheetType}.");
            // A DetailSheet has no bill of its own: its printed bill is that of the Details placed
            // on it.
            var drawings = new List<Drawing> { sheet };
            // Details are matched to the sheet by comparing their Status.Sheet with the sheet's
            // name, so every Detail in the job is loaded once.
            if (sheetType == TableWithDrawings.DetailSheet)
            {
                drawings.AddRange(currentJob!.GetDrawingHandles(TableWithDrawings.Detail)
                    .Select(h => Drawing.Get(h)).OfType<Drawing>().Where(d => d.Status.Sheet == sheet.Name));
            }
            // Empty piecemarks are dropped and the set compares ordinally, so marks differing only
            // in case stay distinct.
            var piecemarks = drawings.SelectMany(d => d.BillOfMaterial.GetLines())
                .Select(l => l.Piecemark)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToHashSet(StringComparer.Ordinal);
            // Every member in the job is loaded to test its piecemark, and members with equal
            // marks all appear in the result.
            var memberNumbers = MemberNumbersWithPiecemarks(piecemarks);

            // The stored metadata records which sheet and table the members came from.
            var resourceUri = StoreResource("member-id-list", memberNumbers, memberNumbers.Count, new Dictionary<string, object?>
            {
                ["SheetName"] = sheetName,
                ["SheetType"] = sheetType.ToString()
            });
            var preview = memberNumbers.Take(Math.Max(previewCount, 0)).ToList();
            return new SheetMembersResource(sheetName, sheetType.ToString(), memberNumbers.Count, preview, resourceUri);
        });
    }

    /// <summary>
    /// Collects bill lines, and optionally sequences, from every drawing in the resource, each row
    /// tagged with its drawing's table, index and name.
    /// </summary>
    public static async Task<BillOfMaterialLinesResult> GetBillOfMaterialLines(
        string drawingHandlesResource, bool includeHiddenLines, bool includeSequences)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var handles = GetResourcePayload<List<DrawingHandle>>(drawingHandlesResource, "drawing-handle-list");
            var lines = new List<BillOfMaterialLineRow>();
            var sequences = new List<BillOfMaterialSequenceRow>();
            foreach (var handle in handles)
            {
                var drawing = RequireDrawing(handle);
                // Hidden lines are dropped unless includeHiddenLines is set; line order follows
                // drawing order, then each bill's own line order.
                lines.AddRange(drawing.BillOfMaterial.GetLines()
                    .Where(l => includeHiddenLines || !l.IsLineHidden)
                    .Select(l => ToBillOfMaterialLineRow(handle, drawing.Name, l)));
                // Without includeSequences the sequence list is returned empty rather than null.
                if (includeSequences)
                {
                    sequences.AddRange(drawing.BillOfMaterial.GetSequences()
                        .Select(q => new BillOfMaterialSequenceRow(handle.Table, handle.Index, drawing.Name, q.Name, q.Quantity, q.AdvanceMill)));
                }
            }
            return new BillOfMaterialLinesResult(lines, sequences);
        });
    }
}
