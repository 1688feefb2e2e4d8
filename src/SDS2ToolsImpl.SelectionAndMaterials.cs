/*
 * Provides MCP tools that read, set and clear the SDS/2 Detailer selection and that build material
 * schedules, material weight totals and material-handle-list resources, plus the column checks and
 * evaluation used for bolt schedules. Public tool methods queue their work through
 * EnqueueOnMainThread. The selection tools send requests over SDS2Connection and turn the JSON
 * entries in each reply into typed handles with the TryParse* helpers. The material tools read the
 * open job inside read-only transactions and look up resources by URI in the shared
 * storedResources map, checking the kind string and payload type before use. Schedule columns are
 * all validated before any item is evaluated.
 */
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DesignData.SDS2.Database;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Primitives;
using TableName = DesignData.SDS2.Database.Table;
using Member = DesignData.SDS2.Model.Member;

namespace sds2_mcp;

/// <summary>
/// SDS/2 MCP Tools - Model Context Protocol tools for SDS/2 structural engineering software.
/// Provides access to job management, member operations, object handles, and data queries.
/// </summary>
internal sealed partial class SDS2ToolsImpl
{
    private static bool TryParseWeldWireHandle(JsonElement item, out WeldHandle? handle)
    {
        // The out value is set to null first, so it is always assigned even when parsing fails
        // part way through the chain.
        handle = null;
        // The item must be a JSON object with integer "member" and "index" properties. The &&
        // chain stops at the first missing or non-integral value, so a fractional index such as
        // 2.5 gives false rather than a truncated handle.
        if (item.TryGetProperty("member", out var memberEl) &&
            memberEl.TryGetInt32(out int member) &&
            item.TryGetProperty("index", out var indexEl) &&
            indexEl.TryGetInt32(out int index))
        {
            handle = new WeldHandle(member, index);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Hole selection is a thin setup over the shared SelectHandlesCore: it loads the handles from
    /// the resource and supplies the message for an empty list, the tool name, the JSON key, a
    /// handle-to-JSON writer, a JSON-to-handle parser and the result factory.
    /// </summary>
    private async Task<SelectHolesResult> SelectHolesCore(string holeHandlesResource)
    {
        var holeHandles = GetHoleHandleListFromResource(holeHandlesResource);
        // The writer lambda and TryParseHoleWireHandle use the same three property names, so a
        // change to one must be matched in the other. For example, handle (12, 0, 4) is written as
        // {"member":12,"materialIndex":0,"holeIndex":4}, and the parser reads it back as the same
        // handle.
        return await SelectHandlesCore(
            holeHandles,
            $"Resource '{holeHandlesResource}' contained no hole handles. Use StoreHoleHandles or GetHoleHandlesFromMembers to create a hole-handle-list resource first.",
            "SelectHoles",
            "holes",
            handle => new JsonObject
            {
                ["member"] = handle.MemberNumber,
                ["materialIndex"] = handle.MaterialIndex,
                ["holeIndex"] = handle.HoleIndex
            },
            TryParseHoleWireHandle,
            (selected, invalid) => new SelectHolesResult(selected, invalid));
    }

    private static bool TryParseHoleWireHandle(JsonElement item, out HoleHandle? handle)
    {
        // Cleared up front so that the out value is null whenever this returns false.
        handle = null;
        // All three integers must be present and must fit in Int32. If any one is missing, no
        // handle is built; the parser never fills a partial handle with zeros.
        if (item.TryGetProperty("member", out var memberEl) &&
            memberEl.TryGetInt32(out int member) &&
            item.TryGetProperty("materialIndex", out var materialEl) &&
            materialEl.TryGetInt32(out int materialIndex) &&
            item.TryGetProperty("holeIndex", out var holeEl) &&
            holeEl.TryGetInt32(out int holeIndex))
        {
            handle = new HoleHandle(member, materialIndex, holeIndex);
            return true;
        }
        return false;
    }

    private static bool TryParseMemberEndWireHandle(JsonElement item, out MemberEndHandle? handle)
    {
        handle = null;
        // "end" must be a JSON string that names a MemberEnd value. Case is ignored, so "left" and
        // "LEFT" parse alike. Enum.TryParse also accepts numeric text such as "0".
        if (item.TryGetProperty("member", out var memberEl) &&
            memberEl.TryGetInt32(out int member) &&
            item.TryGetProperty("end", out var endEl) &&
            endEl.ValueKind == JsonValueKind.String &&
            Enum.TryParse(endEl.GetString(), ignoreCase: true, out MemberEnd end))
        {
            handle = new MemberEndHandle(member, end);
            return true;
        }
        return false;
    }

    private static async Task<MixedSelectionResult> GetCurrentSelectionCore()
    {
        // One engine round trip returns every selected item type at once; each kind is read from
        // its own array property in the reply.
        var reply = await SDS2Connection.SendRequestAsync("GetCurrentSelection");

        // Only a string "error" property counts as an engine failure. An "error" holding any other
        // JSON kind is ignored and the arrays are still read.
        if (reply.TryGetProperty("error", out var engineError) &&
            engineError.ValueKind == JsonValueKind.String)
        {
            throw new McpProtocolException($"GetCurrentSelection failed: {engineError.GetString()}");
        }

        // Members come back as bare integers rather than objects, so this inline parser reads the
        // element itself and reports false (with member reset to 0) for any entry that is not an
        // Int32.
        var members = ReadHandleArray(reply, "members", (JsonElement item, out int member) =>
        {
            if (item.TryGetInt32(out member)) return true;
            member = 0; return false;
        });
        // Each typed array uses the matching wire parser. Each parser reports false for an entry
        // it cannot read, instead of throwing on a wrong property name or type.
        var materials = ReadHandleArray<MaterialHandle>(reply, "materials", TryParseMaterialWireHandle);
        var bolts = ReadHandleArray<BoltHandle>(reply, "bolts", TryParseBoltWireHandle);
        var welds = ReadHandleArray<WeldHandle>(reply, "welds", TryParseWeldWireHandle);
        var holes = ReadHandleArray<HoleHandle>(reply, "holes", TryParseHoleWireHandle);
        var memberEnds = ReadHandleArray<MemberEndHandle>(reply, "memberEnds", TryParseMemberEndWireHandle);

        return new MixedSelectionResult(members, materials, bolts, welds, holes, memberEnds);
    }

    private static async Task<ClearSelectionResult> ClearSelectionCore()
    {
        var reply = await SDS2Connection.SendRequestAsync("ClearSelection");
        // Success is true only when "success" is the JSON literal true. A missing property, false,
        // a string or a number all yield false, and no exception is raised.
        bool success = reply.TryGetProperty("success", out var successEl) &&
                       successEl.ValueKind == JsonValueKind.True;
        return new ClearSelectionResult(success);
    }

    /// <summary>
    /// Each Select* tool runs its instance core on the main-thread queue and blocks there on the
    /// async core with GetAwaiter().GetResult(). The outer await only waits for the queued work to
    /// finish.
    /// </summary>
    [McpServerTool(Name = "SelectMembers"), Description("Selects members in the current Detailer window by handle list resource")]
    public static async Task<SelectMembersResult> SelectMembers(
        [Description("URI to member-id-list resource")] string memberNumbersResource)
        => await EnqueueOnMainThread(() => Instance!.SelectMembersCore(memberNumbersResource).GetAwaiter().GetResult());

    [McpServerTool(Name = "SelectMaterials"), Description("Selects materials in the current Detailer window by handle list resource")]
    public static async Task<SelectMaterialsResult> SelectMaterials(
        [Description("URI to material-handle-list resource")] string materialHandlesResource)
        => await EnqueueOnMainThread(() => Instance!.SelectMaterialsCore(materialHandlesResource).GetAwaiter().GetResult());

    [McpServerTool(Name = "SelectBolts"), Description("Selects bolts in the current Detailer window by handle list resource")]
    public static async Task<SelectBoltsResult> SelectBolts(
        [Description("URI to bolt-handle-list resource")] string boltHandlesResource)
        => await EnqueueOnMainThread(() => Instance!.SelectBoltsCore(boltHandlesResource).GetAwaiter().GetResult());

    [McpServerTool(Name = "SelectWelds"), Description("Selects welds in the current Detailer window by handle list resource (engine side is a stub pending weld selection)")]
    public static async Task<SelectWeldsResult> SelectWelds(
        [Description("URI to weld-handle-list resource")] string weldHandlesResource)
        => await EnqueueOnMainThread(() => Instance!.SelectWeldsCore(weldHandlesResource).GetAwaiter().GetResult());

    [McpServerTool(Name = "SelectHoles"), Description("Selects holes in the current Detailer window by handle list resource")]
    public static async Task<SelectHolesResult> SelectHoles(
        [Description("URI to hole-handle-list resource")] string holeHandlesResource)
        => await EnqueueOnMainThread(() => Instance!.SelectHolesCore(holeHandlesResource).GetAwaiter().GetResult());

    /// <summary>
    /// ClearSelection and GetCurrentSelection use static cores, so unlike the Select* tools they do
    /// not go through Instance.
    /// </summary>
    [McpServerTool(Name = "ClearSelection"), Description("Clears the current Detailer window selection")]
    public static async Task<ClearSelectionResult> ClearSelection()
        => await EnqueueOnMainThread(() => ClearSelectionCore().GetAwaiter().GetResult());

    [McpServerTool(Name = "GetCurrentSelection"), Description("Returns the current Detailer window selection as item counts by type and paginated handle resources")]
    public static async Task<MixedSelectionResult> GetCurrentSelection()
        => await EnqueueOnMainThread(() => GetCurrentSelectionCore().GetAwaiter().GetResult());

    [McpServerTool(Name = "GetSelectionSummary"), Description("Returns only item counts by type for the current Detailer window selection")]
    public static async Task<SelectionSummaryData> GetSelectionSummary()
    {
        // This is a full selection request through the public tool. Only the list counts are kept,
        // which include member ends.
        var selection = await GetCurrentSelection();
        return new SelectionSummaryData(
            selection.Members.Count,
            selection.Materials.Count,
            selection.Bolts.Count,
            selection.Welds.Count,
            selection.Holes.Count,
            selection.MemberEnds.Count);
    }

    [McpServerTool(Name = "GetCurrentSelectionResources"), Description("Stores the current selection as handle-list resources per item type and returns URIs in one request. Preferred over GetCurrentSelection when you want to tee up follow-up tools like SelectMembers, GetMemberSchedule, ExportCIS2, etc., without paginating through the handle arrays. Returns empty resources for item types with no items in the selection.")]
    public static async Task<CurrentSelectionResources> GetCurrentSelectionResources()
    {
        // The selection is fetched once, and each non-empty handle list is then stored as its own
        // resource with a preview count of 0, so the returned previews hold no items and callers
        // use the URIs.
        var selection = await GetCurrentSelection();

        // An empty kind gets a placeholder with count 0, an empty list and a null URI instead of a
        // stored resource, so no empty resources are added to storedResources.
        var members = selection.Members.Count > 0
            ? await StoreMemberIds(selection.Members, 0)
            : new MemberIdResource(0, new List<int>(), null);

        var materials = selection.Materials.Count > 0
            ? await StoreMaterialHandles(selection.Materials, 0)
            : new MaterialHandleResource(0, new List<MaterialHandle>(), null);

        var bolts = selection.Bolts.Count > 0
            ? await StoreBoltHandles(selection.Bolts, 0)
            : new BoltHandleResource(0, new List<BoltHandle>(), null);

        var welds = selection.Welds.Count > 0
            ? await StoreWeldHandles(selection.Welds, 0)
            : new WeldHandleResource(0, new List<WeldHandle>(), null);

        var holes = selection.Holes.Count > 0
            ? await StoreHoleHandles(selection.Holes, 0)
            : new HoleHandleResource(0, new List<HoleHandle>(), null);

        return new CurrentSelectionResources(members, materials, bolts, welds, holes);
    }

    /// <summary>
    /// Validates a material schedule column spec. Accepts two forms:
    ///   - Native path: "Material.Piecemark",
    ///     "DesignData.SDS2.Model.Material.Weight" — must start with "Material."
    ///     after namespace stripping.
    ///   - Shorthand method form with parentheses: "GetMaterialWeight()".
    /// Returns null when well-formed; otherwise a one-line error message.
    /// </summary>
    private static string? ValidateMaterialScheduleColumn(string column, object? sampleRoot = null)
    {
        // Surrounding whitespace is ignored in both forms, so " GetMaterialWeight() " is accepted.
        var trimmed = column.Trim();

        // Shorthand form: ends in "()" → treat the whole thing as a tool call, not a path.
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            // The range [..^2] drops the trailing "()", so "GetMaterialWeight()" becomes
            // "GetMaterialWeight" before the ordinal, case-sensitive match.
            var shorthandName = trimmed[..^2];
            return shorthandName switch
            {
                "GetMaterialWeight" => null,
                _ => $"Unknown tool shorthand '{trimmed}'. Supported: GetMaterialWeight()",
            };
        }

        // Native path form.
        var stripped = trimmed;
        // Only the first prefix in _namespaceStripPrefixes that matches is removed, because of the
        // break. The order of that list therefore decides which prefix wins when several could
        // apply.
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(prefix, StringComparison.Ordinal))
            {
                stripped = stripped[prefix.Length..];
                break;
            }
        }

