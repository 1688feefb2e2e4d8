/*
 * Publishes an SDS2 job to an MCP client as a set of tools. Each public static method tagged
 * McpServerTool carries a title, hint flags and description text. All but two forward their
 * arguments unchanged to SDS2ToolsImpl, and those two return EmbeddedDocs text. Parameters and
 * descriptions pass resource URIs rather than raw lists, so a client chains tools: a Store* or
 * Get*Ids/Handles tool yields a URI that the schedule, selection and weight tools take.
 * CreateAllTools finds the tagged methods by reflection and names each tool after its method.
 * UnwrapReturnType and BuildFieldList then append the return type's flattened public properties to
 * the description when that type is declared in this assembly.
 */
using Model = DesignData.SDS2.Model;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace sds2_mcp;

/// <summary>
/// The class keeps no fields and every member is static, so any state the tools share lives outside
/// it. The McpServerToolType attribute marks the class for the MCP SDK's attribute-based discovery,
/// while CreateAllTools builds tools from the same tagged methods by hand. Renaming a tool method
/// renames the tool clients call, because CreateAllTools uses the method name. Tool names written
/// inside description strings are plain text and do not follow such a rename.
/// </summary>
[McpServerToolType]
internal sealed class SDS2Tools
{
    /// <summary>
    /// Takes no parameters and returns a string, which UnwrapReturnType reduces to System.String.
    /// That type lies outside this assembly, so the published description is exactly the
    /// Description text, with no Fields suffix. Awaiting the impl task passes its result through,
    /// and any exception it throws reaches the MCP caller as the same exception.
    /// </summary>
    [McpServerTool(
        Title = "Get SDS2 Version",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the SDS2 version being used.")]
    public static async Task<string> GetSDS2Version()
        => await SDS2ToolsImpl.GetSDS2Version();

    /// <summary>
    /// Same shape as GetSDS2Version: no arguments, a string result and no field list. The ReadOnly
    /// and Idempotent flags set here are the ones CreateAllTools copies into the tool options.
    /// Clients use them as hints when deciding whether a call may be repeated or run without
    /// confirmation.
    /// </summary>
    [McpServerTool(
        Title = "Get SDS2 Open Job",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("The name of the open job or project.")]
    public static async Task<string> GetSDS2OpenJob()
        => await SDS2ToolsImpl.GetSDS2OpenJob();

    /// <summary>
    /// Does not call SDS2ToolsImpl. The markdown comes synchronously from EmbeddedDocs, and
    /// Task.FromResult wraps it so the signature still matches the other tools. CreateAllTools
    /// unwraps the Task&lt;string&gt; to string, so no field list is added. Any exception from
    /// EmbeddedDocs is thrown before the task is created, rather than stored in it.
    /// </summary>
    [McpServerTool(
        Title = "Get SDS2 Conventions",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the SDS2 MCP conventions and glossary reference document. Covers units, coordinate system, key terms, and general conventions. Call this if you are unsure about SDS2 terminology or data conventions.")]
    public static Task<string> GetSDS2Conventions()
        => Task.FromResult(EmbeddedDocs.GetConventionsMarkdown());

    /// <summary>
    /// Works like GetSDS2Conventions: embedded markdown returned through Task.FromResult without
    /// touching the SDS2 connection. This tool's description asks the client to call it before
    /// complex tasks. That is the only ordering this file asks of clients, and the code itself does
    /// not enforce it.
    /// </summary>
    [McpServerTool(
        Title = "Get Usage Instructions",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns guidelines for using the SDS2 MCP server APIs and tools. Call this before starting a complex SDS2 task if you need guidance on how to use the tools correctly.")]
    public static Task<string> GetUsageInstructions()
        => Task.FromResult(EmbeddedDocs.GetUsageInstructionsMarkdown());

    /// <summary>
    /// The int result passes through UnwrapReturnType as System.Int32, so no field list is
    /// appended. A count of zero is returned like any other value; this wrapper adds no special
    /// case for an empty job.
    /// </summary>
    [McpServerTool(
        Title = "Get Members Count",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Count of members (assemblies) in the project.")]
    public static async Task<int> GetMemberCount()
        => await SDS2ToolsImpl.GetMemberCount();

    /// <summary>
    /// Returns the resource URI as a bare string rather than a MemberIdResource. It therefore
    /// carries no count or preview, and CreateAllTools attaches no Fields text. The sequence, zone
    /// and type variants return MemberIdResource, and their description gains a field list when
    /// that type is declared in this assembly.
    /// </summary>
    [McpServerTool(
        Title = "Get All Member Ids",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a URI to a resource containing all member numbers (identifiers) available in the current project.")]
    public static async Task<string> GetAllMemberIds()
        => await SDS2ToolsImpl.GetAllMemberIds();

    /// <summary>
    /// The sequence name reaches the impl exactly as the client sent it, with no trimming or case
    /// folding here. The case-sensitivity the description states is therefore decided entirely
    /// downstream. previewCount defaults to 1 and is not range-checked in this wrapper.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids By Sequence",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a URI to a resource containing the member numbers belonging to the named sequence. Sequence names are case-sensitive. Returns an error if the sequence name is not found, along with the list of valid sequence names. ")]
    public static async Task<MemberIdResource> GetMemberIdsBySequence(
        [Description("The sequence name to filter by, e.g. 'Seq 1'.")] string sequence,
        [Description("Number of member ids to include in preview.")] int previewCount = 1)
        => await SDS2ToolsImpl.GetMemberIdsBySequence(sequence, previewCount);

    /// <summary>
    /// List&lt;string&gt; is unwrapped one level to string, which is not a type of this assembly,
    /// so the description gets no field list. The names it returns are meant to be fed back,
    /// unchanged, as the sequence argument of GetMemberIdsBySequence.
    /// </summary>
    [McpServerTool(
        Title = "Get Sequences",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all sequence names defined in the current job. Use this to find valid names for GetMemberIdsBySequence.")]
    public static async Task<List<string>> GetSequences()
        => await SDS2ToolsImpl.GetSequences();

    /// <summary>
    /// UnwrapReturnType strips Task and then List, leaving ZoneSummary. If ZoneSummary is declared
    /// in this assembly, its public properties are appended to the description, and nested types
    /// from this assembly are expanded with dotted names.
    /// </summary>
    [McpServerTool(
        Title = "Get Zones",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all zones defined in the current job, each with its list of sequence names. Zones are user-defined groupings of sequences. ")]
    public static async Task<List<ZoneSummary>> GetZones()
        => await SDS2ToolsImpl.GetZones();

    /// <summary>
    /// The zone counterpart of GetMemberIdsBySequence: a name passed verbatim, previewCount
    /// defaulting to 1, and a MemberIdResource result. Zone names come from GetZones, just as
    /// sequence names come from GetSequences.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids By Zone",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the member numbers belonging to all sequences in the named zone. Zone names are case-sensitive. Returns an error if the zone name is not found, along with the list of valid zone names.")]
    public static async Task<MemberIdResource> GetMemberIdsByZone(
        [Description("The zone name to filter by.")] string zone,
        [Description("Number of member ids to include in preview.")] int previewCount = 1)
        => await SDS2ToolsImpl.GetMemberIdsByZone(zone, previewCount);

    /// <summary>
    /// Shares its element type with GetMemberType, which returns MemberTypeInfo? for one member.
    /// After unwrapping, both tools publish the same field list, so the list and single-member
    /// answers describe their entries identically.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Types In Job",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the distinct member type names (e.g. Beam, Column, Girt) present in the current job, paired with their job-configured description strings.")]
    public static async Task<List<MemberTypeInfo>> GetMemberTypesInJob()
        => await SDS2ToolsImpl.GetMemberTypesInJob();

    /// <summary>
    /// Rows are List&lt;Dictionary&lt;string, object?&gt;&gt;. UnwrapReturnType removes only the
    /// List, leaving a framework Dictionary, so no Fields suffix is generated. The column syntax in
    /// the Description text is the only schema the client sees for these rows. The
    /// memberNumbersResource string, including an empty one, and the columns list are forwarded
    /// untouched.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for a list of members. " +
        "Pass an empty memberIds list to include all members in the job. " +
        "Each entry in 'columns' defines one column and can be either:\n" +
        "  - An API property path starting with 'Member.' or 'MemberBrief.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Member.Piecemark', 'Member.Approval', 'DesignData.SDS2.Model.Member.SectionSize',\n" +
        "              'MemberBrief.Grade', 'Member.MemberType'\n" +
        "  - A tool call shorthand ending with '()' for values that require computation:\n" +
        "    'GetMemberWeight()' — total fabricated weight in pounds for the member.\n" +
        "    'GetMemberType()' — member type enum name.\n" +
        "Use IntrospectExpressionListMembers with 'Member(N)' or 'MemberBrief(N)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetMemberSchedule(
        [Description("URI to a resource containing member numbers to include in the schedule. Pass an empty URI to include all members in the job.")] string memberNumbersResource,
        [Description("Column definitions — API property paths (Member.* / MemberBrief.*) or tool call shorthands (GetMemberWeight(), etc.).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetMemberSchedule(memberNumbersResource, columns);

    /// <summary>
    /// Declares Idempotent = false, as do the other Store* tools and GetCurrentSelectionResources.
    /// CreateAllTools copies that flag, so clients are told that repeating the call is not
    /// equivalent to making it once. OpenWorld is left unset on the Store* tools. previewCount
    /// defaults to 1, and the minimum of 0 in its description is not enforced in this wrapper.
    /// </summary>
    [McpServerTool(
        Title = "Store Member Ids",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of member numbers as a server-side member-id-list resource and returns its URI. Use this to convert a known list of member numbers into a resource that can be passed to resource-based tools such as GetMaterialHandlesFromMembers, GetBoltHandlesFromMembers, GetWeldHandlesFromMembers, GetMaterialScheduleFromMembers, GetBoltScheduleFromMembers, GetWeldScheduleFromMembers, GetMemberWeights, etc.")]
    public static async Task<MemberIdResource> StoreMemberIds(
        [Description("The member numbers to store.")] IReadOnlyList<int> memberNumbers,
        [Description("Number of member ids to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreMemberIds(memberNumbers, previewCount);

    /// <summary>
    /// Takes a single URI string. The parameter type is plain string, so nothing here checks that
    /// it names a member-id-list rather than another kind of resource. The impl's
    /// SelectMembersResult is returned as-is and, like the other Select* results, gets a field list
    /// when its type belongs to this assembly.
    /// </summary>
    [McpServerTool(
        Title = "Select Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Selects the member numbers named by a member-id-list resource in the interactive SDS2 3D view, adding them to the current selection. Use StoreMemberIds or a GetMemberIdsBy* tool first to obtain a member-id-list resource URI. Returns which member numbers were selected vs. invalid/not found. This appends to the current selection by default. Calling ClearSelection prior to this will create a selection with only this result. Assume the request is to append the selection unless indicated otherwise.")]
    public static async Task<SelectMembersResult> SelectMembers(
        [Description("Resource URI containing member numbers to select (kind: member-id-list).")] string memberNumbersResource)
        => await SDS2ToolsImpl.SelectMembers(memberNumbersResource);

    /// <summary>
    /// Same pattern as SelectMembers, but for a material-handle-list URI. Only the parameter name
    /// and description tell the client which resource kind belongs here. The wrapper forwards
    /// whatever string arrives.
    /// </summary>
    [McpServerTool(
        Title = "Select Materials",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Selects the material handles named by a material-handle-list resource in the interactive SDS2 3D view, adding them to the current selection. Use StoreMaterialHandles or GetMaterialHandlesFromMembers first to obtain a material-handle-list resource URI. Returns which material handles were selected vs. invalid/not found.This appends to the current selection by default. Calling ClearSelection prior to this will create a selectionwith only this result. Assume the request is to append the selection unless indicated otherwise.")]
    public static async Task<SelectMaterialsResult> SelectMaterials(
        [Description("Resource URI containing material handles to select (kind: material-handle-list).")] string materialHandlesResource)
        => await SDS2ToolsImpl.SelectMaterials(materialHandlesResource);

    /// <summary>
    /// The bolt counterpart of SelectMaterials. One URI in, a SelectBoltsResult out, with no
    /// transformation between the MCP layer and SDS2ToolsImpl.SelectBolts.
    /// </summary>
    [McpServerTool(
        Title = "Select Bolts",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Selects the bolt handles named by a bolt-handle-list resource in the interactive SDS2 3D view, adding them to the current selection. Use StoreBoltHandles or GetBoltHandlesFromMembers first to obtain a bolt-handle-list resource URI. Returns which bolt handles were selected vs. invalid/not found.This appends to the current selection by default. Calling ClearSelection prior to this will create a selectionwith only this result. Assume the request is to append the selection unless indicated otherwise.")]
    public static async Task<SelectBoltsResult> SelectBolts(
        [Description("Resource URI containing bolt handles to select (kind: bolt-handle-list).")] string boltHandlesResource)
        => await SDS2ToolsImpl.SelectBolts(boltHandlesResource);

    /// <summary>
    /// The weld counterpart of SelectMaterials. The resource kind expected is weld-handle-list, and
    /// the string is forwarded unchanged to SDS2ToolsImpl.SelectWelds.
    /// </summary>
    [McpServerTool(
        Title = "Select Welds",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Selects the weld handles named by a weld-handle-list resource in the interactive SDS2 3D view, adding them to the current selection. Use StoreWeldHandles or GetWeldHandlesFromMembers first to obtain a weld-handle-list resource URI. Returns which weld handles were selected vs. invalid/not found.This appends to the current selection by default. Calling ClearSelection prior to this will create a selectionwith only this result. Assume the request is to append the selection unless indicated otherwise.")]
    public static async Task<SelectWeldsResult> SelectWelds(
        [Description("Resource URI containing weld handles to select (kind: weld-handle-list).")] string weldHandlesResource)
        => await SDS2ToolsImpl.SelectWelds(weldHandlesResource);

    /// <summary>
    /// The hole counterpart of SelectMaterials. Its description names StoreHoleHandles and
    /// GetHoleHandlesFromMembers as the producers of the URI it expects; both tools are declared in
    /// this class.
    /// </summary>
    [McpServerTool(
        Title = "Select Holes",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Selects the hole handles named by a hole-handle-list resource in the interactive SDS2 3D view, adding them to the current selection. Use StoreHoleHandles or GetHoleHandlesFromMembers first to obtain a hole-handle-list resource URI. Returns which hole handles were selected vs. invalid/not found.This appends to the current selection by default. Calling ClearSelection prior to this will create a selectionwith only this result. Assume the request is to append the selection unless indicated otherwise.")]
    public static async Task<SelectHolesResult> SelectHoles(
        [Description("Resource URI containing hole handles to select (kind: hole-handle-list).")] string holeHandlesResource)
        => await SDS2ToolsImpl.SelectHoles(holeHandlesResource);

    /// <summary>
    /// The only tool in this class declared with ReadOnly = false, and CreateAllTools passes that
    /// flag on to the tool options. Its description asks clients to call it before the Select*
    /// tools when a selection should replace the current one rather than add to it.
    /// </summary>
    [McpServerTool(
        Title = "Clear Selection",
        ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Clears the current selection in the interactive SDS2 3D view. Every SelectMembers/SelectMaterials/SelectBolts/SelectWelds/SelectHoles call adds to the existing selection, so call ClearSelection first when the request's answer should replace the current selection rather than build on it.")]
    public static async Task<ClearSelectionResult> ClearSelection()
        => await SDS2ToolsImpl.ClearSelection();

    /// <summary>
    /// Returns MixedSelectionResult directly rather than through a stored resource, so the whole
    /// payload travels in the tool response. GetSelectionSummary and GetCurrentSelectionResources
    /// are the lighter alternatives this class offers for the same selection.
    /// </summary>
    [McpServerTool(
        Title = "Get Current Selection",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns every object ref currently selected in the interactive SDS2 3D view -- members, materials, bolts, welds, holes, and member ends. Unlike SelectMembers/SelectMaterials/etc., this does not prompt the user to click anything: it reads whatever the user has already selected. Only useful to inspect the raw refs directly -- for feeding the selection into a schedule tool, use GetCurrentSelectionResources instead, since this returns the full ref lists and can be large.")]
    public static async Task<MixedSelectionResult> GetCurrentSelection()
        => await SDS2ToolsImpl.GetCurrentSelection();

    /// <summary>
    /// Returns SelectionSummaryData from the impl unchanged. The description places this call
    /// before GetCurrentSelectionResources as a quick check, but nothing in this class requires
    /// that order.
    /// </summary>
    [McpServerTool(
        Title = "Get Selection Summary",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns counts of each object type currently selected in the interactive SDS2 3D view (members, materials, bolts, welds, holes, member ends). A quick sanity check before running GetCurrentSelectionResources.")]
    public static async Task<SelectionSummaryData> GetSelectionSummary()
        => await SDS2ToolsImpl.GetSelectionSummary();

    /// <summary>
    /// Unlike the Store* tools, this non-idempotent tool also sets OpenWorld = false. The
    /// CurrentSelectionResources it returns holds per-category URIs that feed the schedule tools
    /// above. A category with no items is described as having Count 0 and a null ResourceUri.
    /// </summary>
    [McpServerTool(
        Title = "Get Current Selection Resources",
        ReadOnly = true, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Reads whatever is currently selected in the interactive SDS2 3D view and stores each populated category (members, materials, bolts, welds, holes) as its own resource, returning only counts and resource URIs -- never the raw ref lists, so a selection of hundreds of items doesn't blow up your context the way GetCurrentSelection would. A category with nothing selected has Count 0 and a null ResourceUri. Feed the returned URIs into GetMemberSchedule/GetMaterialScheduleFromMaterials/GetBoltScheduleFromBolts/GetWeldScheduleFromWelds/GetHoleScheduleFromHoles (or their FromMembers variants, using Members.ResourceUri, when the individual category is empty but members are selected) with whatever columns answer the question, then aggregate the rows yourself.")]
    public static async Task<CurrentSelectionResources> GetCurrentSelectionResources()
        => await SDS2ToolsImpl.GetCurrentSelectionResources();

    /// <summary>
    /// The MCP SDK binds the JSON array to IReadOnlyList&lt;MemberEndHandle&gt; before this method
    /// runs, so the impl receives typed handles, not raw JSON. An empty list is passed through;
    /// previewCount defaults to 1.
    /// </summary>
    [McpServerTool(
        Title = "Store Member Ends",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of member ends as a server-side member-end-list resource and returns its URI. Use this to convert a known list of member ends into a resource that can be passed to resource-based tools.")]
    public static async Task<MemberEndResource> StoreMemberEnds(
        [Description("The member ends to store.")] IReadOnlyList<MemberEndHandle> memberEnds,
        [Description("Number of member ends to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreMemberEnds(memberEnds, previewCount);

    /// <summary>
    /// Same pattern as StoreMemberEnds, but for MaterialHandle items. The returned
    /// MaterialHandleResource is also the type GetMaterialHandlesFromMembers returns, so both tools
    /// publish the same field list.
    /// </summary>
    [McpServerTool(
        Title = "Store Material Handles",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of material handles as a server-side material-handle-list resource and returns its URI. Use this to convert a known list of material handles into a resource that can be passed to resource-based tools such as GetMaterialSchedule, GetMaterialWeights, etc.")]
    public static async Task<MaterialHandleResource> StoreMaterialHandles(
        [Description("The material handles to store.")] IReadOnlyList<MaterialHandle> materialHandles,
        [Description("Number of material handles to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreMaterialHandles(materialHandles, previewCount);

    /// <summary>
    /// Same pattern for BoltHandle items. BoltHandleResource is shared with
    /// GetBoltHandlesFromMembers, so both tools publish an identical field list.
    /// </summary>
    [McpServerTool(
        Title = "Store Bolt Handles",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of bolt handles as a server-side bolt-handle-list resource and returns its URI. Use this to convert a known list of bolt handles into a resource that can be passed to resource-based tools such as GetBoltSchedule, GetBoltWeights, etc.")]
    public static async Task<BoltHandleResource> StoreBoltHandles(
        [Description("The bolt handles to store.")] IReadOnlyList<BoltHandle> boltHandles,
        [Description("Number of bolt handles to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreBoltHandles(boltHandles, previewCount);

    /// <summary>
    /// Same pattern for WeldHandle items. WeldHandleResource is shared with
    /// GetWeldHandlesFromMembers.
    /// </summary>
    [McpServerTool(
        Title = "Store Weld Handles",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of weld handles as a server-side weld-handle-list resource and returns its URI. Use this to convert a known list of weld handles into a resource that can be passed to resource-based tools such as GetWeldSchedule, etc.")]
    public static async Task<WeldHandleResource> StoreWeldHandles(
        [Description("The weld handles to store.")] IReadOnlyList<WeldHandle> weldHandles,
        [Description("Number of weld handles to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreWeldHandles(weldHandles, previewCount);

    /// <summary>
    /// Same pattern for HoleHandle items. HoleHandleResource is shared with
    /// GetHoleHandlesFromMembers.
    /// </summary>
    [McpServerTool(
        Title = "Store Hole Handles",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of hole handles as a server-side hole-handle-list resource and returns its URI. Use this to convert a known list of hole handles into a resource that can be passed to resource-based tools.")]
    public static async Task<HoleHandleResource> StoreHoleHandles(
        [Description("The hole handles to store.")] IReadOnlyList<HoleHandle> holeHandles,
        [Description("Number of hole handles to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreHoleHandles(holeHandles, previewCount);

    /// <summary>
    /// Same pattern for HoleGroupHandle items. HoleGroupHandleResource is shared with
    /// GetHoleGroupsFromMembers, whose output GetHoleGroupSchedule consumes.
    /// </summary>
    [McpServerTool(
        Title = "Store Hole Group Handles",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of hole group handles as a server-side hole-group-handle-list resource and returns its URI. Use this to convert a known list of hole group handles into a resource that can be passed to resource-based tools such as GetHoleGroupSchedule, etc.")]
    public static async Task<HoleGroupHandleResource> StoreHoleGroupHandles(
        [Description("The hole group handles to store.")] IReadOnlyList<HoleGroupHandle> holeGroupHandles,
        [Description("Number of hole group handles to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreHoleGroupHandles(holeGroupHandles, previewCount);

    /// <summary>
    /// Same pattern for DrawingHandle items. DrawingHandleResource is the return type of every
    /// GetDrawingHandles* tool, so a hand-built list and a queried list look the same to
    /// GetDrawingSchedule and GetBillOfMaterialLines.
    /// </summary>
    [McpServerTool(
        Title = "Store Drawing Handles",
        ReadOnly = true, Destructive = false, Idempotent = false)]
    [Description("Stores a plain list of drawing handles as a server-side drawing-handle-list resource and returns its URI. Use this to convert a known list of drawing handles into a resource that can be passed to resource-based tools such as GetDrawingSchedule. Each DrawingHandle is identified by Table (a TableWithDrawings name, e.g. 'DetailSheet', 'GatherSheet', 'ErectionSheet') and Index (its position within that table).")]
    public static async Task<DrawingHandleResource> StoreDrawingHandles(
        [Description("The drawing handles to store.")] IReadOnlyList<DrawingHandle> drawingHandles,
        [Description("Number of drawing handles to include in the preview list (minimum 0).")] int previewCount = 1)
        => await SDS2ToolsImpl.StoreDrawingHandles(drawingHandles, previewCount);

    /// <summary>
    /// gradeName is declared string? with a null default, so a client may omit it. Null and a
    /// supplied name are both forwarded as-is. Choosing the default grade and rejecting unknown
    /// names are left to the impl.
    /// </summary>
    [McpServerTool(
        Title = "Get Shape Properties",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Looks up a section size in the current job's material file and returns geometric and structural properties. Throws an McpProtocolException if the shape is not found. Optionally supply a steel grade name (from ListSteelGradesForFamily) to get grade-specific structural properties; omit or pass null to use the default grade. Supplying a grade name that does not exist for the shape's family is an error.")]
    public static async Task<ShapePropertiesData> GetShapeProperties(
        [Description("Section size designation in the job material file, e.g. 'W14x90' or 'L8x6x5/8'.")]
        string sectionSize,
        [Description("Optional steel grade name (e.g. 'A992') for grade-specific structural properties. Omit for default grade. Must be a valid grade name from ListSteelGradesForFamily for this shape's family.")]
        string? gradeName = null)
        => await SDS2ToolsImpl.GetShapeProperties(sectionSize, gradeName);

    /// <summary>
    /// The family parameter is the ShapeFamily enum, so the SDK rejects values the enum does not
    /// define before this method runs. previewCount defaults to 3 here, as in
    /// GetShapePropertiesBatch and GetSheetMembers, against 1 for most other tools.
    /// </summary>
    [McpServerTool(
        Title = "Get Shapes",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists shapes from the current job's material file and stores the full list as a shape-list resource. Pass a specific ShapeFamily to filter by family, or ShapeFamily.None to retrieve all shapes. Returns count, preview entries, and a resource URI for retrieval.")]
    public static async Task<ShapeListResource> GetShapes(
        [Description("Shape family to filter by, or None to retrieve all shapes.")] ShapeFamily family,
        [Description("Number of shape entries to include in the preview list (minimum 0).")] int previewCount = 3)
        => await SDS2ToolsImpl.GetShapes(family, previewCount);

    /// <summary>
    /// Parameters reach the impl in the same order they are declared: resource URI, previewCount,
    /// then gradeName. Reordering them in either signature would silently pass a preview count or
    /// grade to the wrong argument only if the types matched. Here they do not, so such a mistake
    /// fails to compile.
    /// </summary>
    [McpServerTool(
        Title = "Get Shape Properties Batch",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Looks up each shape from a shape-list resource in the current job material file and stores the full list of shape properties as a shape-properties-list resource. Throws McpProtocolException if missing section sizes. Obtain a shape-list resource URI from GetShapes. Optionally supply a steel grade name (from ListSteelGradesForFamily) to get grade-specific structural properties; omit or pass null to use the default grade. Supplying a grade name that does not exist for a shape's family is an error.")]
    public static async Task<ShapePropertiesResource> GetShapePropertiesBatch(
        [Description("Resource URI of a shape-list resource (kind: shape-list) from GetShapes.")]
        string shapeListResource,
        [Description("Number of shape property entries to include in the preview list (minimum 0).")]
        int previewCount = 3,
        [Description("Optional steel grade name (e.g. 'A992') for grade-specific structural properties. Omit for default grade. Must be a valid grade name from ListSteelGradesForFamily for the shapes' family.")]
        string? gradeName = null)
        => await SDS2ToolsImpl.GetShapePropertiesBatch(shapeListResource, previewCount, gradeName);

    /// <summary>
    /// Returns List&lt;SteelGradeData&gt;, unwrapped to SteelGradeData for the field list. Its
    /// description links the returned Name values to the gradeName parameter of GetShapeProperties
    /// and GetShapePropertiesBatch.
    /// </summary>
    [McpServerTool(
        Title = "List Steel Grades For Family",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the available steel grades for a given shape family in the current job. Use the returned grade Name values with GetShapeProperties or GetShapePropertiesBatch to get grade-specific structural properties.")]
    public static async Task<List<SteelGradeData>> ListSteelGradesForFamily(
        [Description("Shape family to query grades for.")]
        ShapeFamily family)
        => await SDS2ToolsImpl.ListSteelGradesForFamily(family);

    /// <summary>
    /// The method, and so the published tool, is named GetMaterialSchedule. The work goes to
    /// SDS2ToolsImpl.GetMaterialScheduleFromMaterials, so searching for the tool name finds this
    /// wrapper but not the impl method.
    /// </summary>
    [McpServerTool(
        Title = "Get Material Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for materials from a material-handle-list resource. " +
        "Each entry in 'columns' defines one column and can be either:\n" +
        "  - An API property path starting with 'Material.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Material.Piecemark', 'Material.Grade', 'Material.Description', 'Material.Weight'\n" +
        "  - A tool call shorthand ending with '()' for computed values:\n" +
        "    'GetMaterialWeight()' — material weight in pounds.\n" +
        "Use IntrospectExpressionListMembers with 'Material(memberNum, matIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetMaterialSchedule(
        [Description("Resource URI containing a material handles (kind: material-handle-list).")] string materialHandlesResource,
        [Description("Column definitions — API property paths (Material.*) or tool call shorthands (GetMaterialWeight(), etc.).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetMaterialScheduleFromMaterials(materialHandlesResource, columns);

    /// <summary>
    /// Forwards to the impl method of the same name. Like GetMaterialSchedule, its rows are
    /// dictionaries, so the column paths in the description are the only schema published for them.
    /// </summary>
    [McpServerTool(
        Title = "Get Material Schedule From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for materials gathered from members. " +
        "Each entry in 'columns' defines one column and can be an API property path starting with 'Material.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Material.Piecemark', 'Material.Grade', 'Material.Description', 'Material.Weight'\n" +
        "Current behavior gathers materials from all members when memberNumbersResource is empty.\n" +
        "Use IntrospectExpressionListMembers with 'Material(memberNum, matIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetMaterialScheduleFromMembers(
        [Description("Member numbers resource URI (kind: member-id-list). When empty, materials are gathered from all members in the current job.")] string memberNumbersResource,
        [Description("Column definitions — API property paths (Material.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetMaterialScheduleFromMembers(memberNumbersResource, columns);

    /// <summary>
    /// The previewCount default of 1 applies when the client omits it. A value of 0 is described as
    /// allowed, and this wrapper neither clamps nor rejects any number.
    /// </summary>
    [McpServerTool(
        Title = "Get Material Handles From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all MaterialHandles for member numbers in a member-id-list resource. Each MaterialHandle is identified by MemberNumber and MaterialIndex.")]
    public static async Task<MaterialHandleResource> GetMaterialHandlesFromMembers(
        [Description("Resource URI containing member numbers (kind: member-id-list).")]
        string memberNumbersResource,
        [Description("Number of MaterialHandles to include in the Preview list (minimum 0).")]
        int previewCount = 1)
        => await SDS2ToolsImpl.GetMaterialHandlesFromMembers(memberNumbersResource, previewCount);

    /// <summary>
    /// Published as GetBoltSchedule but implemented by SDS2ToolsImpl.GetBoltScheduleFromBolts. It
    /// takes a bolt-handle-list URI, while the FromMembers variant below takes member numbers.
    /// </summary>
    [McpServerTool(
        Title = "Get Bolt Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for bolts from a bolt-handle-list resource. " +
        "Each entry in 'columns' must be an API property path starting with 'Bolt.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Bolt.Diameter', 'Bolt.Length', 'Bolt.Finish', 'Bolt.GripLength'\n" +
        "Use IntrospectExpressionListMembers with 'Bolt(memberNum, boltIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetBoltSchedule(
        [Description("Resource URI containing  bolt handles (kind: bolt-handle-list).")] string boltHandlesResource,
        [Description("Column definitions — API property paths (Bolt.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetBoltScheduleFromBolts(boltHandlesResource, columns);

    /// <summary>
    /// Same column contract as GetBoltSchedule. The difference is the input: a member-id-list URI,
    /// from which the impl gathers the bolts.
    /// </summary>
    [McpServerTool(
        Title = "Get Bolt Schedule From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for bolts gathered from members. " +
        "Each entry in 'columns' must be an API property path starting with 'Bolt.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Bolt.Diameter', 'Bolt.Length', 'Bolt.Finish', 'Bolt.GripLength'\n" +
        "Use IntrospectExpressionListMembers with 'Bolt(memberNum, boltIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetBoltScheduleFromMembers(
        [Description("Member numbers resource URI (kind: member-id-list). When empty, bolts are gathered from all members in the job.")] string memberNumbersResource,
        [Description("Column definitions — API property paths (Bolt.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetBoltScheduleFromMembers(memberNumbersResource, columns);

    /// <summary>
    /// Mirrors GetMaterialHandlesFromMembers for bolts. Its BoltHandleResource output is the input
    /// SelectBolts, GetBoltSchedule and GetBoltWeights expect.
    /// </summary>
    [McpServerTool(
        Title = "Get Bolt Handles From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all BoltHandles for member numbers in a member-id-list resource. Each BoltHandle is identified by MemberNumber and BoltIndex.")]
    public static async Task<BoltHandleResource> GetBoltHandlesFromMembers(
        [Description("Resource URI containing member numbers (kind: member-id-list).")]
        string memberNumbersResource,
        [Description("Number of BoltHandles to include in the Preview list (minimum 0).")]
        int previewCount = 1)
        => await SDS2ToolsImpl.GetBoltHandlesFromMembers(memberNumbersResource, previewCount);

    /// <summary>
    /// Published as GetWeldSchedule but implemented by SDS2ToolsImpl.GetWeldScheduleFromWelds.
    /// Nested paths such as an ArrowSide sub-property are passed as ordinary column strings.
    /// </summary>
    [McpServerTool(
        Title = "Get Weld Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for welds from a weld-handle-list resource. " +
        "Each entry in 'columns' defines one column and can be an API property path starting with 'Weld.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Weld.IsFieldWeld', 'Weld.Process', 'Weld.ArrowSide.WeldSize', 'Weld.ArrowSide.WeldLength'\n" +
        "Use IntrospectExpressionListMembers with 'Weld(memberNum, weldIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetWeldSchedule(
        [Description("Resource URI containing weld handles (kind: weld-handle-list).")] string weldHandlesResource,
        [Description("Column definitions — API property paths (Weld.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetWeldScheduleFromWelds(weldHandlesResource, columns);

    /// <summary>
    /// Forwards to the impl method of the same name. Any empty-URI handling happens downstream; the
    /// string is not inspected here.
    /// </summary>
    [McpServerTool(
        Title = "Get Weld Schedule From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for welds gathered from members. " +
        "Each entry in 'columns' defines one column and can be an API property path starting with 'Weld.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Weld.IsFieldWeld', 'Weld.Process', 'Weld.ArrowSide.WeldSize', 'Weld.ArrowSide.WeldLength'\n" +
        "Current behavior gathers welds from all members when memberNumbersResource is empty.\n" +
        "Use IntrospectExpressionListMembers with 'Weld(memberNum, weldIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetWeldScheduleFromMembers(
        [Description("Member numbers resource URI (kind: member-id-list). When empty, welds are gathered from all members in the current job.")] string memberNumbersResource,
        [Description("Column definitions — API property paths (Weld.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetWeldScheduleFromMembers(memberNumbersResource, columns);

    /// <summary>
    /// Mirrors GetBoltHandlesFromMembers for welds, returning the WeldHandleResource that
    /// SelectWelds and GetWeldSchedule take.
    /// </summary>
    [McpServerTool(
        Title = "Get Weld Handles From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all WeldHandles for member numbers in a member-id-list resource. Each WeldHandle is identified by MemberNumber and WeldIndex.")]
    public static async Task<WeldHandleResource> GetWeldHandlesFromMembers(
        [Description("Resource URI containing member numbers (kind: member-id-list).")]
        string memberNumbersResource,
        [Description("Number of WeldHandles to include in the Preview list (minimum 0).")]
        int previewCount = 1)
        => await SDS2ToolsImpl.GetWeldHandlesFromMembers(memberNumbersResource, previewCount);

    /// <summary>
    /// The method name GetHoleScheduleFromHoles is the published tool name, while the impl method
    /// is SDS2ToolsImpl.GetHoleSchedule. The parameter is named holeHandleResource in the singular,
    /// and that name is what clients use as the argument key.
    /// </summary>
    [McpServerTool(
        Title = "Get Hole Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for holes identified by member number, material index, and hole index from a hole-handle-list resource. " +
        "Each entry in 'columns' defines one column and can be an API property path starting with 'Hole.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Hole.Group.Diameter', 'Hole.HoleType', 'Hole.Group.SlotLength', 'Hole.Group.BoltDiameter'\n" +
        "Use IntrospectExpressionListMembers with 'Hole(memberNum, matIdx, holeIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetHoleScheduleFromHoles(
        [Description("Resource URI containing hole handles (kind: hole-handle-list).")] string holeHandleResource,
        [Description("Column definitions — API property paths (Hole.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetHoleSchedule(holeHandleResource, columns);

    /// <summary>
    /// Forwards to the impl method of the same name. Its description promises MemberNumber,
    /// MaterialIndex and HoleIndex in every row. Those keys come from the impl, because this
    /// wrapper adds nothing to the rows.
    /// </summary>
    [McpServerTool(
        Title = "Get Hole Schedule From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for all holes on specified members. " +
        "Each row automatically includes MemberNumber, MaterialIndex, and HoleIndex for location tracking, plus any additional columns defined.\n" +
        "Each entry in 'columns' defines one column and can be an API property path starting with 'Hole.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Hole.Group.Diameter', 'Hole.HoleType', 'Hole.Group.SlotLength', 'Hole.Group.BoltDiameter'\n" +
        "If memberNumbersResource is empty, includes all members in the job.\n" +
        "Use IntrospectExpressionListMembers with 'Hole(memberNum, matIdx, holeIdx)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetHoleScheduleFromMembers(
        [Description("Member numbers resource URI. If empty, includes all members in the job.")] string memberNumbersResource,
        [Description("Column definitions — API property paths (Hole.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetHoleScheduleFromMembers(memberNumbersResource, columns);

    /// <summary>
    /// Returns HoleHandleResource, the same type as StoreHoleHandles. Either tool's URI can
    /// therefore feed SelectHoles and GetHoleScheduleFromHoles.
    /// </summary>
    [McpServerTool(
        Title = "Get Hole Handles From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a uri for a server-side resource containing HoleHandles for the specified member numbers. If memberNumbersResource is empty, returns all holes from all members in the job. Each HoleHandle is identified by MemberNumber, MaterialIndex, and HoleIndex.")]
    public static async Task<HoleHandleResource> GetHoleHandlesFromMembers(
        [Description("Member numbers resource URI. If empty, includes all members in the job.")]
        string memberNumbersResource,
        [Description("Number of hole handles to include in preview.")]
        int previewCount = 1)
        => await SDS2ToolsImpl.GetHoleHandlesFromMembers(memberNumbersResource, previewCount);

    /// <summary>
    /// sheetType is a nullable DesignData enum that defaults to null. includeErectionDrawings
    /// defaults to true. The four arguments are forwarded in declaration order, so the impl
    /// receives the URI, the sheet filter, the preview size and the erection switch.
    /// </summary>
    [McpServerTool(
        Title = "Get Drawing Handles From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a uri for a server-side resource containing DrawingHandles for every drawing that references the piecemark of any member in a member-id-list resource -- details, gather sheets, erection sheets, and submaterial details, all in one call. Erection views/sheets are found separately (see includeErectionDrawings) by checking which members are actually drawn on each erection view, since they don't use the same piecemark linkage records as detail/gather/submaterial sheets.")]
    public static async Task<DrawingHandleResource> GetDrawingHandlesFromMembers(
        [Description("Resource URI containing member numbers (kind: member-id-list).")]
        string memberNumbersResource,
        [Description("Optional TableWithDrawings value to restrict results to a single sheet type. Omit or pass null for every table.")]
        DesignData.SDS2.Database.TableWithDrawings? sheetType = null,
        [Description("Number of DrawingHandles to include in the Preview list (minimum 0).")]
        int previewCount = 1,
        [Description("If true (default), also find ErectionView drawings showing any of the given members, plus any ErectionSheet drawings those views are placed on, and append any matches found. Has no effect if sheetType restricts results to a non-erection table.")]
        bool includeErectionDrawings = true)
        => await SDS2ToolsImpl.GetDrawingHandlesFromMembers(memberNumbersResource, sheetType, previewCount, includeErectionDrawings);

    /// <summary>
    /// piecemarks is a concrete List&lt;string&gt;, not IReadOnlyList. piecemarkType defaults to
    /// Major and sheetType to null, and both include* switches default to true. All six values are
    /// forwarded in declaration order. Which switch applies to which mark type is decided by the
    /// impl.
    /// </summary>
    [McpServerTool(
        Title = "Get Drawing Handles From Piecemarks",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a uri for a server-side resource containing DrawingHandles for every drawing that references any of the given piecemark strings directly -- use this when you already know a piecemark by name and don't want to first resolve it to a member number via StoreMemberIds/GetMemberIdsBy*. Works for both major (member/assembly) marks like 'B_1' and minor (material) marks like 'p1' -- set piecemarkType accordingly. For major marks, erection views/sheets are found separately (see includeErectionDrawings) by checking which members are actually drawn on each erection view, since they don't use the same piecemark linkage records as detail/gather/submaterial sheets. For minor marks, the parent member's Detail drawing is found separately too (see includeParentDetailSheets) by checking its bill of material for a matching MinorMark, since a material's own piecemark linkage only covers sheets that embed its literal sub-drawing (e.g. a gather sheet), not sheets that merely list it as a bill-of-material line item; any DetailSheet that Detail is placed on is included too, since a DetailSheet has no bill of material of its own.")]
    public static async Task<DrawingHandleResource> GetDrawingHandlesFromPiecemarks(
        [Description("Piecemark strings to search for, e.g. 'B_1' or 'p1'.")]
        List<string> piecemarks,
        [Description("Whether the given piecemarks are major (member/assembly) or minor (material) marks.")]
        DesignData.SDS2.Detail.PiecemarkType piecemarkType = DesignData.SDS2.Detail.PiecemarkType.Major,
        [Description("Optional TableWithDrawings value to restrict results to a single sheet type. Omit or pass null for every table.")]
        DesignData.SDS2.Database.TableWithDrawings? sheetType = null,
        [Description("Number of DrawingHandles to include in the Preview list (minimum 0).")]
        int previewCount = 1,
        [Description("If true (default) and piecemarkType is Major, also find ErectionView drawings showing a member carrying one of the given piecemarks, plus any ErectionSheet drawings those views are placed on, and append any matches found. Has no effect for Minor piecemarks or if sheetType restricts results to a non-erection table.")]
        bool includeErectionDrawings = true,
        [Description("If true (default) and piecemarkType is Minor, also find the parent member's Detail drawing whose bill of material lists one of the given piecemarks as a MinorMark, plus any DetailSheet that Detail is placed on, and append any matches found. Has no effect for Major piecemarks or if sheetType restricts results to a non-detail table.")]
        bool includeParentDetailSheets = true)
        => await SDS2ToolsImpl.GetDrawingHandlesFromPiecemarks(piecemarks, piecemarkType, sheetType, previewCount, includeErectionDrawings, includeParentDetailSheets);

    /// <summary>
    /// sheetType is required here, unlike in the other drawing-handle tools where it is an optional
    /// filter. The SDK therefore rejects a call without it before the impl runs.
    /// </summary>
    [McpServerTool(
        Title = "Get Drawing Handles By Sheet Type",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a uri for a server-side resource containing DrawingHandles for every drawing in the job under the given TableWithDrawings table, e.g. every DetailSheet, GatherSheet, or ErectionSheet. Feed the returned resource URI into GetDrawingSchedule.")]
    public static async Task<DrawingHandleResource> GetDrawingHandlesBySheetType(
        [Description("TableWithDrawings value identifying the sheet/table type.")]
        DesignData.SDS2.Database.TableWithDrawings sheetType,
        [Description("Number of DrawingHandles to include in the Preview list (minimum 0).")]
        int previewCount = 1)
        => await SDS2ToolsImpl.GetDrawingHandlesBySheetType(sheetType, previewCount);

    /// <summary>
    /// Published as GetDrawingSchedule and implemented by
    /// SDS2ToolsImpl.GetDrawingScheduleFromDrawings. The rows are dictionaries; the Table and Index
    /// keys the description promises come from the impl.
    /// </summary>
    [McpServerTool(
        Title = "Get Drawing Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for drawings from a drawing-handle-list resource. " +
        "Each row automatically includes Table and Index for location tracking, plus any additional columns defined. " +
        "Each entry in 'columns' must be an API property path starting with 'Drawing.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'Drawing.Name', 'Drawing.DrawingType', 'Drawing.Status.ApprovalStatus', 'Drawing.Status.FabricatedDate', 'Drawing.Status.Sheet'\n" +
        "Use IntrospectExpressionListMembers with 'Drawing(\"TableName\", index)' to discover available property names."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetDrawingSchedule(
        [Description("Resource URI containing drawing handles (kind: drawing-handle-list).")] string drawingHandlesResource,
        [Description("Column definitions — API property paths (Drawing.*).")] IReadOnlyList<string> columns
    )
        => await SDS2ToolsImpl.GetDrawingScheduleFromDrawings(drawingHandlesResource, columns);

    /// <summary>
    /// Returns SheetMembersResource rather than MemberIdResource. The field list clients see comes
    /// from that type's own properties, while its description says the URI it carries can be used
    /// like a member-id-list.
    /// </summary>
    [McpServerTool(
        Title = "Get Sheet Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Looks up a single sheet by name and table, reads its bill of material, and resolves each distinct piecemark back to the member numbers that carry it (matched against every member's Piecemark in the job). This is the one drawing/sheet direction that can't be expressed as a plain Drawing.* column path -- everywhere else, use GetDrawingHandlesFromMembers/GetDrawingHandlesBySheetType + GetDrawingSchedule instead. The resulting member numbers are also stored as a member-id-list resource, so the returned ResourceUri can be fed directly into GetMemberSchedule or any other member-based tool. Throws an McpProtocolException if the sheet is not found.")]
    public static async Task<SheetMembersResource> GetSheetMembers(
        [Description("Sheet/drawing name, e.g. 'D-14' or 'a1'.")] string sheetName,
        [Description("TableWithDrawings value the sheet belongs to.")] DesignData.SDS2.Database.TableWithDrawings sheetType,
        [Description("Number of member numbers to include in the preview list (minimum 0).")] int previewCount = 3)
        => await SDS2ToolsImpl.GetSheetMembers(sheetName, sheetType, previewCount);

    /// <summary>
    /// Both switches default to false, so a bare call returns visible lines only and no sequences.
    /// The returned BillOfMaterialLinesResult gets a field list when it is declared in this
    /// assembly.
    /// </summary>
    [McpServerTool(
        Title = "Get Bill Of Material Lines",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Reads the STORED 2D drawing bill of material (Drawing.BillOfMaterial.GetLines()/GetSequences()) for a set of drawings from a drawing-handle-list resource, including any manual edits made in the 2D bill editor (e.g. a renamed submaterial piecemark). This reads the 2D drawing, NOT the 3D model -- for the model's material list use GetMaterialSchedule/GetMaterialScheduleFromMembers instead. To answer 'does the 2D BOM match the 3D model' questions, prefer CompareBillOfMaterialToModel, which does this join deterministically; use this raw getter when that comparison tool doesn't cover the question. Only a Detail drawing carries bill lines of its own -- a DetailSheet (the printed page/title block a Detail is placed on) has none, since its printed BOM is generated from the embedded Detail; passing a DetailSheet/GatherSheet/erection handle here simply yields zero lines for that handle, which is expected.")]
    public static async Task<BillOfMaterialLinesResult> GetBillOfMaterialLines(
        [Description("Resource URI containing drawing handles (kind: drawing-handle-list).")] string drawingHandlesResource,
        [Description("If false (default), lines hidden in the bill of material are omitted.")] bool includeHiddenLines = false,
        [Description("If true, also return the drawings' bill-of-material sequences (Name/Quantity/AdvanceMill).")] bool includeSequences = false)
        => await SDS2ToolsImpl.GetBillOfMaterialLines(drawingHandlesResource, includeHiddenLines, includeSequences);

    /// <summary>
    /// Both inputs are nullable and default to null, so a call can supply neither. The wrapper does
    /// not check that case and leaves it to the impl. lengthTolerance uses double literals, so 1.0
    /// / 16.0 evaluates to 0.0625 inches rather than integer division's 0. compareWeights defaults
    /// to true, and all five values are forwarded in declaration order.
    /// </summary>
    [McpServerTool(
        Title = "Compare Bill Of Material To Model",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Deterministically compares each given member's stored 2D bill of material (its own Detail drawing's submaterial lines, including manual bill-editor edits) against its 3D model material list (Model.Member.GetMaterial()). Use this for 'check submaterial piecemarks/quantities for 3D vs BOM' questions -- GetMaterialSchedule alone only reads the model and will always look like it matches itself. Matching is tiered: Tier 1 pairs by exact MinorMark == model Piecemark; Tier 2 re-pairs any leftovers by Description + Grade, which is what catches a user renaming a submaterial piecemark in the 2D bill editor (reported as PiecemarkMismatch instead of unrelated OnlyInBOM/OnlyInModel rows); anything still unpaired is OnlyInBOM or OnlyInModel. Paired lines are also checked for Quantity, Grade, Description, Length (vs model's ABM_Length, an approximation of true geometric length since Model.Material has no directly exposed length property), UnitWeight (vs model Weight, on by default), SurfaceFinish (vs model SurfaceFinish abbreviation), and AdvanceMill (vs model ABM_ID). Independently of pairing, every BOM line's own major/shipping piecemark (PC MARK) is checked against the piecemark of the member it came from and reported as MajorMarkMismatch if it disagrees. QTY TOTAL, WEIGHT TOTAL, and REMARKS are not compared: the BOM totals are job-wide values (multiplied by however many shipping members share the major mark) with no single-member model counterpart, and REMARKS is free-form user/merged text with no model equivalent at all. Either piecemarks or memberNumbersResource must be supplied (piecemarks takes precedence if both given). A member with no Detail drawing (never detailed -- e.g. many joists) or an unresolvable member number does not fail the whole call: it produces a result with Skipped = true and a SkipReason explaining why, and the rest of the requested members are still compared; a member with more than one Detail drawing produces one result per drawing.")]
    public static async Task<List<BomModelComparisonResult>> CompareBillOfMaterialToModel(
        [Description("Major (member/assembly) piecemarks to compare, e.g. ['B_15']. Takes precedence over memberNumbersResource if both are given.")] List<string>? piecemarks = null,
        [Description("Resource URI containing member numbers (kind: member-id-list), used if piecemarks is omitted.")] string? memberNumbersResource = null,
        [Description("If false (default), bill lines hidden in the 2D bill of material are excluded from the comparison.")] bool includeHiddenLines = false,
        [Description("Allowed absolute difference (inches) between BOM Length and model ABM_Length before reporting LengthMismatch.")] double lengthTolerance = 1.0 / 16.0,
        [Description("If true (default), also compare BOM UnitWeight against model Weight and report WeightMismatch. Set false to skip weight comparison.")] bool compareWeights = true)
        => await SDS2ToolsImpl.CompareBillOfMaterialToModel(piecemarks, memberNumbersResource, includeHiddenLines, lengthTolerance, compareWeights);

    /// <summary>
    /// The hole-group counterpart of the other handle-based schedules: a URI plus column paths,
    /// forwarded to the impl method of the same name, with rows returned as dictionaries.
    /// </summary>
    [McpServerTool(
        Title = "Get Hole Group Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) for a list of hole groups identified by member number, material index, and hole group index. " +
        "Each entry in 'columns' defines one column and can be an API property path starting with 'HoleGroup.' (namespace prefix is stripped automatically).\n" +
        "    Examples: 'HoleGroup.BoltDiameter', 'HoleGroup.Diameter', 'HoleGroup.SlotLength', 'HoleGroup.SlotRotation'\n" +
        "Use IntrospectExpressionListMembers with 'HoleGroup(memberNum, matIdx, groupIdx)' to discover available property names.")]
    public static async Task<List<Dictionary<string, object?>>> GetHoleGroupSchedule(
        [Description("URI to a resource containing hole group handles (kind: hole-group-handle-list), such as from GetHoleGroupsFromMembers. Pass an empty URI to get an empty result.")] string holeGroupsResource,
        [Description("Column definitions — API property paths (HoleGroup.*).")] IReadOnlyList<string> columns)
        => await SDS2ToolsImpl.GetHoleGroupSchedule(holeGroupsResource, columns);

    /// <summary>
    /// The Description text is joined from three literals, the last of them empty, so the final
    /// string ends with a trailing space after "GetHoleGroupSchedule.". When CreateAllTools appends
    /// a field list it adds " Fields: ..." after that space.
    /// </summary>
    [McpServerTool(
        Title = "Get Hole Groups From Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Extracts all hole groups found on materials from the given member-id-list resource. " +
        "Returns a hole-group-handle-list resource that can be passed to GetHoleGroupSchedule. " +
        "")]
    public static async Task<HoleGroupHandleResource> GetHoleGroupsFromMembers(
        [Description("URI to a resource containing member numbers. Pass an empty URI to use all members in the job.")] string memberNumbersResource,
        [Description("Number of results to preview in the response. Use 0 for no preview.")] int previewCount = 1)
        => await SDS2ToolsImpl.GetHoleGroupsFromMembers(memberNumbersResource, previewCount);
    
    /// <summary>
    /// Returns List&lt;MemberCountEntry&gt;, unwrapped to MemberCountEntry for the field list. The
    /// memberNumbersResource string, empty or not, is forwarded unchanged.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Count By Type",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the count of members grouped by MemberType and MemberTypeDescription. " +
        "Results are sorted by MemberType then MemberTypeDescription.")]
    public static async Task<List<MemberCountEntry>> GetMemberCountByType(
        [Description("URI to a resource containing member numbers to count types. Pass an empty URI to count all members in the job.")] string memberNumbersResource)
        => await SDS2ToolsImpl.GetMemberCountByType(memberNumbersResource);

    /// <summary>
    /// The single memberType string can hold either an enum name or a description. Telling the two
    /// apart is left entirely to the impl, because this wrapper passes the string through.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids By Type",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns member numbers matching the specified type name or type description. Accepts either a MemberType enum name (e.g. 'Beam', 'Column', 'Member') or a MemberTypeDescription subtype (e.g. 'Girt', 'Purlin', 'Hand Rail'). Matching is case-sensitive. The full result set is persisted server-side and returned as a resource URI for resource-based tool chaining.")]
    public static async Task<MemberIdResource> GetMemberIdsByType(
        [Description("The member type name (e.g. 'Beam', 'Member') or description (e.g. 'Girt', 'Purlin').")] string memberType,
        [Description("Number of member types to include in preview.")] int previewCount = 1)
        => await SDS2ToolsImpl.GetMemberIdsByType(memberType, previewCount);

    /// <summary>
    /// Takes only previewCount, which defaults to 1. The result is a MemberIdResource, like the
    /// other Get*Ids tools, so it can be passed to any tool that takes a member-id-list URI.
    /// </summary>
    [McpServerTool(
        Title = "Get Custom Member Ids",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns member numbers for all custom members — members implemented in Python and represented as DesignData.SDS2.Model.PythonMember (e.g. hand rails, ladders, and other project-specific structural types not part of SDS2's built-in Miscellaneous shape catalog). Detection requires loading each member's full object, so this may be slower than other member-id-list tools on large jobs. Note: SDS2's built-in Miscellaneous-family shapes (Decking, Grating, GratingTread, etc.) are NOT PythonMember in C# even though they also expose a PythonObject — use GetMemberIdsWithPythonObject to find those too. The full result set is persisted server-side and returned as a resource URI for resource-based tool chaining.")]
    public static async Task<MemberIdResource> GetCustomMemberIds(
        [Description("Number of member ids to include in preview.")] int previewCount = 1)
        => await SDS2ToolsImpl.GetCustomMemberIds(previewCount);

    /// <summary>
    /// Same signature and result type as GetCustomMemberIds. Only the impl method called,
    /// GetMemberIdsWithPythonObject, differs, and its description describes that member set as
    /// wider.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids With Python Object",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns member numbers for every member exposing a usable PythonObject (a live Python object reachable via .PythonObject.PythonProperty(\"name\")). Broader than GetCustomMemberIds: also includes SDS2's built-in Miscellaneous-family shapes (Decking, Grating, GratingTread, Clevis, Turnbuckle, etc.), which have their own native typed properties AND additional Python-only attributes, not just true custom/PythonMember plugin types. Detection requires loading each member's full object, so this may be slower than other member-id-list tools on large jobs. The full result set is persisted server-side and returned as a resource URI for resource-based tool chaining.")]
    public static async Task<MemberIdResource> GetMemberIdsWithPythonObject(
        [Description("Number of member ids to include in preview.")] int previewCount = 1)
        => await SDS2ToolsImpl.GetMemberIdsWithPythonObject(previewCount);

    /// <summary>
    /// kindFilter is optional and defaults to null. Null and any supplied string reach the impl
    /// unchanged. ResourceSummary is the element type CreateAllTools lists fields for.
    /// </summary>
    [McpServerTool(
        Title = "List Stored Resources",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists server-stored tool result resources for reuse between MCP tool calls. Optional kindFilter limits results to a specific kind (for example: 'member-id-list').")]
    public static async Task<List<ResourceSummary>> ListStoredResources(
        [Description("Optional resource kind filter (e.g. 'member-id-list').")] string? kindFilter = null)
        => await SDS2ToolsImpl.ListStoredResources(kindFilter);

    /// <summary>
    /// Returns object?, which UnwrapReturnType leaves as System.Object. No Fields suffix is
    /// generated, so the payload shape varies with the stored resource kind and is not described to
    /// the client.
    /// </summary>
    [McpServerTool(
        Title = "Read Stored Resource",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Reads a server-stored tool result resource by URI and returns its payload with metadata.")]
    public static async Task<object?> ReadStoredResource(
        [Description("Resource URI previously returned by a resource-aware tool (e.g. memory://sds2/member-id-list/1).")] string resourceUri)
        => await SDS2ToolsImpl.ReadStoredResource(resourceUri);

    /// <summary>
    /// Returns a framework Dictionary, so no field list is appended. The flags are copied into the
    /// tool options exactly as written in this attribute.
    /// </summary>
    [McpServerTool(
        Title = "Delete Stored Resource",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Deletes a server-stored tool result resource by URI.")]
    public static async Task<Dictionary<string, object?>> DeleteStoredResource(
        [Description("Resource URI previously returned by a resource-aware tool (e.g. memory://sds2/member-id-list/1).")] string resourceUri)
        => await SDS2ToolsImpl.DeleteStoredResource(resourceUri);

    /// <summary>
    /// Wraps a synchronous impl call in Task.FromResult, like the two EmbeddedDocs tools. Any
    /// exception from SDS2ToolsImpl.GetSystemConnectionTypes is therefore thrown while this method
    /// runs, not when the task is awaited.
    /// </summary>
    [McpServerTool(
        Title = "Get System Connection Types",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all system connection type names supported by SDS2, regardless of whether they appear in the current job. ")]
    public static Task<List<string>> GetSystemConnectionTypes()
        => Task.FromResult(SDS2ToolsImpl.GetSystemConnectionTypes());

    /// <summary>
    /// The job-scoped counterpart of GetSystemConnectionTypes. It is asynchronous and returns
    /// List&lt;string&gt;, which gets no field list; its output lists the strings
    /// GetMemberEndsByConnectionType accepts.
    /// </summary>
    [McpServerTool(
        Title = "Get System Connection Types In Job",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all distinct designed connection type strings present in the current job. " +
        "Only scans member types that support system-designed connections: Beam, Column, HorizontalBrace, VerticalBrace, Joist. ")]
    public static async Task<List<string>> GetSystemConnectionTypesInJob()
        => await SDS2ToolsImpl.GetSystemConnectionTypesInJob();

    /// <summary>
    /// previewCount defaults to 0 here, not 1, so a call that omits it asks for no preview entries.
    /// The connection type is a free string, compared downstream as the description states.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ends By Connection Type",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns member-end pairs (MemberNumber + End) where the designed connection type matches the supplied string. " +
        "Matching is case-insensitive. The connection type string is the DesignedConnectionType from the ConnectionComponent " +
        "(e.g. 'ShearTab', 'ClipAngle', 'EndPlate'). Returns an error with available types if the supplied type is not found in the job. " +
        "Only Beam, Column, HorizontalBrace, VerticalBrace, and Joist members are scanned.")]
    public static async Task<MemberEndResource> GetMemberEndsByConnectionType(
        [Description("Connection type string, e.g. 'ShearTab' or 'EndPlate'. Case-insensitive.")] string connectionType,
        [Description("Number of member ids to include in preview.")] int previewCount = 0)
        => await SDS2ToolsImpl.GetMemberEndsByConnectionType(connectionType, previewCount);

    /// <summary>
    /// Declared to return MemberTypeInfo?. For a reference type the ? annotation is invisible to
    /// reflection, so UnwrapReturnType still reaches MemberTypeInfo and the field list matches
    /// GetMemberTypesInJob.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Type",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the MemberType and MemberTypeDescription for a member (e.g. {MemberType:'Member', MemberTypeDescription:'Girt'}). Returns an error dictionary if the member is not found.")]
    public static async Task<MemberTypeInfo?> GetMemberType(
        [Description("The member number to look up.")] int memberNumber)
        => await SDS2ToolsImpl.GetMemberType(memberNumber);

    /// <summary>
    /// The expression string is passed to the impl without parsing or validation here. The result
    /// is object?, so CreateAllTools publishes no field list and the shape depends on the path
    /// evaluated.
    /// </summary>
    [McpServerTool(
        Title = "Get API Property",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Retrieves any property value from the SDS2 API by evaluating a dotted expression. " +
        "The expression begins with a root type and its arguments, followed by dotted property names. " +
        "Supported root types: Member(N) — full member object; MemberBrief(N) — lightweight member summary; Material(memberNum, index) — material at zero-based index on a member; Bolt(memberNum, index) — bolt at zero-based index on a member; Weld(memberNum, index) — weld at zero-based index on a member. " +
        "The 'DesignData.SDS2.Model.' namespace prefix is stripped automatically. " +
        "Examples: 'Member(18).Grade.Name', 'MemberBrief(18).Shape.SectionSize', 'Material(18, 0).Weight', 'Bolt(18, 0).BoltDiameter', 'Weld(18, 0).SizeArg1'. " +
        "A trailing '.CustomProperty(\"Name\")' looks up a single job-defined custom property by name " +
        "on any object with a custom property map (Member, MemberBrief, Material, Bolt, Weld, Hole, GroupMember), " +
        "e.g. 'Member(18).CustomProperty(\"SDS2Erector.OrderOfErection\")'. " +
        "Use IntrospectExpressionListMembers to discover available properties at each level.")]
    public static async Task<object?> GetAPIProperty(
        [Description("Dotted expression starting with a root type and args, e.g. 'Member(18).Grade.Name' or 'Material(18, 0).Weight'.")] string expression)
        => await SDS2ToolsImpl.GetAPIProperty(expression);

    /// <summary>
    /// Takes a single member number and returns GroupMemberData. ListGroupMembers below supplies
    /// the main member numbers that its description suggests using as input.
    /// </summary>
    [McpServerTool(
        Title = "Get Group Member",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the piecemark group data for the group a member belongs to. " +
        "A group contains a main member, submembers with the same piecemark, detailing flags, " +
        "and BOM settings. MainMemberNumber identifies the controlling member for the group. " +
        "SubmemberNumbers lists all members that share the piecemark.")]
    public static async Task<GroupMemberData> GetGroupMember(
        [Description("The member number to look up the group for.")] int memberNumber)
        => await SDS2ToolsImpl.GetGroupMember(memberNumber);

    /// <summary>
    /// Returns List&lt;GroupMemberSummary&gt;, which UnwrapReturnType reduces to GroupMemberSummary
    /// for the field list. It takes no parameters.
    /// </summary>
    [McpServerTool(
        Title = "List Group Members",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists all group members (assemblies) in the current job. Each entry includes the piecemark, the main member number, and the total submember count. Use the main member number to retrieve data on the group member details.")]
    public static async Task<List<GroupMemberSummary>> ListGroupMembers()
        => await SDS2ToolsImpl.ListGroupMembers();

    /// <summary>
    /// Returns GridLineData?. If GridLineData is a class, the annotation does not change the field
    /// list. If it were a struct, Nullable.GetUnderlyingType would strip the Nullable wrapper
    /// first. The name is forwarded unchanged, and any case-insensitive matching is decided in the
    /// impl.
    /// </summary>
    [McpServerTool(
        Title = "Get Grid Line",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns data for a single grid line by name (e.g. 'A', 'B', '1', '2'). " +
        "GridType indicates whether the grid is an infinite straight line, finite straight line, or curved arc. " +
        "DepthIn and DepthOut define how far the grid extends on each side of the work point. Radius applies to curved grids. " +
        "ViewType identifies the erection view the grid belongs to. " +
        "GlobalOrigin is the grid line's reference point in model coordinates (inches). " +
        "GlobalXAxis and GlobalYAxis are the in-plane direction vectors that define the grid plane. " +
        "GlobalZAxis is the normal vector to the grid plane (the view direction). " +
        "ViewBoundsMin and ViewBoundsMax define the 2D extent of the grid line in the erection view's local coordinate system.")]
    public static async Task<GridLineData?> GetGridLine(
        [Description("The grid line name (e.g. 'A', '1', 'Grid 1'). Case-insensitive.")] string name)
        => await SDS2ToolsImpl.GetGridLine(name);

    /// <summary>
    /// Returns List&lt;GridLineSummary&gt;, unwrapped to GridLineSummary. The names it reports are
    /// the input for GetGridLine and GetMemberIdsOnStraightGridline.
    /// </summary>
    [McpServerTool(
        Title = "List Grid Lines",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists all grid lines in the current job. " +
        "Each entry includes the grid line name and its type (e.g. Straight, Curved). " +
        "Use the gridline name to retrieve full grid line details.")]
    public static async Task<List<GridLineSummary>> ListGridLines()
        => await SDS2ToolsImpl.ListGridLines();

    /// <summary>
    /// Returns List&lt;UDCSummary&gt;. The Name values it lists are the input
    /// GetUserDefinedConnection expects.
    /// </summary>
    [McpServerTool(
        Title = "List User Defined Connections",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists all user-defined connections (UDCs) in the current job. Each entry includes the UDC name and the member type it applies to. UDCs are custom connection templates assigned to member ends.")]
    public static async Task<List<UDCSummary>> ListUserDefinedConnections()
        => await SDS2ToolsImpl.ListUserDefinedConnections();

    /// <summary>
    /// Returns Dictionary&lt;string, string&gt;, which UnwrapReturnType leaves as a Dictionary, so
    /// no field list is added. The keys depend on what the impl finds on the connection.
    /// </summary>
    [McpServerTool(
        Title = "Get User Defined Connection",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns general information of a user-defined connection (UDC) by name via reflection. " +
        "Includes the condition and specification fields describing the connection configuration. ")]
    public static async Task<Dictionary<string, string>> GetUserDefinedConnection(
        [Description("The name of the user-defined connection.")] string name)
        => await SDS2ToolsImpl.GetUserDefinedConnection(name);

    /// <summary>
    /// Takes a member number and returns List&lt;ComponentSummaryData&gt;, unwrapped to
    /// ComponentSummaryData for the field list.
    /// </summary>
    [McpServerTool(
        Title = "List Member Components",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists all connection and python components on a member. Each entry includes " +
        "the component index, component type name (ConnectionComponent or PythonComponent)")]
    public static async Task<List<ComponentSummaryData>> ListMemberComponents(
        [Description("The member number to list components for.")] int memberNumber)
        => await SDS2ToolsImpl.ListMemberComponents(memberNumber);

    /// <summary>
    /// end is the MemberEnd enum, so the SDK binds it from the client's value before this method
    /// runs. The member number and end are forwarded in that order.
    /// </summary>
    [McpServerTool(
        Title = "List Connection Created Materials",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the indices of all materials, bolts, and welds that were system-generated by the connection component at the specified end of a member. The member and material/bolt/weld indicies can be used to form a Handle that can be used to query the specific material/bolt/weld for additional information.")]
    public static async Task<CreatedMaterialsData> ListConnectionCreatedMaterials(
        [Description("The member number.")] int memberNumber,
        [Description("Which end of the member: 'Left' (0), 'Bottom' (0), 'Right' (1), or 'Top' (1).")] MemberEnd end)
        => await SDS2ToolsImpl.ListConnectionCreatedMaterials(memberNumber, end);

    /// <summary>
    /// Same member-and-end inputs as ListConnectionCreatedMaterials. The result is nullable
    /// ConnectionComponentData, and a null from the impl reaches the client unchanged.
    /// </summary>
    [McpServerTool(
        Title = "Get Connection Component",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns data for a single connection component on a member by end. " +
        "ConnectionType fields identify the connection type. ")]
    public static async Task<ConnectionComponentData?> GetConnectionComponent(
        [Description("The member number the connection belongs to.")] int memberNumber,
        [Description("Which end of the member: 'Left' (0), 'Bottom' (0), 'Right' (1), or 'Top' (1).")] MemberEnd end)
        => await SDS2ToolsImpl.GetConnectionComponent(memberNumber, end);

    /// <summary>
    /// Three required inputs are forwarded in order: member number, MemberEnd and
    /// ConnectionComponentSpecType. The result is a nullable string map, so no field list is added
    /// and a null result passes straight through.
    /// </summary>
    [McpServerTool(
        Title = "Get Connection Component Specification",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns all design parameters for a connection component specification as a key-value map. " +
        "Use specType 'Designed' for the SDS2-designed result or 'Input' for the user-specified input. " +
        "The SpecificationType key identifies the connection type and determines which fields are present. " +
        "Fields typically include attachment method, bolt/weld configuration, plate or angle sizing options, " +
        "extension and stiffener flags, support conditions, and other connection-type-specific design controls.")]
    public static async Task<Dictionary<string, string>?> GetConnectionComponentSpecification(
        [Description("The member number the connection belongs to.")] int memberNumber,
        [Description("Which end of the member: 'Left' (0), 'Bottom' (0), 'Right' (1), or 'Top' (1).")] MemberEnd end,
        [Description("Which specification to return: 'Designed' (SDS2 result) or 'Input' (user input).")] ConnectionComponentSpecType specType)
        => await SDS2ToolsImpl.GetConnectionComponentSpecification(memberNumber, end, specType);

    /// <summary>
    /// Member number and end are forwarded. The nullable Dictionary&lt;string, string&gt; result
    /// means a null from the impl reaches the client as-is, with no Fields text published.
    /// </summary>
    [McpServerTool(
        Title = "Get Moment Specification",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the moment connection specification for a beam end. " +
        "MomentType indicates whether this end has a moment connection (NonMoment, Bolted, Welded). " +
        "ConnectionMaterial (Plate, Angle, None) and ConnectionType (AISC_Eurocode, MBMA) identify the design approach. " +
        "Other fields control bolt pattern, column reinforcement, haunch, end plate style, seismic requirements, and doubler/stiffener design flags. " +
        "Returns null for non-beam member types that do not have a moment specification.")]
    public static async Task<Dictionary<string, string>?> GetMomentSpecification(
        [Description("The member number to look up.")] int memberNumber,
        [Description("Which end of the member: 'Left' (0), 'Bottom' (0), 'Right' (1), or 'Top' (1).")] MemberEnd end)
        => await SDS2ToolsImpl.GetMomentSpecification(memberNumber, end);

    /// <summary>
    /// end and groupBy are both optional and default to null. When both are omitted, the impl
    /// receives nulls for them. The four values are forwarded in declaration order, and rows come
    /// back as dictionaries.
    /// </summary>
    [McpServerTool(
        Title = "Get Member End Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) with one row per member end, gathered from members. " +
        "Bulk aggregator for connection/member-end data -- use this instead of looping " +
        "GetConnectionComponent/GetMomentSpecification per member/end. " +
        "Each row is {\"MemberNumber\": N, \"End\": 0 or 1, ...requested columns}; " +
        "'End' is always the numeric value (0/1), never the enum name, since Left/Bottom share value 0 and Right/Top share value 1. " +
        "Each entry in 'columns' defines one column and can be either:\n" +
        "  - A property path evaluated against the resolved end object -- no 'End(...)' prefix in the column string itself, since the row already identifies which end it is.\n" +
        "    Example: 'ConnectionComponent.ConnectionFailureMessage'\n" +
        "  - A tool call shorthand ending with '()': 'DesignedConnectionType()' / 'InputConnectionType()' -- computed from the runtime type name of ConnectionComponent.DesignedSpecification/InputSpecification.\n" +
        "Because ConnectionComponent.DesignedSpecification/InputSpecification/MomentSpecification's runtime type varies per row (e.g. ShearTabSpecification vs MomentSpecification), a requested column past one of those may not exist on every row's concrete type. " +
        "Per-cell values follow a three-way convention:\n" +
        "  - null -> the requested path doesn't exist at all (error signal)\n" +
        "  - \"(not set)\" -> the property exists but its nullable value hasn't been assigned\n" +
        "  - \"(not applicable)\" -> the property is part of the schema for some connection/spec types but not this row's concrete type\n" +
        "Use IntrospectExpressionListMembers with 'Member(memberNum).End(Left)' to discover available property names. " +
        "groupBy, when given, aggregates detail rows into unique combinations of the named columns instead of returning one row per member end -- each group is emitted once with the grouped values, \"Count\" (number of member ends sharing that combination), and \"MemberNumbers\" (a capped list of distinct member numbers in the group, with a \"+N more\" marker past the cap). E.g. columns: [\"DesignedConnectionType()\"], groupBy: [\"DesignedConnectionType()\"] answers 'how many of each connection type are in the job' in one call. Omit groupBy (the default) for 'list every member end' questions."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetMemberEndSchedule(
        [Description("Member numbers resource URI (kind: member-id-list). When empty, ends are gathered from all members in the current job.")] string memberNumbersResource,
        [Description("Column definitions -- property paths against the resolved end object, or tool call shorthands (DesignedConnectionType(), InputConnectionType()).")] IReadOnlyList<string> columns,
        [Description("Optional: restrict output to just this end ('Left'/'Right'/'Bottom'/'Top'). Omit/null to emit both end rows per member.")] MemberEnd? end = null,
        [Description("Optional: column names to group by (must be among 'columns', e.g. \"DesignedConnectionType()\"). When given, returns one row per unique combination with a Count instead of one row per member end. Omit/null for detail mode (one row per member end).")] IReadOnlyList<string>? groupBy = null)
        => await SDS2ToolsImpl.GetMemberEndSchedule(memberNumbersResource, columns, end, groupBy);

    /// <summary>
    /// All arguments except the URI are optional and default to null. The three column lists, end,
    /// connectionType and groupBy reach the impl as given, so deciding between omitting a kind and
    /// using default columns happens there. Seven values are forwarded in declaration order.
    /// </summary>
    [McpServerTool(
        Title = "Get Connection Material Schedule",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Builds a schedule (table of rows) of the real, fabricated material/bolt/weld items " +
        "created by connections at member ends -- e.g. 'give me a summary of the shear tab " +
        "connections in my job, their plate dimensions, and the bolts used.' Unlike " +
        "GetMemberEndSchedule (which reports the *designed* specification, this reports the " +
        "items ConnectionComponent.FindCreatedMaterial() actually produced, which is often " +
        "necessary because those items are frequently created on the *supporting* member " +
        "rather than the member end that owns the connection -- e.g. a shear tab plate and its " +
        "bolts are commonly created on the supporting column/girder, not the beam end being " +
        "connected. Bulk aggregator across the whole job or a member subset -- do not loop " +
        "ListConnectionCreatedMaterials + GetMaterialSchedule/GetBoltSchedule/GetWeldSchedule " +
        "per connection. Emits one row per created item (not one row per connection), tagged " +
        "with \"ConnectionMemberNumber\"/\"ConnectionEnd\" (which connection produced it), " +
        "\"DesignedConnectionType\" (always included), \"OwningMemberNumber\" (where the item " +
        "actually lives -- may differ from ConnectionMemberNumber), \"ItemKind\" " +
        "('Material'/'Bolt'/'Weld'), \"ItemIndex\", plus the requested columns for that kind. " +
        "materialColumns/boltColumns/weldColumns each use the same 'Material.*'/'Bolt.*'/'Weld.*' " +
        "property-path syntax as GetMaterialSchedule/GetBoltSchedule/GetWeldSchedule -- note the " +
        "emitted column header (and therefore groupBy) drops the root token, e.g. 'Material.Grade' " +
        "produces a 'Grade' column, same as those tools. Pass null for a kind to omit its rows entirely " +
        "(e.g. request only boltColumns to see just bolts). If all three are omitted, a small default " +
        "identity column set is used per kind so a first exploratory call without any column list still " +
        "returns something useful. connectionType filters to a single ConnectionType " +
        "(e.g. ShearTab, ClipAngle, ColumnAutoBaseCapPlate) so callers don't have to filter " +
        "hundreds of irrelevant rows client-side; omit it to include every connection type. " +
        "groupBy, when given, aggregates detail rows into unique combinations of the named columns " +
        "instead of returning one row per item -- each group is emitted once with the grouped values, " +
        "\"Count\" (number of items sharing that combination), and \"ConnectionMemberNumbers\" (a capped " +
        "list of distinct connection member numbers that produced an item in the group, with a \"+N more\" " +
        "marker past the cap). Grouping happens independently per \"ItemKind\" since material/bolt/weld " +
        "rows have non-overlapping column sets -- a groupBy column only relevant to one kind is simply " +
        "dropped for the others rather than erroring, and \"ItemKind\" is always folded into each " +
        "partition's effective grouping key. Use this for 'how many/what are the unique configurations' " +
        "questions (e.g. groupBy: [\"Shape.SectionSize\", \"Grade\"] for unique shear tab plate sizes with " +
        "counts); omit groupBy (the default) for 'list every occurrence' questions where per-connection " +
        "identity/location matters more than counting."
    )]
    public static async Task<List<Dictionary<string, object?>>> GetConnectionMaterialSchedule(
        [Description("Member numbers resource URI (kind: member-id-list). When empty, connections are gathered from all members in the current job.")] string memberNumbersResource,
        [Description("Optional: restrict output to just this end ('Left'/'Right'/'Bottom'/'Top'). Omit/null to consider both ends per member.")] MemberEnd? end = null,
        [Description("Optional: restrict output to connections of this type (e.g. ShearTab, ClipAngle, ColumnAutoBaseCapPlate). Omit/null to include every connection type.")] ConnectionType? connectionType = null,
        [Description("Material column definitions ('Material.*' property paths), or null to omit material rows. When materialColumns/boltColumns/weldColumns are all null, a default identity set is used for every kind instead.")] IReadOnlyList<string>? materialColumns = null,
        [Description("Bolt column definitions ('Bolt.*' property paths), or null to omit bolt rows. When materialColumns/boltColumns/weldColumns are all null, a default identity set is used for every kind instead.")] IReadOnlyList<string>? boltColumns = null,
        [Description("Weld column definitions ('Weld.*' property paths), or null to omit weld rows. When materialColumns/boltColumns/weldColumns are all null, a default identity set is used for every kind instead.")] IReadOnlyList<string>? weldColumns = null,
        [Description("Optional: column names to group by (must be among the emitted row keys, e.g. \"DesignedConnectionType\", \"Grade\"). When given, returns one row per unique combination with a Count instead of one row per item. Omit/null for detail mode (one row per item).")] IReadOnlyList<string>? groupBy = null)
        => await SDS2ToolsImpl.GetConnectionMaterialSchedule(memberNumbersResource, end, connectionType, materialColumns, boltColumns, weldColumns, groupBy);

    /// <summary>
    /// Yields one McpServerTool per tagged method. Because this is an iterator, the reflection runs
    /// on each enumeration and new tool objects are built each time. It is internal, and the two
    /// helpers are private, so the public static filter below never picks up these three methods.
    /// </summary>
    internal static IEnumerable<McpServerTool> CreateAllTools()
    {
        // The attribute, not visibility alone, decides what becomes a tool. A public static helper
        // without McpServerTool would be skipped. GetMethods returns methods in no guaranteed
        // order, so the tool order follows reflection order.
        var methods = typeof(SDS2Tools)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.GetCustomAttribute<McpServerToolAttribute>() is not null);

        // Each iteration builds one tool's description and options from that method's own
        // attributes. Nothing carries over between methods.
        foreach (var method in methods)
        {
            // The null-forgiving operator is justified by the Where filter above, which keeps only
            // methods that have this attribute.
            var toolAttribute = method.GetCustomAttribute<McpServerToolAttribute>()!;
            // A method without a Description attribute starts from an empty string, which selects
            // the "Fields: ..." only form below.
            var baseDesc = method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty;

            // A null result means the method returns Task or void. None of the tools here do, but
            // the check below relies on that null to skip the field list.
            var returnType = UnwrapReturnType(method.ReturnType);
            // If the return type is outside this assembly, the description stays exactly the
            // attribute text.
            string description = baseDesc;
            // Only types declared in this project get a field list. Framework types such as
            // string, int, bool, object and Dictionary are skipped, as are any types from other
            // assemblies.
            if (returnType is not null && returnType.Assembly == typeof(SDS2Tools).Assembly)
            {
                // BuildFieldList is called with no prefix, so top-level properties appear by their
                // bare names.
                var fieldList = BuildFieldList(returnType);
                // Example: a base of "Count of members." with a field list of "Count(Int32)"
                // becomes "Count of members. Fields: Count(Int32).". An empty base becomes
                // "Fields: Count(Int32).".
                description = string.IsNullOrEmpty(baseDesc)
                    ? $"Fields: {fieldList}."
                    : $"{baseDesc} Fields: {fieldList}.";
            }

            // The method is passed with a null target, which fits because every scanned method is
            // static. The tool is named after its method, the name the descriptions use.
            yield return McpServerTool.Create(method, (object?)null, new McpServerToolCreateOptions
            {
                Name = method.Name,
                Description = description,
                ReadOnly = toolAttribute.ReadOnly,
                Destructive = toolAttribute.Destructive,
                Idempotent = toolAttribute.Idempotent,
            });
        }
    }

    /// <summary>
    /// Peels at most one layer of each wrapper, in order: Task&lt;T&gt;, then Nullable&lt;T&gt;,
    /// then List&lt;T&gt;. Task&lt;List&lt;ZoneSummary&gt;&gt; yields ZoneSummary, while
    /// Task&lt;List&lt;Dictionary&lt;string, object?&gt;&gt;&gt; yields the Dictionary, which the
    /// caller then rejects as a foreign type.
    /// </summary>
    private static Type? UnwrapReturnType(Type t)
    {
        // Matches only the generic Task<>. A non-generic Task or void returns null, and any other
        // return type falls through unchanged to the next two steps.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>))
            t = t.GetGenericArguments()[0];
        else if (t == typeof(Task) || t == typeof(void))
            return null;

        // Affects only value types: Task<int?> becomes int. Nullable reference annotations such as
        // MemberTypeInfo? leave no trace in the runtime type, so they pass through as the plain
        // class.
        t = Nullable.GetUnderlyingType(t) ?? t;

        // The generic definition must be exactly List<>. IReadOnlyList<T>, arrays and other
        // collections are not unwrapped, and a List<List<T>> loses only its outer layer.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            t = t.GetGenericArguments()[0];

        // The result may still be a framework type. The caller's assembly check decides whether it
        // is described.
        return t;
    }

    /// <summary>
    /// Produces a comma-separated list of public instance properties as "Name(TypeName)". For a
    /// property whose type belongs to this assembly, it descends into that type, dotting the
    /// property name onto each nested field. A type with no public instance properties yields an
    /// empty string.
    /// </summary>
    private static string BuildFieldList(Type type, string prefix = "")
    {
        // Static and non-public properties are excluded, so only the serialisable public instance
        // surface is described. Properties appear in the order reflection returns them.
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        // Parts are collected first and joined once at the end, so nested results slot in as
        // single entries.
        var parts = new List<string>();
        // Each property contributes exactly one part: either its own "Name(Type)" text or the
        // whole flattened list of its nested type.
        foreach (var p in props)
        {
            // Non-null only for Nullable<T> value types, such as int? or an enum?. For those it
            // gives the inner type.
            var ut = Nullable.GetUnderlyingType(p.PropertyType);
            // The effective type is the inner value type when the property is Nullable<T>,
            // otherwise the declared type. This is the type that is printed or recursed into.
            var et = ut ?? p.PropertyType;
            // True only for Nullable<T> value types. A string? or another reference-type
            // annotation is invisible here and prints without the question mark.
            bool nullable = ut is not null
                || (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>));
            // Example: a nested property Count inside a property Members is named "Members.Count";
            // at top level it is just "Count".
            var name = string.IsNullOrEmpty(prefix) ? p.Name : $"{prefix}.{p.Name}";
            // Nested types from this assembly are expanded in place instead of being printed by
            // name. Example: a property Members of a type with Count(int) and Uri(string) yields
            // "Members.Count(Int32), Members.Uri(String)".
            if (et.Assembly == typeof(SDS2Tools).Assembly)
                parts.Add(BuildFieldList(et, name));
            else
                parts.Add(nullable ? $"{name}({et.Name}?)" : $"{name}({et.Name})");
        }
        // Type.Name is the short CLR name, so generic types print with an arity suffix, for
        // example List`1. An int? prints as "Int32?" through the nullable branch above.
        return string.Join(", ", parts);
    }

	// Expression-based tools
	// ---------------------------------

	[McpServerTool(
			Title = "Introspect Expression Toplevel Descriptions",
			ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
	[Description("Return a list of toplevel SDS2 API objects you can introspect through.  These may look like function calls wherein integers will be described as ranges ToplevelThing(1-100).")]
	public static async Task<List<string>> IntrospectExpressionToplevelDescriptions()
			=> await SDS2ToolsImpl.IntrospectExpressionToplevelDescriptions();

    /// <summary>
    /// namespaceFilter has no default, so clients must send it even when they want everything. An
    /// empty string is a meaningful value here, forwarded unchanged to the impl.
    /// </summary>
    [McpServerTool(
        Title = "List API Types",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Lists all public types in the DesignData API (or a filtered sub-namespace) that have a static Get() method, along with their Get() signatures. " +
        "Use this to discover what objects are available for GetAPIProperty. " +
        "Passing an empty string returns everything under DesignData.*. " +
        "Passing 'SDS2.Setup' returns only types under DesignData.SDS2.Setup.*. " +
        "The type short name can be used as the root in GetAPIProperty — e.g. a type DesignData.SDS2.Setup.Job with Get() can be accessed as 'Job().PropertyName'.")]
    public static async Task<List<string>> ListAPITypes(
        [Description("Namespace filter under DesignData (e.g. '' for all, 'SDS2.Setup', 'SDS2.Model'). The 'DesignData.' prefix is added automatically if omitted.")] string namespaceFilter)
        => await SDS2ToolsImpl.ListAPITypes(namespaceFilter);

	/// <summary>
	/// The expression string reaches the impl verbatim. The result is a List&lt;string&gt;, so no
	/// field list is added.
	/// </summary>
	[McpServerTool(
			Title = "Introspect Expression List Members",
			ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
	[Description("Return a list of property getters available on the object described by expression.  You can append them to expression separated with a period . to gain access to them")]
	public static async Task<List<string>> IntrospectExpressionListMembers(
			[Description("A simple expression made up of a toplevel description followed by more property names separated by periods .")] string expression)
			=> await SDS2ToolsImpl.IntrospectExpressionListMembers(expression);

	/// <summary>
	/// Returns the value as a string in every case. Unlike GetAPIProperty, the client never
	/// receives a structured object, and no field list is published.
	/// </summary>
	[McpServerTool(
			Title = "Introspect Expression Value",
			ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
	[Description("Return the value for a simple expression.")]
	public static async Task<string> IntrospectExpressionValue(
			[Description("A simple expression made up of a toplevel description followed by more property names separated by periods .")] string expression)
			=> await SDS2ToolsImpl.IntrospectExpressionValue(expression);

	/// <summary>
	/// The bool result lets a client decide between IntrospectExpressionListMembers and
	/// IntrospectExpressionValue for the same expression. The wrapper only forwards it.
	/// </summary>
	[McpServerTool(
			Title = "Introspect Expression Is Rich Object",
			ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
	[Description("Returns true if the object has properties to be introspected, false if you should just get its value.")]
	public static async Task<bool> IntrospectExpressionIsRichObject(
			[Description("A simple expression made up of a toplevel description followed by more property names separated by periods .")] string expression)
			=> await SDS2ToolsImpl.IntrospectExpressionIsRichObject(expression);

    /// <summary>
    /// Returns MemberWeightSummaryCompact. That type is listed in the description whenever it is
    /// declared in this assembly, so the total and the ItemsResourceUri named in the description
    /// become visible fields.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Weights",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the total fabricated weight in pounds for the member numbers contained in memberNumbersResource. The detailed per-member rows are persisted on the server and returned as ItemsResourceUri.")]
    public static async Task<MemberWeightSummaryCompact> GetMemberWeights(
        [Description("Resource URI containing member numbers from GetMemberIdsByType.")]
        string memberNumbersResource)
        => await SDS2ToolsImpl.GetMemberWeights(memberNumbersResource);

    /// <summary>
    /// Declared to return object, unlike GetMemberWeights and GetMaterialWeights. UnwrapReturnType
    /// therefore yields System.Object, and CreateAllTools appends no field list to this tool's
    /// description.
    /// </summary>
    [McpServerTool(
        Title = "Get Bolt Weights",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the total fabricated weight in pounds for bolt handles contained in boltHandlesResource. The detailed per-bolt rows are persisted on the server and returned as ItemsResourceUri.")]
    public static async Task<object> GetBoltWeights(
        [Description("Resource URI containing bolt handles (kind: bolt-handle-list), such as from GetBoltHandlesFromMembers.")]
        string boltHandlesResource)
        => await SDS2ToolsImpl.GetBoltWeights(boltHandlesResource);

    /// <summary>
    /// Mirrors GetMemberWeights for materials, returning MaterialWeightSummaryCompact, which gets
    /// the same kind of field list.
    /// </summary>
    [McpServerTool(
        Title = "Get Material Weights",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns the total fabricated weight in pounds for material handles contained in materialHandlesResource. The detailed per-material rows are persisted on the server and returned as ItemsResourceUri.")]
    public static async Task<MaterialWeightSummaryCompact> GetMaterialWeights(
        [Description("Resource URI containing material handles (kind: material-handle-list), such as from GetMaterialHandlesFromMembers.")]
        string materialHandlesResource)
        => await SDS2ToolsImpl.GetMaterialWeights(materialHandlesResource);

    /// <summary>
    /// minZ and maxZ are forwarded in that order with no swap or check here. Returns the URI as a
    /// bare string, so no field list or preview accompanies it.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids In Elevation Range",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a URI to a resource containing member numbers where both the left and right endpoints are fully within the given Z elevation range. Members that partially cross the range boundary are not included. Elevations are in the job's native units (inches). Members with no location data are silently skipped.")]
    public static async Task<string> GetMemberIdsInElevationRange(
        [Description("Minimum Z elevation (inches).")] double minZ,
        [Description("Maximum Z elevation (inches).")] double maxZ)
        => await SDS2ToolsImpl.GetMemberIdsInElevationRange(minZ, maxZ);

    /// <summary>
    /// Shares SDS2ToolsImpl.GetMemberIdsByBoundingBox with GetMemberIdsIntersectingBoundingBox. The
    /// final false selects this tool's behaviour. Coordinates are passed as all three minima, then
    /// all three maxima.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids Inside Bounding Box",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a URI to a resource containing member numbers where both the left and right endpoints are fully contained within the given global axis-aligned bounding box. Members that partially cross a box face are not included. Min/max order on each axis is handled automatically. Coordinates are in SDS2's native units (inches). Members with no location data are silently skipped.")]
    public static async Task<string> GetMemberIdsInsideBoundingBox(
        [Description("Minimum X coordinate (inches).")] double minX,
        [Description("Minimum Y coordinate (inches).")] double minY,
        [Description("Minimum Z coordinate (inches).")] double minZ,
        [Description("Maximum X coordinate (inches).")] double maxX,
        [Description("Maximum Y coordinate (inches).")] double maxY,
        [Description("Maximum Z coordinate (inches).")] double maxZ)
        => await SDS2ToolsImpl.GetMemberIdsByBoundingBox(minX, minY, minZ, maxX, maxY, maxZ, false);

    /// <summary>
    /// The gridline name is forwarded verbatim. The result is a bare URI string, so any error entry
    /// the description mentions reaches the client through the impl's return value, not through a
    /// field list.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids On Straight Gridline",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a URI to a resource containing member numbers where both the left and right endpoints lie on the plane of the named straight gridline. The gridline plane is defined by its GlobalZAxis (view normal) and GlobalOrigin. For finite gridlines, both projected endpoint coordinates must also fall within the gridline's ViewBounds. For infinite gridlines, only the plane check is applied. The gridline type (finite vs. infinite) is determined automatically from the job data. Returns an error entry if the gridline is not found or is a curved type.")]
    public static async Task<string> GetMemberIdsOnStraightGridline(
        [Description("The gridline name (e.g. 'A', '1', 'Grid 1'). Case-sensitive.")] string gridlineName)
        => await SDS2ToolsImpl.GetMemberIdsOnStraightGridline(gridlineName);

    /// <summary>
    /// Identical to GetMemberIdsInsideBoundingBox except for the final true passed to the shared
    /// impl. Swapping that literal would swap the two tools' behaviour.
    /// </summary>
    [McpServerTool(
        Title = "Get Member Ids Intersecting Bounding Box",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Returns a URI to a resource containing member numbers whose left/right endpoint segment intersects the given global axis-aligned bounding box. Includes members that partially cross a box face, pass fully through the box, or are fully contained within it. Min/max order on each axis is handled automatically. Coordinates are in SDS2's native units (inches). Members with no location data are silently skipped.")]
    public static async Task<string> GetMemberIdsIntersectingBoundingBox(
        [Description("Minimum X coordinate (inches).")] double minX,
        [Description("Minimum Y coordinate (inches).")] double minY,
        [Description("Minimum Z coordinate (inches).")] double minZ,
        [Description("Maximum X coordinate (inches).")] double maxX,
        [Description("Maximum Y coordinate (inches).")] double maxY,
        [Description("Maximum Z coordinate (inches).")] double maxZ)
        => await SDS2ToolsImpl.GetMemberIdsByBoundingBox(minX, minY, minZ, maxX, maxY, maxZ, true);
}
