/*
 * Compares the bill of material stored on each member's Detail drawing against the materials in
 * the 3D model, and answers read-only queries about connection components and user-defined
 * connections. Apart from the reflection-only type listing, each public query runs its body
 * through EnqueueOnMainThread and calls RequireCurrentJob first. It then reads inside a
 * ReadOnlyTransaction after refreshing the table it walks. CompareBillOfMaterialToModel resolves
 * member numbers, builds one aggregated model-material list per member, reads each Detail
 * drawing's bill lines, and hands both to CompareMemberDetailToModel, which pairs them and records
 * differences. Connection types are named by a specification's type name with "Specification"
 * removed, and a member end is found by its position among that member's connection components.
 */
using ModelContextProtocol;
using ModelContextProtocol.Server;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DesignData.SDS2.Database;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Model;
using DesignData.SDS2.Setup;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    /// <summary>
    /// Builds the comparison for one member and one drawing in three stages. First it flags bill
    /// lines whose major mark names another member. Then it pairs bill lines with model materials,
    /// first by exact minor mark and then by description and grade. Whatever stays unpaired on
    /// either side is reported as one-sided. The caller's lists are copied into pools, so they are
    /// never modified, and the same model list can be reused for several drawings.
    /// </summary>
    internal static BomModelComparisonResult CompareMemberDetailToModel(
        int memberNumber,
        string? piecemark,
        DrawingHandle drawingHandle,
        string? drawingName,
        List<BillOfMaterialLineRow> bomLines,
        List<ModelMaterialForCompare> modelMaterials,
        double lengthTolerance,
        bool compareWeights)
    {
        List<BomModelDifference> diffs = new();
        // Remaining (unconsumed) line/material pools, drained as pairs are matched.
        List<BillOfMaterialLineRow> bomPool = new(bomLines);
        List<ModelMaterialForCompare> modelPool = new(modelMaterials);
        // Counts pairs from both matching passes; one-sided leftovers and major mark flags are not
        // counted.
        int matchedPairs = 0;
        // The state holds a reference to diffs, so anything CompareMatchedPair adds to
        // state.differences lands in the same list that is counted in the result.
        BomCompareState state = new() { differences = diffs, lengthTolerance = lengthTolerance, compareWeights = compareWeights };

        // 1) Piecemark mismatches among BOM lines whose PC MARK explicitly
        // differs from the piecemark of the member the line was gathered from.
        for (int i = 0; i < bomLines.Count; i++)
        {
            BillOfMaterialLineRow l = bomLines[i];
            // Lines with an empty major mark are not flagged, and the comparison is ordinal, so
            // case differences count. If the member's piecemark is null, every non-empty major
            // mark is flagged. Flagged lines still stay in the pools, so they can also be paired
            // or reported as only-in-BOM.
            if (!string.IsNullOrEmpty(l.Piecemark)
                && !string.Equals(l.Piecemark, piecemark, StringComparison.Ordinal))
            {
                diffs.Add(new BomModelDifference(
                    DifferenceType: BomModelDifferenceType.MajorMarkMismatch,
                    BomMinorMark: l.MinorMark,
                    BomDescription: l.Description,
                    BomGrade: l.Grade,
                    BomLength: l.Length,
                    BomUnitQuantity: l.UnitQuantity,
                    BomTotalQuantity: l.TotalQuantity,
                    BomUnitWeight: l.UnitWeight,
                    BomIsLineHidden: l.IsLineHidden,
                    ModelPiecemark: null,
                    ModelDescription: null,
                    ModelGrade: null,
                    ModelLength: null,
                    ModelQuantity: null,
                    ModelWeight: null,
                    Explanation: $"BOM line '{l.MinorMark}' has major mark (PC MARK) '{l.Piecemark}', which does not match " +
                        $"the piecemark '{piecemark}' of the member this line was gathered from.",
                    BomMajorMark: l.Piecemark));
            }
        }

        // 2) Match pools: first by piecemark (exact minor mark), then by
        // description+grade for the remainder.
        for (int bi = bomPool.Count - 1; bi >= 0; bi--)
        {
            // The loop runs backwards so that RemoveAt(bi) only shifts entries that have already
            // been visited.
            BillOfMaterialLineRow line = bomPool[bi];
            // Takes the first model material whose piecemark equals the line's minor mark. If
            // several materials share that mark, later ones stay in the pool for the next pass.
            int mi = modelPool.FindIndex(m => string.Equals(m.Piecemark, line.MinorMark, StringComparison.Ordinal));
            if (mi < 0) continue;

            CompareMatchedPair(line, modelPool[mi], isRenamedPair: false, ref state);
            matchedPairs++;
            // Removing both sides consumes the pair, so neither can be matched again in the
            // description-and-grade pass.
            modelPool.RemoveAt(mi);
            bomPool.RemoveAt(bi);
        }

        // The second pass sees only lines left over from the first pass and pairs them by
        // description and grade, both compared ordinally, marking them as renamed. For example,
        // bill line p2 with model material p3 pairs here if both read the same description and
        // grade, after a1 was already paired with a1 by mark.
        for (int bi = bomPool.Count - 1; bi >= 0; bi--)
        {
            BillOfMaterialLineRow line = bomPool[bi];
            int mi = modelPool.FindIndex(m => string.Equals(m.Description, line.Description, StringComparison.Ordinal)
                && string.Equals(m.Grade, line.Grade, StringComparison.Ordinal));
            if (mi < 0) continue;

            CompareMatchedPair(line, modelPool[mi], isRenamedPair: true, ref state);
            matchedPairs++;
            modelPool.RemoveAt(mi);
            bomPool.RemoveAt(bi);
        }

        // 3) Leftovers are one-sided.
        foreach (BillOfMaterialLineRow line in bomPool)
        {
            // A bill line that survives both passes has no model counterpart; it is reported with
            // its bill fields and empty model fields.
            diffs.Add(new BomModelDifference(
                DifferenceType: BomModelDifferenceType.OnlyInBOM,
                BomMinorMark: line.MinorMark,
                BomDescription: line.Description,
                BomGrade: line.Grade,
                BomLength: line.Length,
                BomUnitQuantity: line.UnitQuantity,
                BomTotalQuantity: line.TotalQuantity,
                BomUnitWeight: line.UnitWeight,
                BomIsLineHidden: line.IsLineHidden,
                ModelPiecemark: null,
                ModelDescription: null,
                ModelGrade: null,
                ModelLength: null,
                ModelQuantity: null,
                ModelWeight: null,
                Explanation: $"BOM line '{line.MinorMark}' has no corresponding model material matching by piecemark, description, or grade.",
                BomMajorMark: null));
        }
        // A model material that survives both passes has no bill line. Hidden bill lines are
        // filtered out by the caller unless requested, which is why the message points to
        // includeHiddenLines.
        foreach (ModelMaterialForCompare mat in modelPool)
        {
            diffs.Add(new BomModelDifference(
                DifferenceType: BomModelDifferenceType.OnlyInModel,
                BomMinorMark: null,
                BomDescription: null,
                BomGrade: null,
                BomLength: null,
                BomUnitQuantity: null,
                BomTotalQuantity: null,
                BomUnitWeight: null,
                BomIsLineHidden: false,
                ModelPiecemark: mat.Piecemark,
                ModelDescription: mat.Description,
                ModelGrade: mat.Grade,
                ModelLength: mat.Length,
                ModelQuantity: mat.Quantity,
                ModelWeight: mat.Weight,
                Explanation: $"Model material '{mat.Piecemark}' has no corresponding BOM line -- the drawing may need to be re-detailed, or the line may be hidden (rerun with includeHiddenLines=true).",
                BomMajorMark: null));
        }

        // IsMatch is true only when no difference of any type was recorded, including major mark
        // flags. Each count tallies diffs by its difference type, so it also covers what
        // CompareMatchedPair added.
        return new BomModelComparisonResult(
            MemberNumber: memberNumber,
            Piecemark: piecemark,
            DrawingTable: drawingHandle.Table,
            DrawingIndex: drawingHandle.Index,
            DrawingName: drawingName,
            IsMatch: diffs.Count == 0,
            MatchedLineCount: matchedPairs,
            PiecemarkMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.PiecemarkMismatch),
            QuantityMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.QuantityMismatch),
            LengthMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.LengthMismatch),
            GradeMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.GradeMismatch),
            DescriptionMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.DescriptionMismatch),
            WeightMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.WeightMismatch),
            SurfaceFinishMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.SurfaceFinishMismatch),
            AdvanceMillMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.AdvanceMillMismatch),
            MajorMarkMismatchCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.MajorMarkMismatch),
            OnlyInBomCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.OnlyInBOM),
            OnlyInModelCount: diffs.Count(d => d.DifferenceType == BomModelDifferenceType.OnlyInModel),
            Differences: diffs,
            Skipped: false,
            SkipReason: null);
    }

    /// <summary>
    /// Compares every Detail drawing of the selected members with the model and returns one result
    /// per drawing, or one skipped result per member that cannot be compared. Members come either
    /// from a piecemark list or from a stored member-id-list resource.
    /// </summary>
    public static async Task<List<BomModelComparisonResult>> CompareBillOfMaterialToModel(
        List<string>? piecemarks,
        string? memberNumbersResource,
        bool includeHiddenLines,
        double lengthTolerance,
        bool compareWeights)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            // IsFinite rejects NaN and both infinities, so only a real number of zero or more
            // reaches the comparison.
            if (!double.IsFinite(lengthTolerance) || lengthTolerance < 0)
            {
                throw new McpProtocolException("lengthTolerance must be a finite non-negative number.");
            }

            using ReadOnlyTransaction tr = new(currentJob!, writeExceptions: false);
            tr.RefreshTable(Table.Member);

            // Resolve the member list.
            List<int> memberNumbers = new();
            // A non-empty piecemarks list takes precedence over the resource. A null or empty list
            // falls through to the resource, and if neither is given the call throws.
            if (piecemarks != null && piecemarks.Count > 0)
            {
                foreach (string pm in piecemarks)
                {
                    Member? found = null;
                    // This is a linear scan of all members for each requested piecemark, and the
                    // first member whose piecemark matches ordinally wins. An unknown piecemark
                    // throws and aborts the whole request, not just that entry.
                    foreach (MemberHandle mh in currentJob!.Members)
                    {
                        Member? m = Member.Get(mh);
                        if (m != null && string.Equals(m.Piecemark, pm, StringComparison.Ordinal))
                        {
                            found = m;
                            break;
                        }
                    }
                    if (found == null)
                    {
                        throw new McpProtocolException($"No member found with piecemark '{pm}'.");
                    }
                    memberNumbers.Add(found.Handle.Index);
                }
            }
            else if (!string.IsNullOrWhiteSpace(memberNumbersResource))
            {
                // The resource must exist, be of kind member-id-list, and carry a List<int>
                // payload; each failure throws a distinct message.
                if (!storedResources.TryGetValue(memberNumbersResource!, out StoredResource? resource))
                {
                    throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
                }
                if (!string.Equals(resource.Kind, "member-id-list", StringComparison.Ordinal))
                {
                    throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{resource.Kind}'.");
                }
                if (resource.Payload is not List<int> stored)
                {
                    throw new McpProtocolException($"Resource payload for {memberNumbersResource} is not a member number list.");
                }
                memberNumbers = stored;
            }
            else
            {
                throw new McpProtocolException("Either 'piecemarks' or 'memberNumbersResource' must be supplied.");
            }

            List<BomModelComparisonResult> results = new();

            foreach (int memberNumber in memberNumbers)
            {
                // A member number that no longer resolves becomes a skipped result with piecemark
                // "(unknown)" instead of an error, so the remaining members are still compared.
                Member? member = Member.Get(new MemberHandle(memberNumber));
                if (member == null)
                {
                    results.Add(SkippedComparisonResult(memberNumber, "(unknown)",
                        $"Member {memberNumber} not found."));
                    continue;
                }

                // Only Detail drawings are gathered. A member without one is skipped, because
                // there is no bill to read.
                List<DrawingHandle> detailHandles = GatherDrawingHandlesFromMembers(
                    new List<int> { memberNumber },
                    TableWithDrawings.Detail);

                if (detailHandles.Count == 0)
                {
                    results.Add(SkippedComparisonResult(memberNumber, member.Piecemark,
                        $"Member {memberNumber} (piecemark '{member.Piecemark}') has no Detail drawing -- it may not have been detailed yet, " +
                        "so there is no 2D bill of material to compare against the model."));
                    continue;
                }

                // Aggregate the model-side materials once per member.
                List<ModelMaterialForCompare> modelMaterials = member.GetMaterial()
                    .GroupBy(m => m.Piecemark ?? "")
                    .Select(g =>
                    {
                        // Materials are grouped by piecemark, with a null piecemark grouped under
                        // the empty string. Quantity is the group size, but every other field
                        // comes from the first material, so differences among materials sharing a
                        // piecemark are not seen. Length is null when ABM_Length is zero or
                        // negative.
                        Material first = g.First();
                        return new ModelMaterialForCompare(
                            Piecemark: first.Piecemark ?? "",
                            Description: first.Description ?? "",
                            Grade: first.Grade?.Name ?? "",
                            Quantity: g.Count(),
                            Weight: first.Weight,
                            Length: first.ABM_Length > 0 ? first.ABM_Length : null,
                            SurfaceFinish: first.SurfaceFinish?.Abbreviation ?? "",
                            AdvanceMillId: first.ABM_ID ?? "",
                            SurfaceFinishAddToBOM: first.SurfaceFinish?.AddToBOM ?? false);
                    })
                    .ToList();

                // Each Detail drawing yields its own result, so a member with two Detail drawings
                // produces two entries against the same model list.
                foreach (DrawingHandle detailHandle in detailHandles)
                {
                    // A drawing handle that does not resolve throws and aborts the whole request
                    // rather than skipping that member.
                    DesignData.SDS2.Detail.Drawing? drawing = DesignData.SDS2.Detail.Drawing.Get(ToDatabaseDrawingHandle(detailHandle))
                        ?? throw new McpProtocolException($"Drawing not found for table {detailHandle.Table}, index {detailHandle.Index}.");
                    // Rows with an empty minor mark are dropped, and hidden rows are kept only
                    // when includeHiddenLines is true.
                    List<BillOfMaterialLineRow> bomLines = drawing.BillOfMaterial.GetLines()
                        .Where(l => !string.IsNullOrEmpty(l.MinorMark)) // skip blank rows
                        .Where(l => includeHiddenLines || !l.IsLineHidden)
                        .Select(l => ToBillOfMaterialLineRow(detailHandle, drawing.Name, l))
                        .ToList();

                    results.Add(CompareMemberDetailToModel(
                        memberNumber,
                        member.Piecemark,
                        detailHandle,
                        drawing.Name,
                        bomLines,
                        modelMaterials,
                        lengthTolerance,
                        compareWeights));
                }
            }

            // Results are in member order, and for each member they follow the order of its
            // drawing handles.
            return results;
        });
    }

    /// <summary>
    /// The result for a member that could not be compared: no drawing, no counts, and the reason.
    /// </summary>
    private static BomModelComparisonResult SkippedComparisonResult(int memberNumber, string? piecemark, string reason) => new(
        MemberNumber: memberNumber,
        Piecemark: piecemark ?? string.Empty,
        DrawingTable: string.Empty,
        DrawingIndex: -1,
        DrawingName: string.Empty,
        IsMatch: false,
        MatchedLineCount: 0,
        PiecemarkMismatchCount: 0,
        QuantityMismatchCount: 0,
        LengthMismatchCount: 0,
        GradeMismatchCount: 0,
        DescriptionMismatchCount: 0,
        WeightMismatchCount: 0,
        SurfaceFinishMismatchCount: 0,
        AdvanceMillMismatchCount: 0,
        MajorMarkMismatchCount: 0,
        OnlyInBomCount: 0,
        OnlyInModelCount: 0,
        Differences: new List<BomModelDifference>(),
        Skipped: true,
        SkipReason: reason);

    /// <summary>
    /// One stored bill line of a drawing, tagged with the drawing it was read from.
    /// </summary>
    private static BillOfMaterialLineRow ToBillOfMaterialLineRow(DrawingHandle drawingHandle, string drawingName, BillOfMaterialLine line) => new(
        drawingHandle.Table,
        drawingHandle.Index,
        drawingName,
        line.Piecemark,
        line.MinorMark,
        line.Description,
        line.Grade,
        line.Length,
        line.UnitQuantity,
        line.TotalQuantity,
        line.UnitWeight,
        line.TotalWeight,
        line.Revision,
        line.LineNumber,
        line.Remarks,
        line.IsLineHidden,
        line.SurfaceFinish,
        line.AdvanceMill);

    /// <summary>
    /// Lists connection type names by reflection over the assembly that defines
    /// ConnectionComponent. It needs no job, so it runs directly on the calling thread.
    /// </summary>
    public static List<string> GetSystemConnectionTypes()
    {
        // The base type is the declared type of ConnectionComponent.DesignedSpecification. If that
        // property is missing or typed as object, the filter below accepts nothing and the list
        // comes back empty.
        Type? specBaseType = typeof(ConnectionComponent)
            .GetProperty("DesignedSpecification", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?.PropertyType;

        // Keeps public, concrete types whose name ends in Specification and which derive from that
        // base, excluding the base itself. Replace strips every occurrence of "Specification" in
        // the name, not only the suffix, and the names are then sorted.
        return typeof(ConnectionComponent).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsAbstract
                     && t.Name.EndsWith("Specification")
                     && specBaseType != null && specBaseType != typeof(object)
                     && specBaseType.IsAssignableFrom(t)
                     && t != specBaseType)
            .Select(t => t.Name.Replace("Specification", string.Empty))
            .OrderBy(s => s)
            .ToList();
    }

    /// <summary>
    /// Collects the distinct connection type names that are actually designed on supported members
    /// in the open job.
    /// </summary>
    public static async Task<List<string>> GetSystemConnectionTypesInJob()
    {
        return await EnqueueOnMainThread(() =>
        {
            // The set ignores case, so names differing only in case collapse to the first one
            // added, and they come out in sorted order.
            SortedSet<string> connectionTypes = new(StringComparer.OrdinalIgnoreCase);
            RequireCurrentJob();
            using (ReadOnlyTransaction t = new(currentJob!, writeExceptions: false))
            {
                t.RefreshTable(Table.Member);
                foreach (MemberHandle memberHandle in currentJob!.Members)
                {
                    MemberBrief? memberBrief = MemberBrief.Get(memberHandle);
                    // Only members whose type name is in _systemConnectionSupportedTypes are
                    // examined; a member with no type matches the empty string.
                    if (memberBrief == null || !_systemConnectionSupportedTypes.Contains(memberBrief.MemberType?.Name ?? string.Empty))
                        continue;
                    Member? member = Member.Get(memberHandle);
                    if (member == null) continue;
                    foreach (ConnectionComponent cc in member.GetComponents().OfType<ConnectionComponent>())
                    {
                        // A component with no designed specification yields null and is skipped.
                        string? v = cc.DesignedSpecification?.GetType().Name.Replace("Specification", "");
                        if (!string.IsNullOrEmpty(v)) connectionTypes.Add(v);
                    }
                }
            }
            return new List<string>(connectionTypes);
        });
    }

    /// <summary>
    /// Finds every member end whose designed connection type equals connectionType, ignoring case.
    /// The full list is stored as a member-end-list resource, and the count, a preview and the
    /// resource name are returned.
    /// </summary>
    public static async Task<MemberEndResource> GetMemberEndsByConnectionType(string connectionType, int previewCount = 0)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            List<MemberEndHandle> handles = new();

            // The name is checked against the reflection list, so a mistyped name throws with the
            // valid names listed instead of silently returning no matches.
            List<string> connectionTypesValid = GetSystemConnectionTypes();
            bool valid = connectionTypesValid.Any(v => string.Equals(v, connectionType, StringComparison.OrdinalIgnoreCase));
            if (!valid)
                throw new McpProtocolException($"Connection type {connectionType} is not a valid SDS2 connection type. Valid types: {string.Join(", ", connectionTypesValid)}");

            using (ReadOnlyTransaction t = new(currentJob!, writeExceptions: false))
            {
                t.RefreshTable(Table.Member);

                foreach (MemberHandle memberHandle in currentJob!.Members)
                {
                    MemberBrief? memberBrief = MemberBrief.Get(memberHandle);
                    if (memberBrief == null || !_systemConnectionSupportedTypes.Contains(memberBrief.MemberType?.Name ?? string.Empty))
                        continue;
                    Member? member = Member.Get(memberHandle);
                    if (member == null) continue;
                    List<ConnectionComponent> connComps = member.GetComponents().OfType<ConnectionComponent>().ToList();
                    for (int i = 0; i < connComps.Count; i++)
                    {
                        ConnectionComponent conComp = connComps[i];
                        // The end is taken from the component's position among connection
                        // components. Position 0 maps to Left and any later position maps to
                        // Right.
                        if (string.Equals(conComp.DesignedSpecification?.GetType().Name.Replace("Specification", string.Empty) ?? string.Empty,
                            connectionType, StringComparison.OrdinalIgnoreCase))
                            handles.Add(new MemberEndHandle(memberHandle.Index, i == 0 ? MemberEnd.Left : MemberEnd.Right));
                    }
                }
            }
            // When nothing matches, no resource is stored and the returned resource name stays
            // empty.
            string resource = string.Empty;
            if (handles.Count > 0)
            {
                resource = StoreResource("member-end-list", handles, handles.Count,
                    new Dictionary<string, object?> { ["InputConnectionType"] = connectionType });
            }

            // A negative previewCount is clamped to 0, so the preview is then empty; Take also
            // caps the preview at the match count.
            int clamped = Math.Max(previewCount, 0);
            List<MemberEndHandle> memberEndsPreview = handles.Take(clamped).ToList();
            return new MemberEndResource(handles.Count, memberEndsPreview, resource);
        });
    }

    /// <summary>
    /// Lists every user-defined connection in the job by name and by the member type of its
    /// condition; handles that no longer resolve are skipped.
    /// </summary>
    public static async Task<List<UDCSummary>> ListUserDefinedConnections()
    {
        return await EnqueueOnMainThread(() =>
          {
              RequireCurrentJob();

              List<UDCSummary> udcs = new List<UDCSummary>();
              using (ReadOnlyTransaction t = new(currentJob!, writeExceptions: false))
              {
                  t.RefreshTable(Table.UserDefinedConnections);
                  UserDefinedConnectionHandleList handles = currentJob!.UserDefinedConnections;
                  for (int i = 0; i < handles.Count; ++i)
                  {
                      UserDefinedConnection? udc = UserDefinedConnection.Get(handles[i]);
                      if (udc == null) { continue; }
                      udcs.Add(new UDCSummary(udc.Name, udc.Condition.MemberType.ToString()));
                  }
              }
              return udcs;
          });

    }

    /// <summary>
    /// Returns the named user-defined connection as a flat map of field names to strings. The
    /// connection's own fields come from ReflectIntoDict, and its input specification's properties
    /// are added under keys prefixed with "Spec.".
    /// </summary>
    public static async Task<Dictionary<string, string>> GetUserDefinedConnection(string name)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using (ReadOnlyTransaction t = new(currentJob!, writeExceptions: false))
            {
                t.RefreshTable(Table.UserDefinedConnections);
                UserDefinedConnection udc = UserDefinedConnection.Find(name) ?? throw new McpProtocolException($"User-defined connection {name} not found.");
                Dictionary<string, string> fields = new();
                // ReflectIntoDict fills the map first, starting with an empty prefix at depth 0,
                // so its keys sit alongside the Spec. keys added afterwards.
                ReflectIntoDict(udc, fields, "", 0);

                ConnectionSpecification? spec = udc.GetInputSpecification();
                if (spec != null)
                {
                    fields["Spec.SpecificationType"] = spec!.GetType().Name.Replace("Specification", "");
                    System.Reflection.PropertyInfo[] props = spec!.GetType().GetProperties(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    // Indexed properties are skipped because GetValue would need index arguments.
                    // A null value is stored as an empty string.
                    foreach (System.Reflection.PropertyInfo prop in props.Where(p => p.GetIndexParameters().Length == 0).OrderBy(p => p.Name))
                    {
                        try
                        {
                            // A getter that throws leaves its key out of the map instead of
                            // failing the whole request.
                            object? val = prop.GetValue(spec);
                            fields[$"Spec.{prop.Name}"] = val?.ToString() ?? string.Empty;
                        }
                        catch
                        {
                            // Some specification properties may throw.
                        }
                    }
                }

                return fields;
            }
        });
    }

    /// <summary>
    /// Lists every component of a member in order. Connection components also carry their designed
    /// and input type names and their position among connection components only, which is the
    /// member end number used elsewhere.
    /// </summary>
    public static async Task<List<ComponentSummaryData>> ListMemberComponents(int memberNumber)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            List<ComponentSummaryData> components = new List<ComponentSummaryData>();
            MemberHandle memberHandle = new MemberHandle(memberNumber);
            using ReadOnlyTransaction tr = new(currentJob!, false);
            tr.RefreshTable(Table.Member);
            Member? member;
            // Any exception from the lookup, as well as a missing member, is reported as the same
            // not-found error.
            try
            {
                member = Member.Get(memberHandle) ?? throw new McpProtocolException($"Could not find member with id {memberNumber}.");
            }
            catch
            {
                throw new McpProtocolException($"Could not find member with id {memberNumber}.");
            }

            List<DesignData.SDS2.Model.Component> allComponents = member.GetComponents().ToList();
            int connectionComponentCount = 0;  // 1st is member end A, 2nd is member end B;
            for (int i = 0; i < allComponents.Count; i++)
            {
                DesignData.SDS2.Model.Component comp = allComponents[i];
                string type = comp.GetType().Name;
                // The first number is the index among all components, while
                // connectionComponentCount counts only connection components. For example,
                // components [plate, connection, connection] give connection positions 0 and 1 at
                // component indices 1 and 2.
                if (comp is ConnectionComponent conComp)
                {
                    string designedSpecType = conComp.DesignedSpecification?.GetType().Name.Replace("Specification", "") ?? string.Empty;
                    string inputSpecType = conComp.InputSpecification?.GetType().Name.Replace("Specification", "") ?? string.Empty;
                    components.Add(new ComponentSummaryData(i, type, designedSpecType, connectionComponentCount, inputSpecType, memberNumber));
                    ++connectionComponentCount;
                }
                else
                {
                    components.Add(new ComponentSummaryData(i, type, null, null, null, memberNumber));
                }
            }
            return components;
        });
    }

    /// <summary>
    /// Returns the design results of the connection component at a member end, or null when the
    /// member has no connection component at that position.
    /// </summary>
    public static async Task<ConnectionComponentData?> GetConnectionComponent(
        int memberNumber, MemberEnd end)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using ReadOnlyTransaction tr = new(currentJob!, false);
            tr.RefreshTable(Table.Member);

            MemberHandle memberHandle;
            Member? member;
            try
            {
                memberHandle = new MemberHandle(memberNumber);
                member = Member.Get(memberHandle) ?? throw new McpProtocolException($"Could not find member with id {memberNumber}.");
            }
            catch
            {
                throw new McpProtocolException($"Could not find member with id {memberNumber}.");
            }

            List<ConnectionComponent> connComps = member.GetComponents().OfType<ConnectionComponent>().ToList();

            // The enum value is the position among connection components only. An end beyond the
            // number of connection components returns null instead of throwing.
            int index = (int)end;
            if (index < 0 || index >= connComps.Count)
            {
                return null;
            }

            ConnectionComponent conn = connComps[index];

            // Empty changed or failure messages are returned as null, so callers only need to test
            // for null.
            return new ConnectionComponentData(
                ConnectionChangedMessage: string.IsNullOrEmpty(conn.ConnectionChangedMessage) ? null : conn.ConnectionChangedMessage,
                ConnectionFailureMessage: string.IsNullOrEmpty(conn.ConnectionFailureMessage) ? null : conn.ConnectionFailureMessage,
                ComponentIndex: index,
                DesignedConnectionType: conn.DesignedSpecification?.GetType().Name.Replace("Specification", "") ?? string.Empty,
                InputConnectionType: conn.InputSpecification?.GetType().Name.Replace("Specification", "") ?? string.Empty,
                MaxCompression: conn.MaxCompression,
                MaxCompressionUnity: conn.MaxCompressionUnity,
                MaxMoment: conn.MaxMoment,
                MaxMomentUnity: conn.MaxMomentUnity,
                MaxPanelMoment: conn.MaxPanelMoment,
                MaxPanelMomentUnity: conn.MaxPanelMomentUnity,
                MaxShear: conn.MaxShear,
                MaxShearUnity: conn.MaxShearUnity,
                MaxTension: conn.MaxTension,
                MaxTensionUnity: conn.MaxTensionUnity,
                MaxTyingResistance: conn.MaxTyingResistance,
                MaxTyingResistanceUnity: conn.MaxTyingResistanceUnity,
                MemberNumber: memberNumber
            );
        });
    }
    

    /// <summary>
    /// Returns the materials, bolts and welds created by the connection at a member end, or null
    /// when no connection component sits at that position; end maps to a position the same way as
    /// in GetConnectionComponent.
    /// </summary>
    public static async Task<CreatedMaterialsData?> ListConnectionCreatedMaterials(
        int memberNumber, MemberEnd end)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using ReadOnlyTransaction tr = new(currentJob!, false);
            tr.RefreshTable(Table.Member);

            MemberHandle memberHandle = new MemberHandle(memberNumber);
            Member? member;
            try
            {
                member = Member.Get(memberHandle) ?? throw new McpProtocolException($"Could not find member with id {memberNumber}.");
            }
            catch
            {
                throw new McpProtocolException($"Could not find member with id {memberNumber}.");
            }

            List<ConnectionComponent> connComps = member.GetComponents().OfType<ConnectionComponent>().ToList();

            int index = (int)end;
            if (index < 0 || index >= connComps.Count)
            {
                return null;
            }

            // ResolveCreatedMaterialRefs turns the component into the three reference lists that
            // are returned with the member number and position.
            CreatedMaterialRefs refs = ResolveCreatedMaterialRefs(connComps[index]);
            return new CreatedMaterialsData(memberNumber, index, refs.Materials, refs.Bolts, refs.Welds);
        });
    }


    /// <summary>
    /// Evaluates one per-member-end schedule shorthand against a member end
    /// object: returns the name of its connection component's designed or input
    /// specification type with the "Specification" suffix stripped, or null
    /// when the member end carries no connection component.
    /// </summary>
    private static string? EvalConnectionTypeShorthand(object memberEndObj, string toolName)
    {
        // Only the DesignedConnectionType and InputConnectionType shorthands map to a property.
        // Any other name throws and lists the supported shorthands with parentheses.
        string propName = toolName switch
        {
            "DesignedConnectionType" => "DesignedSpecification",
            "InputConnectionType" => "InputSpecification",
            _ => throw new McpProtocolException(
                $"Unknown tool shorthand '{toolName}()'. Supported: {string.Join(", ", _memberEndScheduleShorthands.Select(s => s + "()"))}")
        };
        // The member end is read by reflection, so any object exposing a public
        // ConnectionComponent property works. An object without that property, or a null one,
        // gives null.
        System.Reflection.PropertyInfo? ccProp = memberEndObj?.GetType()
            .GetProperty("ConnectionComponent", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        object? cc = ccProp?.GetValue(memberEndObj);
        // A missing connection component gives null rather than an error, and the same holds for a
        // missing specification below.
        if (cc == null) return null;
        System.Reflection.PropertyInfo? specProp = cc.GetType()
            .GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        object? spec = specProp?.GetValue(cc);
        // Replace strips every "Specification" occurrence in the type name, matching the naming
        // used by the other connection queries.
        return spec?.GetType().Name.Replace("Specification", string.Empty);
    }
}
