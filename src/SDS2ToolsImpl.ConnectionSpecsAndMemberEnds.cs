/*
 * Provides read-only queries over the current job's connection components and member ends:
 * specification dumps, a stored member-end list, and two row schedules. Every public method here
 * queues its work through EnqueueOnMainThread, and the readers open a ReadOnlyTransaction and
 * refresh the member table before reading members. The specification readers turn the public
 * instance properties of a specification into sorted name-to-string dictionaries. Both schedule
 * builders first validate their columns once against sample objects, then evaluate each column per
 * member end or per created connection item, and group rows only when groupBy is given.
 * ResolveCreatedMaterialRefs maps a connection's draft material, bolts and welds to persistent
 * per-member ids by Guid.
 */
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using ModelContextProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace sds2_mcp
{
    internal sealed partial class SDS2ToolsImpl
    {
        /// <summary>
        /// Resolves the materials, bolts and welds a connection component created to persistent handles,
        /// matching each item by its Guid within the member that holds it.
        /// </summary>
        private static CreatedMaterialRefs ResolveCreatedMaterialRefs(ConnectionComponent component)
        {
            // The created material holds draft items; only their Guid and owning member index are
            // used to find the matching persistent id in that member.
            CreatedConnectionMaterial created = component.FindCreatedMaterial();
            // One cache state is passed by ref to every lookup below, so the material, bolt and
            // weld lookups all share it.
            MemberCacheState cache = new();

            List<MaterialHandle> materials = new();
            foreach (Material draftMaterial in created.Materials)
            {
                int memberNumber = draftMaterial.Handle.Member.Index;
                // A draft material whose handle has no Guid cannot be matched and is left out of
                // the result.
                if (draftMaterial.Handle.Guid is Guid guid)
                {
                    (Guid Guid, int Id) persistent = GetMemberMaterialIds(memberNumber, ref cache).FirstOrDefault(x => x.Guid == guid);
                    // FirstOrDefault yields the default tuple (Guid.Empty, 0) when no entry
                    // matches, so that pair means not found and the item is skipped; for example,
                    // a Guid absent from member 12's list adds nothing.
                    if (persistent.Guid != Guid.Empty || persistent.Id != 0)
                        materials.Add(new MaterialHandle(memberNumber, persistent.Id));
                }
            }

            List<BoltHandle> bolts = new();
            foreach (Bolt draftBolt in created.Bolts)
            {
                int memberNumber = draftBolt.Handle.Member.Index;
                // For bolts, and welds below, the Guid is read from the item itself, whereas
                // materials read it from their handle.
                if (draftBolt.Guid is Guid guid)
                {
                    (Guid Guid, int Id) persistent = GetMemberBoltIds(memberNumber, ref cache).FirstOrDefault(x => x.Guid == guid);
                    if (persistent.Guid != Guid.Empty || persistent.Id != 0)
                        bolts.Add(new BoltHandle(memberNumber, persistent.Id));
                }
            }

            List<WeldHandle> welds = new();
            foreach (Weld draftWeld in created.Welds)
            {
                int memberNumber = draftWeld.Handle.Member.Index;
                if (draftWeld.Guid is Guid guid)
                {
                    (Guid Guid, int Id) persistent = GetMemberWeldIds(memberNumber, ref cache).FirstOrDefault(x => x.Guid == guid);
                    if (persistent.Guid != Guid.Empty || persistent.Id != 0)
                        welds.Add(new WeldHandle(memberNumber, persistent.Id));
                }
            }

            // Each list keeps the order of the created items, minus any that could not be matched.
            return new CreatedMaterialRefs(materials, bolts, welds);
        }

        /// <summary>
        /// Throws McpProtocolException when no job is open or the member cannot be found. Returns
        /// null when the end has no matching connection component or the chosen specification is
        /// null.
        /// </summary>
        public static async Task<Dictionary<string, string>?> GetConnectionComponentSpecification(int memberNumber, MemberEnd end, ConnectionComponentSpecType specType)
        {
            return await EnqueueOnMainThread(() =>
            {
                RequireCurrentJob();
                using ReadOnlyTransaction context = new ReadOnlyTransaction(currentJob, false);
                context.RefreshTable(Table.Member);
                DesignData.SDS2.Database.MemberHandle memberHandle = new DesignData.SDS2.Database.MemberHandle(memberNumber);
                Member member;
                try
                {
                    // Any exception from Member.Get, not only a null result, is rethrown as the
                    // same not-found message.
                    member = Member.Get(memberHandle) ?? throw new McpProtocolException($"Could not find member with id {memberNumber}.");
                }
                catch (Exception)
                {
                    throw new McpProtocolException($"Could not find member with id {memberNumber}.");
                }
                var connectionComponents = member.GetComponents().OfType<ConnectionComponent>().ToList();
                // The end's numeric value indexes the member's components filtered to
                // ConnectionComponent, in the order GetComponents returns them, not member.Ends.
                var endIndex = (int)end;
                
                if (endIndex < 0 || endIndex >= connectionComponents.Count)
                {
                    return (Dictionary<string, string>?)null;
                }
                var connectionComponent = connectionComponents[endIndex];
                
                // Input selects the input specification; any other spec type value selects the
                // designed one.
                ConnectionSpecification? spec = specType == ConnectionComponentSpecType.Input 
                    ? connectionComponent.InputSpecification 
                    : connectionComponent.DesignedSpecification;
                
                if (spec == null)
                {
                    return (Dictionary<string, string>?)null;
                }
                // SpecificationType is the runtime class name with every "Specification" removed,
                // so a class named FooSpecification gives "Foo".
                var result = new Dictionary<string, string>
                {
                    ["SpecificationType"] = spec.GetType().Name.Replace("Specification", "")
                };
                
                // Get all properties from the specification object
                var properties = spec.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                // Properties are added in name order. A property literally named SpecificationType
                // would overwrite the entry above.
                foreach (var prop in properties.OrderBy(p => p.Name))
                {
                    // A getter that throws, or an indexed property read without an index argument,
                    // throws here and that property is left out.
                    try
                    {
                        var value = prop.GetValue(spec);
                        // Null values are stored as empty strings; everything else uses its
                        // ToString.
                        result[prop.Name] = value?.ToString() ?? string.Empty;
                    }
                    catch 
                    {
                        // Skip properties that can't be read
                    }
                }
                return result;
                
            });
        }

        /// <summary>
        /// Unlike the connection-component variant, this returns null rather than throwing when no
        /// job is open. It indexes member.Ends directly.
        /// </summary>
        public static async Task<Dictionary<string, string>?> GetMomentSpecification(int memberNumber, MemberEnd end)
        {
            return await EnqueueOnMainThread(() =>
            {
                if (currentJob == null)
                    return (Dictionary<string, string>?)null;
                    
                using ReadOnlyTransaction context = new ReadOnlyTransaction(currentJob, false);
                context.RefreshTable(Table.Member);
                DesignData.SDS2.Database.MemberHandle memberHandle = new DesignData.SDS2.Database.MemberHandle(memberNumber);
                Member member;
                try
                {
                    member = Member.Get(memberHandle) ?? throw new McpProtocolException($"Could not find member with id {memberNumber}.");
                }
                catch (Exception)
                {
                    throw new McpProtocolException($"Could not find member with id {memberNumber}.");
                }
                var ends = member.Ends;
                var endIndex = (int)end;
                
                // An index past the last end returns null.
                if (endIndex >= ends.Count)
                {
                    return (Dictionary<string, string>?)null;
                }
                var memberEnd = ends[endIndex];
                
                // The property is looked up on the end's runtime type, so an end type without a
                // public MomentSpecification property yields null instead of an error.
                var momentSpecProp = memberEnd.GetType().GetProperty("MomentSpecification", BindingFlags.Public | BindingFlags.Instance);
                if (momentSpecProp == null)
                {
                    return (Dictionary<string, string>?)null;
                }
                
                var spec = momentSpecProp.GetValue(memberEnd);
                if (spec == null)
                {
                    return (Dictionary<string, string>?)null;
                }
                
                // No SpecificationType entry is added here, unlike the connection-component
                // version.
                var result = new Dictionary<string, string>();
                
                // Get all properties from the specification object
                var properties = spec.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (var prop in properties.OrderBy(p => p.Name))
                {
                    try
                    {
                        var value = prop.GetValue(spec);
                        result[prop.Name] = value?.ToString() ?? string.Empty;
                    }
                    catch 
                    {
                        // Skip properties that can't be read
                    }
                }
                return result;
            });
        }
        
        /// <summary>
        /// Stores the full list as a "member-end-list" resource and returns its count, a preview of
        /// its first items and the resource URL.
        /// </summary>
        public static async Task<MemberEndResource> StoreMemberEnds(IReadOnlyList<MemberEndHandle> memberEnds, int previewCount)
        {
            return await EnqueueOnMainThread(() =>
            {
                string resourceUrl = StoreResource("member-end-list", memberEnds, memberEnds.Count, new Dictionary<string, object?>());
                // A negative previewCount is clamped to zero, so -3 gives an empty preview. Take
                // also copes with a count larger than the list.
                int previewN = Math.Max(previewCount, 0);
                var preview = memberEnds.Take(previewN).ToList();
                return new MemberEndResource(memberEnds.Count, preview, resourceUrl);
            });
        }

        // Returns null when the column is valid for at least one sample end, otherwise the reason it is not.
        private static string? ValidateMemberEndScheduleColumn(string column, IReadOnlyList<object> sampleEnds)
        {
            var trimmed = column.Trim();
            // Only a trailing "()" marks a shorthand. The name before it must be in the supported
            // set, otherwise the error lists every supported form.
            if (trimmed.EndsWith("()", StringComparison.Ordinal))
            {
                // For example, "Foo()" becomes "Foo".
                var shorthand = trimmed[..^2];
                return _memberEndScheduleShorthands.Contains(shorthand)
                    ? null
                    : $"Unknown tool shorthand '{trimmed}'. Supported: {string.Join(", ", _memberEndScheduleShorthands.Select(s => s + "()"))}";
            }

            var pieces = SplitExpressionPieces(trimmed);
            if (pieces.Count == 0)
                return "Column cannot be empty.";
            // With no sample ends there is nothing to check against, so any non-empty column is
            // accepted.
            if (sampleEnds.Count == 0)
                return null;

            // Only the segments up to and including the specification type are checked against the sample types.
            int specIndex = pieces.FindIndex(s => memberEndScheduleSpecSegments.Contains(s));
            // Example: pieces [A, S, B], with S a specification segment at index 1, gives [A, S];
            // with no such segment, every piece is checked.
            var typePieces = specIndex >= 0 ? pieces.Take(specIndex + 1).ToList() : pieces;
            // Segment paths are checked from an "End" root, matching how
            // EvalMemberEndScheduleColumn prefixes expressions with End(n).
            var segments = new List<string> { "End" };
            segments.AddRange(typePieces);

            var errors = new List<string>();
            int validCount = 0;
            foreach (object sampleEnd in sampleEnds)
            {
                string? error = ValidateScheduleColumnSegments(sampleEnd.GetType(), sampleEnd, segments);
                if (error == null)
                    validCount++;
                else
                    errors.Add(error);
            }
            // A column passes if any one sample type accepts it. Otherwise the distinct errors
            // from all sample types are joined with " / ".
            return validCount == 0 ? string.Join(" / ", errors.Distinct()) : null;
        }

        /// <summary>
        /// Returns the key the row should use and the value. An unknown shorthand gives a bracketed
        /// placeholder value instead of throwing.
        /// </summary>
        private (string Column, object? Value) EvalMemberEndScheduleColumn(int memberNumber, int endIndex, string column)
        {
            var trimmed = column.Trim();
            if (trimmed.EndsWith("()", StringComparison.Ordinal))
            {
                var shorthand = trimmed[..^2];
                if (!_memberEndScheduleShorthands.Contains(shorthand))
                    return (trimmed, $"[unsupported tool call: {shorthand}]");
                try
                {
                    // The member end object is resolved through the same expression syntax used
                    // for ordinary columns, then passed to the shorthand evaluator.
                    var memberEnd = RetrieveObjectFromExpression($"Member({memberNumber}).End({endIndex})");
                    return (trimmed, EvalConnectionTypeShorthand(memberEnd, shorthand));
                }
                catch (Exception ex)
                {
                    // Any failure in a shorthand is rethrown with the shorthand name and keeps the
                    // original exception as the inner exception.
                    throw new McpProtocolException($"Error calling tool '{shorthand}': {ex.Message}", ex);
                }
            }

            // Not a shorthand, so evaluate it as an expression rooted at the member end.
            var expression = $"Member({memberNumber}).End({endIndex}).{trimmed}";
            // EvalScheduleColumnValue supplies both the resolved column key and the value.
            return EvalScheduleColumnValue(trimmed, expression);
        }

        /// <summary>
        /// Called from the public overload inside its main-thread work item. It requires a current
        /// job and opens its own read-only transaction.
        /// </summary>
        private static List<Dictionary<string, object?>> GetMemberEndSchedule(List<int> memberNumbers, IReadOnlyList<string> columns, MemberEnd? end)
        {
            RequireCurrentJob();
            using ReadOnlyTransaction context = new ReadOnlyTransaction(currentJob, false);
            context.RefreshTable(Table.Member);

            // Validate the columns once against one sample end of each loaded type rather than per row,
            // so an invalid column fails with its reason before any row is built.
            var sampleEnds = new Dictionary<Type, object>();
            foreach (int memberNumber in memberNumbers)
            {
                // Members that cannot be found are only skipped while sampling; the row loop below
                // throws for them.
                Member? sampleMember = Member.Get(new DesignData.SDS2.Database.MemberHandle(memberNumber));
                if (sampleMember?.Ends == null)
                    continue;
                foreach (var sampleEnd in sampleMember.Ends)
                {
                    if (sampleEnd != null)
                        sampleEnds.TryAdd(sampleEnd.GetType(), sampleEnd);
                }
            }
            var sampleEndsList = sampleEnds.Values.ToList();
            var invalid = columns.Select(col => new { col, error = ValidateMemberEndScheduleColumn(col, sampleEndsList) }).Where(x => x.error != null).ToList();
            // Only the first invalid column is reported, with its reason.
            if (invalid.Count > 0)
                throw new McpProtocolException($"{invalid[0].col}: {invalid[0].error}");
            // With no end given, ends 0 and 1 are both processed.
            int[] endsToProcess = end.HasValue ? new[] { (int)end.Value } : new[] { 0, 1 };
            var results = new List<Dictionary<string, object?>>();
            foreach (int memberNumber in memberNumbers)
            {
                Member member = Member.Get(new DesignData.SDS2.Database.MemberHandle(memberNumber)) ?? throw new McpProtocolException($"Member {memberNumber} not found");
                var memberEnds = member.Ends;
                foreach (int idx in endsToProcess)
                {
                    // End indexes outside the member's Ends are skipped, so no row is produced for
                    // them.
                    if (idx < 0 || idx >= memberEnds.Count) continue;
                    var row = new Dictionary<string, object?>
                    {
                        ["MemberNumber"] = memberNumber,
                        ["End"] = idx,
                    };
                    foreach (string column in columns)
                    {
                        var (resolvedColumn, value) = Instance.EvalMemberEndScheduleColumn(memberNumber, idx, column);
                        // The row key is the resolved column name. Columns that resolve to the
                        // same key, or to MemberNumber or End, overwrite the earlier value.
                        row[resolvedColumn] = value;
                    }
                    results.Add(row);
                }
            }
            return results;
        }  

        /// <summary>
        /// A schedule of member ends. memberNumbersResource names a stored member id list; when it is null
        /// or empty, every member in the model is included. A column ending in "()" calls a connection tool
        /// shorthand; any other column is evaluated as an expression on the member end. Rows are grouped
        /// when groupBy is given.
        /// </summary>
        public static async Task<List<Dictionary<string, object?>>> GetMemberEndSchedule(string? memberNumbersResource, IReadOnlyList<string> columns, MemberEnd? end, IReadOnlyList<string>? groupBy = null)
        {
            return await EnqueueOnMainThread(() =>
            {
                List<int> memberNumbers;
                // A null or empty resource name means every member in the model is used.
                if (string.IsNullOrEmpty(memberNumbersResource))
                {
                    memberNumbers = GatherAllMemberIds();
                }
                else
                {
                    // The stored resource must exist, be of kind "member-id-list" and hold a
                    // List<int>. Each failure throws its own message.
                    if (!storedResources.TryGetValue(memberNumbersResource, out var item))
                        throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
                    if (!string.Equals(item.Kind, "member-id-list", StringComparison.Ordinal))
                        throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{item.Kind}'.");
                    if (item.Payload is not List<int> list)
                        throw new McpProtocolException($"Resource payload for {memberNumbersResource} is not a member number list.");
                    memberNumbers = list;
                }
                var rows = GetMemberEndSchedule(memberNumbers, columns, end);
                // Only a null groupBy skips grouping; an empty list is still passed to
                // GroupScheduleRows, keyed on MemberNumber.
                return groupBy == null ? rows : GroupScheduleRows(rows, groupBy, "MemberNumber", 50);
            });
        }
        /// <summary>
        /// A schedule of connection materials, one row per material, and optionally of the bolts and welds a
        /// connection created.
        /// </summary>
        private static List<Dictionary<string, object?>> GetConnectionMaterialSchedule(
            List<int> memberNumbers,
            MemberEnd? end,
            ConnectionType? connectionType,
            IReadOnlyList<string>? materialColumns,
            IReadOnlyList<string>? boltColumns,
            IReadOnlyList<string>? weldColumns,
            IReadOnlyList<string>? groupBy
        )
        {
            // Requires a current job; rows are built inside a read-only transaction opened below.
            RequireCurrentJob();
            // With no column set given, all three use their defaults; otherwise a null set omits that block.
            bool useDefaults = materialColumns == null && boltColumns == null && weldColumns == null;
            IReadOnlyList<string>? materialCols = useDefaults ? _defaultConnectionMaterialColumns : materialColumns;
            IReadOnlyList<string>? boltCols = useDefaults ? _defaultConnectionBoltColumns : boltColumns;
            IReadOnlyList<string>? weldCols = useDefaults ? _defaultConnectionWeldColumns : weldColumns;

            using ReadOnlyTransaction context = new ReadOnlyTransaction(currentJob, false);
            context.RefreshTable(Table.Member);

            // With no end given, ends 0 and 1 are processed, each indexing the member's connection
            // components by position.
            int[] endsToProcess = end.HasValue ? new[] { (int)end.Value } : new[] { 0, 1 };
            // The connection type filter compares the enum name with the designed specification's
            // class name minus "Specification", using ordinal case.
            string? requiredCheckType = connectionType.HasValue ? connectionType.Value.ToString() : null;

            // Resolve every connection first; one whose created material cannot be resolved is skipped.
            var resolved = new List<(int MemberNumber, int EndIndex, string? CheckType, CreatedMaterialRefs Refs)>();
            foreach (int memberNumber in memberNumbers)
            {
                Member? member = Member.Get(new DesignData.SDS2.Database.MemberHandle(memberNumber));
                // Unlike the member-end schedule, a missing member is skipped silently here.
                if (member == null)
                    continue;
                var connectionComponents = member.GetComponents().OfType<ConnectionComponent>().ToList();
                foreach (int endIndex in endsToProcess)
                {
                    if (endIndex < 0 || endIndex >= connectionComponents.Count)
                        continue;
                    var connection = connectionComponents[endIndex];
                    // checkType is null when there is no designed specification, so such a
                    // connection is dropped whenever a connection type is required.
                    string? checkType = connection.DesignedSpecification?.GetType().Name.Replace("Specification", string.Empty);
                    if (requiredCheckType != null && !string.Equals(checkType, requiredCheckType, StringComparison.Ordinal))
                        continue;
                    CreatedMaterialRefs created;
                    try
                    {
                        created = ResolveCreatedMaterialRefs(connection);
                    }
                    catch (Exception)
                    {
                        // Any exception while resolving created material drops that connection
                        // only; other connections still produce rows.
                        continue;
                    }
                    resolved.Add((memberNumber, endIndex, checkType, created));
                }
            }

            // Validate up front against sample items rather than per row, the same way the
            // Member End Schedule does.
            ValidateConnectionMaterialScheduleColumns(resolved, materialCols, boltCols, weldCols);

            var rows = new List<Dictionary<string, object?>>();
            foreach (var item in resolved)
            {
                int memberNumber = item.MemberNumber;
                int endIndex = item.EndIndex;
                string? checkType = item.CheckType;
                CreatedMaterialRefs created = item.Refs;
                // Rows for each connection are appended in order: materials, then bolts, then
                // welds.
                if (materialCols != null)
                    AppendConnectionMaterialRows(rows, memberNumber, endIndex, checkType, created.Materials, materialCols);
                if (boltCols != null)
                    AppendConnectionBoltRows(rows, memberNumber, endIndex, checkType, created.Bolts, boltCols);
                if (weldCols != null)
                    AppendConnectionWeldRows(rows, memberNumber, endIndex, checkType, created.Welds, weldCols);
            }

            if (groupBy == null)
                return rows;

            // A groupBy column that occurs in no row throws, listing the columns that are present.
            if (rows.Count > 0)
            {
                // The available names are the union of keys across all rows, so a column present
                // only in bolt rows still counts as present.
                HashSet<string> allHeaders = rows.SelectMany(r => r.Keys).ToHashSet(StringComparer.Ordinal);
                var unknown = groupBy.Where(c => !allHeaders.Contains(c)).ToList();
                if (unknown.Count > 0)
                    throw new McpProtocolException($"groupBy column(s) not found in any row: {string.Join(", ", unknown)}. Available: {string.Join(", ", allHeaders.OrderBy(h => h, StringComparer.Ordinal))}");
            }

            // Each item kind has its own columns, so group each partition separately.
            // A group column missing from a kind's rows is left out for that kind.
            var grouped = new List<Dictionary<string, object?>>();
            // Rows are partitioned by their ItemKind value; the indexer throws if a row has no
            // ItemKind key.
            foreach (var partition in rows.GroupBy(r => (string)r["ItemKind"]!))
            {
                var partitionRows = partition.ToList();
                // Present headers are taken from the partition's first row only.
                var presentHeaders = partitionRows[0].Keys.ToHashSet(StringComparer.Ordinal);
                var partitionGroupBy = groupBy.Where(c => presentHeaders.Contains(c)).ToList();
                // ItemKind is appended to the group columns when it is not already one of them.
                if (!partitionGroupBy.Contains("ItemKind", StringComparer.Ordinal))
                    partitionGroupBy = partitionGroupBy.Concat(new[] { "ItemKind" }).ToList();
                // Each partition is grouped with ConnectionMemberNumber as its key column, and the
                // grouped partitions are concatenated in the order their ItemKind first appears.
                grouped.AddRange(GroupScheduleRows(partitionRows, partitionGroupBy, "ConnectionMemberNumber", 50));
            }
            return grouped;
        }        
    }
}