        // A root alone (such as "Material") yields fewer than two pieces and is rejected, because
        // a column must name at least one property.
        var pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            return "Needs at least Material.Property (e.g. 'Material.Piecemark')";
        }

        // The root comparison is ordinal, so "material.Piecemark" fails here.
        if (pieces[0] != "Material")
        {
            return $"'{pieces[0]}' is not a supported root type. Use 'Material'";
        }

        // The remaining segments are checked by reflection on the Material type. The sample
        // object, when given, is passed along, and is null when no sample could be loaded.
        return ValidateScheduleColumnSegments(typeof(Material), sampleRoot, pieces);
    }

    /// <summary>
    /// Evaluates one schedule column for a given material. Returns the output key and the value.
    /// Validation runs separately; malformed paths here should be rare (only if validation was bypassed).
    /// Supports native-path ("Material.Piecemark") and the single shorthand ("GetMaterialWeight()").
    /// </summary>
    private (string Key, object? Value) EvalMaterialScheduleColumn(
        int memberNum, int matIndex, Material material, string column)
    {
        // This must accept the same forms as ValidateMaterialScheduleColumn, since validation runs
        // first and this method then trusts its result.
        var trimmed = column.Trim();

        // Shorthand form: "GetMaterialWeight()".
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            var shorthandName = trimmed[..^2];
            try
            {
                // Weight is rounded to three decimals with Math.Round's default
                // round-half-to-even, so 123.45678 becomes 123.457. The output key is "Weight",
                // not the column text.
                return shorthandName switch
                {
                    "GetMaterialWeight" => ("Weight", Math.Round(material.Weight, 3)),
                    _ => (shorthandName, $"[unsupported tool call: {shorthandName}]"),
                };
            }
            catch (Exception ex)
            {
                // Any failure while reading the weight is rethrown as a protocol error that names
                // the shorthand and keeps the original exception as the inner one.
                throw new McpProtocolException($"Error calling tool '{shorthandName}': {ex.Message}", ex);
            }
        }

        // Native path form.
        var stripped = trimmed;
        // This stripping is the same as in validation, so both methods see the same pieces for a
        // given column.
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(prefix, StringComparison.Ordinal))
            {
                stripped = stripped[prefix.Length..];
                break;
            }
        }

        var pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            // These bracketed strings are returned as cell values rather than thrown, so a column
            // that bypassed validation still produces a row.
            return (stripped, "[path needs at least Material.Property]");
        }
        if (pieces[0] != "Material")
        {
            return (stripped, "[only Material.* paths supported]");
        }

        // The header drops the root, so "Material.Piecemark" is keyed "Piecemark". Two columns
        // with the same tail write the same key, and the later one overwrites the earlier one in
        // the row. The material argument is used only by the shorthand; path columns are resolved
        // through the expression string.
        string header = string.Join(".", pieces.Skip(1));
        // The expression names the material. For example, member 12, index 3 and
        // column "Material.Piecemark" give "Material(12,3).Piecemark".
        string expression = $"Material({memberNum},{matIndex})." + string.Join(".", pieces.Skip(1));
        return EvalScheduleColumnValue(header, expression);
    }

    private static List<Dictionary<string, object?>> GetMaterialSchedule(
        List<MaterialHandle> materials,
        IReadOnlyList<string> columns)
    {
        // This needs an open job; everything below reads it inside one read-only transaction that
        // spans validation and all rows.
        RequireCurrentJob();

        using var tx = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
        // The material table is refreshed before any reads, so the sample and every row are read
        // from that state.
        tx.RefreshTable(TableName.Material);

        // Validate columns using a sample material before evaluating per item errors.
        MaterialHandle? firstMaterialHandle = materials.Count > 0 ? materials[0] : null;
        // The sample comes from the first handle only. It stays null when the list is empty, the
        // member is missing or the index is out of range, and validation then falls back to
        // type-only checks.
        Material? sampleMaterial = null;
        if (firstMaterialHandle is not null)
        {
            var member = Member.Get(new MemberHandle(firstMaterialHandle.MemberNumber));
            var list = member?.GetMaterial();
            if (list is not null && firstMaterialHandle.MaterialIndex >= 0 && firstMaterialHandle.MaterialIndex < list.Count)
                sampleMaterial = list[firstMaterialHandle.MaterialIndex];
        }

        // Every column is validated, but only the first error is reported. With an empty columns
        // list nothing fails, and each row holds only MemberNumber and MaterialIndex.
        var columnErrors = columns
            .Select(col => (Column: col, Error: ValidateMaterialScheduleColumn(col, sampleMaterial)))
            .Where(x => x.Error is not null)
            .ToList();
        if (columnErrors.Count > 0)
        {
            // Throwing before the loop means a bad column never yields a partial schedule.
            throw new McpProtocolException($"{columnErrors[0].Column}: {columnErrors[0].Error}");
        }

        var results = new List<Dictionary<string, object?>>();
        // Rows follow the order of the handle list. Duplicate handles produce duplicate rows.
        foreach (var materialHandle in materials)
        {
            var memberHandle = new MemberHandle(materialHandle.MemberNumber);
            // Unlike GatherMaterialHandlesFromMembers, which skips missing members, a missing
            // member here aborts the whole schedule with an error.
            var member = Member.Get(memberHandle)
                ?? throw new McpProtocolException($"Member {materialHandle.MemberNumber} not found");

            var materialList = member.GetMaterial();
            // The index is checked against the member's material list before Material.Get, so a
            // stale handle such as index 5 on a member with 3 materials gives a clear range error.
            if (materialHandle.MaterialIndex < 0 || materialHandle.MaterialIndex >= materialList.Count)
            {
                throw new McpProtocolException(
                    $"Material index {materialHandle.MaterialIndex} out of range for member {materialHandle.MemberNumber}");
            }

            // The tool's own MaterialHandle record is converted to the SDS/2 database handle type,
            // which is built from a MemberHandle and an index.
            var sdsMaterialHandle = new DesignData.SDS2.Database.MaterialHandle(memberHandle, materialHandle.MaterialIndex);
            var material = Material.Get(sdsMaterialHandle)
                ?? throw new McpProtocolException(
                    $"Could not load material {materialHandle.MaterialIndex} on member {materialHandle.MemberNumber}");

            // The identifying keys are written first. A column whose output key is "MemberNumber"
            // or "MaterialIndex" would replace them.
            var row = new Dictionary<string, object?>
            {
                ["MemberNumber"] = materialHandle.MemberNumber,
                ["MaterialIndex"] = materialHandle.MaterialIndex
            };

            foreach (var column in columns)
            {
                // The evaluator is an instance method, so this static method reaches it through
                // Instance.
                var (outKey, value) = Instance!.EvalMaterialScheduleColumn(
                    materialHandle.MemberNumber, materialHandle.MaterialIndex, material, column);
                row[outKey] = value;
            }

            results.Add(row);
        }

        return results;
    }

    private static List<MaterialHandle> GatherMaterialHandlesFromMembers(
        List<int> memberNumbers)
    {
        // This opens no transaction of its own. GetMaterialHandlesFromMembers calls it inside one,
        // and GetMaterialScheduleFromMembers calls it before GetMaterialSchedule opens its own.
        RequireCurrentJob();

        var materialHandles = new List<MaterialHandle>();
        // An empty list gives no handles; the callers expand an empty URI to every member.
        foreach (var memberNum in memberNumbers)
        {
            var handle = new MemberHandle(memberNum);
            var member = Member.Get(handle);
            // Member numbers that no longer resolve are skipped without error, so the result can
            // be shorter than the input suggests.
            if (member == null) continue;

            var materialList = member.GetMaterial();
            // One handle is made per material index. For example, member 7 with three materials
            // yields (7,0), (7,1) and (7,2).
            for (int m = 0; m < materialList.Count; m++)
            {
                materialHandles.Add(new MaterialHandle(memberNum, m));
            }
        }

        return materialHandles;
    }

    [McpServerTool(Name = "GetMaterialScheduleFromMaterials"), Description("Returns a table of material properties for the materials in a material-handle-list resource (as created by SelectMaterials, GetMaterialHandlesFromMembers, StoreMaterialHandles, GetCurrentSelection. Columns must be either a path within SDS/2 Diamond.Common.Objects classes (e.g. 'Material.Piecemark') or a supported tool shorthand (e.g. 'GetMaterialWeight()')")]
    public static async Task<List<Dictionary<string, object?>>> GetMaterialScheduleFromMaterials(
        [Description("URI to resource of type material-handle-list")] string materialHandlesResource,
        [Description("Columns. Each is either a path within Diamond.Common.Objects classes (e.g. 'Material.Piecemark') or a shorthand tool call (e.g. 'GetMaterialWeight()'). Must not be empty")] IReadOnlyList<string> columns)
    {
        return await EnqueueOnMainThread(() =>
        {
            // A null, empty or whitespace URI is rejected here. This tool has no all-members
            // fallback.
            if (string.IsNullOrWhiteSpace(materialHandlesResource))
            {
                throw new McpProtocolException("URI to a resource of material handles is required.");
            }

            // The resource must already be in storedResources, be of kind "material-handle-list"
            // and hold a List<MaterialHandle> payload. Each check has its own error message.
            if (!storedResources.TryGetValue(materialHandlesResource, out var resource))
            {
                throw new McpProtocolException($"Resource {materialHandlesResource} not found.");
            }

            if (!string.Equals(resource.Kind, "material-handle-list", StringComparison.Ordinal))
            {
                throw new McpProtocolException($"Resource kind must be 'material-handle-list' but was '{resource.Kind}'.");
            }

            if (resource.Payload is not List<MaterialHandle> materials)
            {
                throw new McpProtocolException($"Resource payload for {materialHandlesResource} is not a material handle list.");
            }

            // Column validation and job checks happen inside GetMaterialSchedule, after the
            // resource checks.
            return GetMaterialSchedule(materials, columns);
        });
    }

    [McpServerTool(Name = "GetMaterialScheduleFromMembers"), Description("Returns a table of material properties (one row per material per member) for the materials in a member-id-list resource (as created by SelectMembers, GetMemberHandlesFromAttributePermutations or StoreMemberIds). Columns must be either a path within SDS/2 Diamond.Common.Objects classes (e.g. 'Material.Piecemark') or a supported tool shorthand (e.g. 'GetMaterialWeight()'). Pass an empty resource URI to include materials on every member in the current SDS/2 job.")]
    public static async Task<List<Dictionary<string, object?>>> GetMaterialScheduleFromMembers(
        [Description("URI to resource of members ids. Use an empty URI for all of the job's members")] string memberNumbersResource,
        [Description("Columns. Each is either a path within Diamond.Common.Objects classes (e.g. 'Material.Piecemark') or a shorthand tool call (e.g. 'GetMaterialWeight()'). Must not be empty")] IReadOnlyList<string> columns)
    {
        return await EnqueueOnMainThread(() =>
        {
            List<int> numbers = new();
            // Only null or "" triggers the all-members path. A whitespace-only URI falls through
            // to the lookup below and fails as not found.
            if (string.IsNullOrEmpty(memberNumbersResource))
            {
                // Use all members when an empty URI is provided
                numbers = GatherAllMemberIds();
            }
            else {
                if (!storedResources.TryGetValue(memberNumbersResource, out var resource))
                {
                    throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
                }

                if (!string.Equals(resource.Kind, "member-id-list", StringComparison.Ordinal))
                {
                    throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{resource.Kind}'.");
                }

                if (resource.Payload is not List<int> memberIds)
                {
                    throw new McpProtocolException($"Resource payload for {memberNumbersResource} is not a member number list.");
                }
                // The stored payload list is used directly rather than copied.
                numbers = memberIds;
            }


            // Material handles are gathered first, skipping missing members, and then passed to
            // the schedule, which validates columns and builds the rows.
            var materials = GatherMaterialHandlesFromMembers(numbers);
            return GetMaterialSchedule(materials, columns);
        });
    }

    [McpServerTool(Name = "GetMaterialHandlesFromMembers"), Description("Returns material handle resources for all the materials on the members referenced by relevant resource URI")]
    public static async Task<MaterialHandleResource> GetMaterialHandlesFromMembers(
        [Description("URI to resource of type member-id-list from SelectMembers, GetMemberHandlesFromAttributePermutations or StoreMemberIds")] string memberNumbersResource,
        [Description("Maximum number of material handles to include in the response preview")] int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();

            // Unlike GetMaterialScheduleFromMembers, an empty URI is an error here rather than a
            // request for every member.
            if (string.IsNullOrWhiteSpace(memberNumbersResource))
            {
                throw new McpProtocolException("URI to a resource of member numbers is required.");
            }

            List<MaterialHandle> materialHandles;
            using (var tx = new ReadOnlyTransaction(currentJob!, writeExceptions: false))
            {
                // The material table is refreshed before gathering, so the handle list reflects
                // the current material counts of each member.
                tx.RefreshTable(TableName.Material);

                if (!storedResources.TryGetValue(memberNumbersResource, out var resource))
                {
                    throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
                }

                if (!string.Equals(resource.Kind, "member-id-list", StringComparison.Ordinal))
                {
                    throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{resource.Kind}'.");
                }

                if (resource.Payload is not List<int> memberIds)
                {
                    throw new McpProtocolException($"Resource payload for {memberNumbersResource} is not a member number list.");
                }

                materialHandles = GatherMaterialHandlesFromMembers(memberIds);
            }

            // The new resource is stored after the transaction is disposed. Its metadata records
            // the input URI under "InputResourceUri".
            var uri = StoreResource(
                kind: "material-handle-list",
                payload: materialHandles,
                itemCount: materialHandles.Count,
                new Dictionary<string, object?> { ["InputResourceUri"] = memberNumbersResource });

            // A negative preview count is clamped to 0. For example, -5 gives an empty preview,
            // while 3 with 10 handles gives the first 3, and the full count is still 10.
            int preview = Math.Max(previewCount, 0);
            var preview_items = materialHandles.Take(preview).ToList();
            return new MaterialHandleResource(materialHandles.Count, preview_items, uri);
        });
    }

    [McpServerTool(Name = "GetMaterialWeights"), Description("Calculates the weights of the given materials summarized by material record")]
    public static async Task<MaterialWeightSummaryCompact> GetMaterialWeights(
        [Description("URI to resource of type material-handle-list")] string materialHandlesResource
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();

            // The resource is looked up only after the transaction is opened, but an empty URI is
            // rejected before that.
            if (string.IsNullOrWhiteSpace(materialHandlesResource))
            {
                throw new McpProtocolException("materialHandlesResource is required.");
            }

            var weightItems = new List<MaterialWeightItem>();
            // The total adds the raw weights without the three-decimal rounding used by the
            // GetMaterialWeight() shorthand. For example, 100.5 and 200.25 give 300.75 over 2
            // items.
            double totalWeight = 0;

            using (var tx = new ReadOnlyTransaction(currentJob!, writeExceptions: false))
            {
                tx.RefreshTable(TableName.Material);

                if (!storedResources.TryGetValue(materialHandlesResource, out var resource))
                {
                    throw new McpProtocolException($"Resource {materialHandlesResource} not found.");
                }

                if (!string.Equals(resource.Kind, "material-handle-list", StringComparison.Ordinal))
                {
                    throw new McpProtocolException($"Resource kind must be 'material-handle-list' but was '{resource.Kind}'.");
                }

                if (resource.Payload is not List<MaterialHandle> handles)
                {
                    throw new McpProtocolException($"Resource payload for {materialHandlesResource} is not a material handle list.");
                }

                // Any missing member, bad index or unloadable material aborts the whole call.
                // Since StoreResource runs after the loop, no partial weight resource is stored.
                foreach (var handle in handles)
                {
                    var memberHandle = new MemberHandle(handle.MemberNumber);
                    var member = Member.Get(memberHandle)
                        ?? throw new McpProtocolException($"Member {handle.MemberNumber} not found.");

                    var materialList = member.GetMaterial();
                    if (handle.MaterialIndex < 0 || handle.MaterialIndex >= materialList.Count)
                    {
                        throw new McpProtocolException(
                            $"Material index {handle.MaterialIndex} out of range for member {handle.MemberNumber}.");
                    }

                    var materialHandle = new DesignData.SDS2.Database.MaterialHandle(new MemberHandle(handle.MemberNumber), handle.MaterialIndex);
                    var material = Material.Get(materialHandle)
                        ?? throw new McpProtocolException(
                            $"Could not access material {handle.MaterialIndex} on member {handle.MemberNumber}.");

                    weightItems.Add(new MaterialWeightItem(
                        handle.MemberNumber,
                        handle.MaterialIndex,
                        material.Weight));

                    totalWeight += material.Weight;
                }
            }

            // The per-item weights go into their own resource, and only the total, the count and
            // its URI are returned.
            var uri = StoreResource(
                kind: "material-weight-items",
                payload: weightItems,
                itemCount: weightItems.Count,
                new Dictionary<string, object?> { ["InputResourceUri"] = materialHandlesResource });

            return new MaterialWeightSummaryCompact(
                totalWeight,
                weightItems.Count,
                uri);
        });
    }

    /// <summary>
    /// These three adapters wrap the generic loader. Each lambda forwards the out parameter to the
    /// matching wire parser so the loader can stay typed per handle kind.
    /// </summary>
    private static List<MaterialHandle> GetMaterialHandleListFromResource(string materialHandlesResource)
        => GetHandleListFromResource(materialHandlesResource, "material-handle-list",
            (JsonElement item, out MaterialHandle? h) => TryParseMaterialWireHandle(item, out h));

    private static List<BoltHandle> GetBoltHandleListFromResource(string boltHandlesResource)
        => GetHandleListFromResource(boltHandlesResource, "bolt-handle-list",
            (JsonElement item, out BoltHandle? h) => TryParseBoltWireHandle(item, out h));

    private static List<WeldHandle> GetWeldHandleListFromResource(string weldHandlesResource)
        => GetHandleListFromResource(weldHandlesResource, "weld-handle-list",
            (JsonElement item, out WeldHandle? h) => TryParseWeldWireHandle(item, out h));

    [McpServerTool(Name = "StoreMaterialHandles"), Description("Creates a material-handle-list resource from given handles (without adding them to the selection)")]
    public static async Task<MaterialHandleResource> StoreMaterialHandles(
        [Description("List of material handles to store")] IReadOnlyList<MaterialHandle> materialHandles,
        [Description("Maximum number of material handles to include in the response preview")] int previewCount)
    {
        // The given handles are stored as-is, with empty metadata. Nothing checks that the members
        // or indexes exist in the job.
        return await EnqueueOnMainThread(() =>
        {
            var uri = StoreResource(
                kind: "material-handle-list",
                payload: materialHandles,
                itemCount: materialHandles.Count,
                new Dictionary<string, object?>()
            );
            // The preview is clamped in the same way as in GetMaterialHandlesFromMembers: negative
            // counts give an empty preview.
            int preview = Math.Max(previewCount, 0);
            var preview_items = materialHandles.Take(preview).ToList();
            return new MaterialHandleResource(materialHandles.Count, preview_items, uri);
        });
    }

    /// <summary>
    /// Validates a bolt schedule column spec. No computed values are available for bolts,
    /// so shorthand isn't supported. The column is walked as a Bolt.* or DesignData.SDS2.Model.Bolt.*
    /// property path via reflection against the Bolt type.
    /// </summary>
    private static string? ValidateBoltScheduleColumn(string column, object? sampleRoot = null)
    {
        // Whitespace is trimmed the same way as for material columns.
        var trimmed = column.Trim();

        // Any text ending in "()" is rejected for bolts, because no shorthand names exist for
        // them.
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            return $"Unknown tool shorthand '{trimmed}'. No computed values are available for bolts.";
        }

        var stripped = trimmed;
        // Only the first matching prefix is removed, in list order, as in the material path.
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(prefix, StringComparison.Ordinal))
            {
                stripped = stripped[prefix.Length..];
                break;
            }
        }

        // A bare root yields fewer than two pieces and is refused, since a column must name at
        // least one property.
        var pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            return "Needs at least Bolt.Property (e.g. 'Bolt.Diameter')";
        }

        // The root must be exactly "Bolt", compared case-sensitively.
        if (pieces[0] != "Bolt")
        {
            return $"'{pieces[0]}' is not a supported root type. Use 'Bolt'";
        }

        // Property segments are checked by reflection on the Bolt type, with the optional sample
        // object passed through.
        return ValidateScheduleColumnSegments(typeof(Bolt), sampleRoot, pieces);
    }

    private (string Key, object? Value) EvalBoltScheduleColumn(
        int memberNum, int boltIndex, string column)
    {
        // This mirrors ValidateBoltScheduleColumn, but returns placeholder values instead of error
        // messages for columns that would fail validation.
        var trimmed = column.Trim();
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            // The key is the trimmed column text itself, so the placeholder stays traceable to the
            // column that produced it.
            return (trimmed, "[no computed values available for bolts]");
        }

        var stripped = trimmed;
        foreach (var prefix in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(prefix, StringComparison.Ordinal))
            {
                stripped = stripped[prefix.Length..];
                break;
            }
        }

        var pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            // Malformed paths become bracketed cell values keyed by the stripped text rather than
            // exceptions.
            return (stripped, "[path needs at least Bolt.Property]");
        }
        if (pieces[0] != "Bolt")
        {
            return (stripped, "[only Bolt.* paths supported]");
        }

        // As for materials, the header drops the root, so "Bolt.Diameter" is keyed "Diameter", and
        // columns sharing a tail share a key.
        string header = string.Join(".", pieces.Skip(1));
        // The expression follows the same pattern as for materials. For example, member 5, bolt 2 and
        // "Bolt.Diameter" give "Bolt(5,2).Diameter".
        string expression = $"Bolt({memberNum},{boltIndex})." + string.Join(".", pieces.Skip(1));
        return EvalScheduleColumnValue(header, expression);
    }
}
