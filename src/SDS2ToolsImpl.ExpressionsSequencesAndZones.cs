using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Setup;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using ModelContextProtocol.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Python;

namespace sds2_mcp;

#region Tools

internal sealed partial class SDS2ToolsImpl
{
    // ---------------------------------------------------------------
    // Expression parsing helpers shared by schedule-column validation,
    // schedule-column evaluation and expression lookups.
    // ---------------------------------------------------------------

    /// <summary>Tracks current paren depth + quote state to split on the
    /// outermost dots only, so nested method calls with arguments containing
    /// dots survive intact.</summary>
    private static List<string> SplitExpressionPieces(string expression)
    {
        List<string> pieces = [];
        StringBuilder current = new();
        int depth = 0;
        bool inQuote = false;
        char quoteChar = '"';
        foreach (char ch in expression)
        {
            if (inQuote)
            {
                current.Append(ch);
                // Any matching quote character ends the quoted run, so a backslash-escaped quote
                // still closes it; dots and parens inside quotes never change depth or split.
                if (ch == quoteChar) inQuote = false;
                continue;
            }
            switch (ch)
            {
                case '"' or '\'':
                    inQuote = true;
                    quoteChar = ch;
                    current.Append(ch);
                    break;
                case '(':
                    depth++;
                    current.Append(ch);
                    break;
                case ')':
                    // Depth is not clamped, so an unmatched ')' drives it negative and no later
                    // dot at the outer level will split.
                    depth--;
                    current.Append(ch);
                    break;
                // Only dots outside every paren split the path, so End(0).Foo gives two pieces and
                // a dot inside a call's argument stays in its piece. Example:
                // Member(12).CustomProperty("a.b").X gives Member(12), CustomProperty("a.b") and
                // X.
                case '.' when depth == 0:
                    pieces.Add(current.ToString());
                    current.Clear();
                    break;
                default:
                    current.Append(ch);
                    break;
            }
        }
        // A trailing dot leaves an empty builder and adds no piece, but a leading or doubled dot
        // adds an empty string piece, which later fails property lookup.
        if (current.Length > 0) pieces.Add(current.ToString());
        return pieces;
    }

    /// <summary>Maps a runtime owner onto the SDS2 setup CustomPropertyItemType that holds its schema.</summary>
    private static CustomPropertyItemType? CustomPropertyItemTypeFor(object? owner) => owner switch
    {
        Member => CustomPropertyItemType.Member,
        MemberBrief => CustomPropertyItemType.Member,
        Material => CustomPropertyItemType.Material,
        Bolt => CustomPropertyItemType.Bolt,
        Weld => CustomPropertyItemType.Weld,
        Hole => CustomPropertyItemType.Hole,
        GroupMember => CustomPropertyItemType.GroupMember,
        _ => null,
    };

    /// <summary>Validates a dotted column path against the supplied root type, walking the
    /// sample instance when one is given. Returns an error string or null on success.</summary>
    private static string? ValidateScheduleColumnSegments(Type rootType, object? sampleRoot, IReadOnlyList<string> segments)
    {
        Type currentType = rootType;
        object? currentValue = sampleRoot;

        // Starts at 1 because segments[0] is the root name, already resolved by the caller into
        // rootType.
        for (int i = 1; i < segments.Count; i++)
        {
            string segment = segments[i];

            // ---- Terminal CustomProperty(...) — must be last segment ----
            if (segment.StartsWith("CustomProperty(", StringComparison.Ordinal) && segment.EndsWith(")", StringComparison.Ordinal))
            {
                if (i != segments.Count - 1)
                    return $"[{segment}] must be the last segment in the path — custom properties resolve to a plain value.";
                // Without a sample instance the schema owner is unknown, so the name cannot be
                // checked and the column is accepted.
                if (currentValue == null) return null; // can't enumerate names without an instance
                List<string> available = GetAvailableCustomPropertyNames(currentValue);
                if (available.Count == 0) return $"[{currentValue.GetType().Name}] has no custom property schema defined.";
                // The argument is trimmed of whitespace, then double quotes, then single quotes,
                // so CustomProperty("Grade") and CustomProperty('Grade') both look up Grade; a
                // quoted name with inner padding keeps that padding.
                string inner = segment[("CustomProperty(".Length)..^1].Trim().Trim('"').Trim('\'');
                if (!available.Contains(inner)) return $"Custom property '{inner}' not found on [{currentValue.GetType().Name}]. "
                    + $"Available custom properties: {string.Join(", ", available)}";
                return null; // terminal accepted regardless of resolved type
            }

            // ---- Terminal PythonProperty(...) — must be last segment ----
            if (segment.StartsWith("PythonProperty(", StringComparison.Ordinal) && segment.EndsWith(")", StringComparison.Ordinal))
            {
                if (i != segments.Count - 1)
                    return $"[{segment}] must be the last segment in the path.";
                // With no sample, currentValue is null and this rejects the segment, unlike
                // CustomProperty, which accepts when there is no instance.
                if (currentValue is not DynamicPython)
                    return $"[{segment}] is only valid on a PythonObject (current is [{currentValue?.GetType().Name ?? currentType.Name}]).";
                return null; // can't pre-enumerate attribute names; accept and let eval resolve
            }

            // ---- End(...) selector — walks to that member end, as evaluation does ----
            if (segment.StartsWith("End(", StringComparison.Ordinal) && segment.EndsWith(")", StringComparison.Ordinal))
            {
                currentType = typeof(DesignData.SDS2.Model.MemberEnd);
                currentValue = currentValue is null ? null : ResolveMemberEnd(currentValue, segment["End(".Length..^1]);
                continue;
            }

            // ---- Property segment via reflection ----
            Type runtimeType = currentValue?.GetType() ?? currentType;
            // Takes the first match by name, which can differ from the most-derived choice that
            // RetrieveObjectFromExpression makes for shadowed properties.
            PropertyInfo? prop = runtimeType.GetProperties().Where(p => p.Name == segment && p.GetMethod != null).FirstOrDefault();
            if (prop == null)
            {
                List<string> available = runtimeType.GetProperties()
                    .Where(p => p.GetMethod?.IsPublic == true)
                    .Select(p => p.Name)
                    .OrderBy(n => n)
                    .ToList();
                return $"[{segment}] not found on [{runtimeType.Name}]. "
                    + $"Available: {string.Join(", ", available)}";
            }

            currentType = prop.PropertyType;
            // Once a property value is null, the rest of the walk checks against declared types
            // only, and CustomProperty segments after that point are accepted unchecked.
            currentValue = currentValue is null ? null : prop.GetValue(currentValue);
        }

        return null;
    }

    /// <summary>Lists the custom property names defined for the runtime owner's schema, or an empty list.</summary>
    private static List<string> GetAvailableCustomPropertyNames(object owner)
    {
        CustomPropertyItemType? itemType = CustomPropertyItemTypeFor(owner);
        if (itemType == null) return [];
        // The schema is per item type, not per instance, so every owner of the same kind lists the
        // same names.
        CustomPropertySchema schema = DesignData.SDS2.Setup.CustomPropertySchema.Get(itemType.Value);
        List<string> names = new();
        for (int i = 0; i < schema.Count; i++) names.Add(schema[i].Name);
        return names;
    }

    /// <summary>Resolves a single custom property by name for the given owner.</summary>
    private static object? ResolveCustomProperty(object owner, string propName)
    {
        // An empty name gives null, which the expression walk turns into a null result rather than
        // an error.
        if (string.IsNullOrWhiteSpace(propName)) return null;
        // owner is expected to expose a CustomPropertyMapHandle property.
        PropertyInfo? handleProp = owner.GetType().GetProperty("CustomPropertyMapHandle");
        CustomPropertyMapHandle? handle = handleProp?.GetValue(owner) as CustomPropertyMapHandle;
        if (handle == null) return null;
        CustomPropertyMap map = DesignData.SDS2.Model.CustomPropertyMap.Get(handle);
        if (map == null) return null;

        // Type lookup comes first so an unknown name raises an error listing valid names instead
        // of reading as unset.
        CustomPropertyValueType vt = map.GetPropertyType(propName);
        if (vt == CustomPropertyValueType.NotFound)
        {
            List<string> available = GetAvailableCustomPropertyNames(owner);
            throw new McpProtocolException(
                $"Custom property '{propName}' not found. Available custom properties: " +
                (available.Count > 0 ? string.Join(", ", available) : "(none defined)"));
        }

        switch (vt)
        {
            case CustomPropertyValueType.String:
                string sVal = string.Empty;
                // A property that exists in the schema but has no stored value returns the text
                // "(not set)", so cell values can be a string whatever the declared type.
                return map.Get(propName, ref sVal) ? sVal : "(not set)";
            case CustomPropertyValueType.Double:
            case CustomPropertyValueType.Measurement:
                double dVal = 0;
                return map.Get(propName, ref dVal) ? dVal : "(not set)";
            case CustomPropertyValueType.Boolean:
                bool bVal = false;
                return map.Get(propName, ref bVal) ? bVal : "(not set)";
            case CustomPropertyValueType.DateTime:
                DateTime? dtVal = null;
                // DateTime is read through a nullable, so both a failed read and a null value come
                // out as "(not set)".
                return map.Get(propName, ref dtVal) && dtVal.HasValue ? dtVal.Value : "(not set)";
            default:
                return "(not set)";
        }
    }

    /// <summary>Resolves a Python-defined attribute on a DynamicPython instance.</summary>
    private static object? ResolvePythonProperty(object owner, string propName)
    {
        if (string.IsNullOrWhiteSpace(propName)) return null;
        if (owner is not DynamicPython dp)
            throw new McpProtocolException($"PythonProperty is only valid on a PythonObject (got [{owner?.GetType().Name ?? "null"}]).");
        return dp.GetPythonAttribute(propName);
    }

    /// <summary>Resolves a single MemberEnd selector on a Member instance — Member.End(Left|Right|Bottom|Top|0|1).</summary>
    private static object? ResolveMemberEnd(object owner, string arg)
    {
        if (owner is not Member mem)
            throw new McpProtocolException($"End(...) is only valid on a Member (current is [{owner?.GetType().Name ?? "null"}]).");
        arg = arg.Trim().Trim('"').Trim('\'');
        if (string.IsNullOrEmpty(arg))
            throw new McpProtocolException("End() requires an argument — specify which end, e.g. .End(Left) or .End(0).");

        // Accept the symbolic end names plus the explicit numeric index.
        int idx;
        // Enum names are tried first; a numeric string is also accepted by Enum.TryParse, and any
        // name whose value is above 1 is rejected by the range check below.
        if (Enum.TryParse<MemberEnd>(arg, ignoreCase: true, out MemberEnd parsed))
            idx = (int)parsed;
        else if (!int.TryParse(arg, out idx))
            throw new McpProtocolException($"End(...) argument '{arg}' is not a recognized end — use Left, Right, Bottom, Top, 0, or 1.");

        // Only indices 0 and 1 are allowed, so Bottom and Top are accepted only if they map to 0
        // or 1.
        if (idx < 0 || idx > 1)
            throw new McpProtocolException($"End(...) argument '{arg}' is not a recognized end — use Left, Right, Bottom, Top, 0, or 1.");

        MemberEndList ends = mem.Ends;
        // A member with fewer ends than the index yields null, not an error.
        if (idx >= ends.Count) return null;
        return ends[idx];
    }

    private object? RetrieveObjectFromExpression(string expression) => RetrieveObjectFromExpression(expression, out _);

    /// <summary>Walks a dotted path from a top-level object, reading each
    /// property by name and resolving CustomProperty(...), PythonProperty(...)
    /// and End(...) segments. When <paramref name="terminalPropertyType"/>
    /// is set, it holds the CLR type of the last property read.</summary>
    private object? RetrieveObjectFromExpression(string expression, out Type? terminalPropertyType)
    {
        terminalPropertyType = null;
        List<string> pieces = SplitExpressionPieces(expression);
        if (pieces.Count == 0) return null;

        // The first piece is resolved on its own, so it may carry a call such as Member(12) that
        // later pieces cannot.
        object? current = RetrieveToplevelObject(pieces[0]);
        if (current == null) return null;

        for (int i = 1; i < pieces.Count; i++)
        {
            string piece = pieces[i];

            // CustomProperty / PythonProperty / End are parameterized — handle before the normal parenless lookup.
            int parenIdx = piece.IndexOf('(');
            if (parenIdx >= 0)
            {
                // LastIndexOf pairs the first '(' with the final ')', so nested calls inside the
                // argument are kept whole; with no closing paren the argument is empty.
                int closeIdx = piece.LastIndexOf(')');
                string callName = piece.Substring(0, parenIdx);
                string argText = closeIdx > parenIdx ? piece[(parenIdx + 1)..closeIdx] : string.Empty;
                if (string.Equals(callName, "CustomProperty", StringComparison.Ordinal))
                {
                    string propName = argText.Trim().Trim('"').Trim('\'');
                    current = ResolveCustomProperty(current, propName);
                    if (current == null) return null;
                    continue;
                }
                if (string.Equals(callName, "PythonProperty", StringComparison.Ordinal))
                {
                    string propName = argText.Trim().Trim('"').Trim('\'');
                    current = ResolvePythonProperty(current, propName);
                    if (current == null) return null;
                    continue;
                }
                if (string.Equals(callName, "End", StringComparison.Ordinal))
                {
                    current = ResolveMemberEnd(current, argText);
                    if (current == null) return null;
                    continue;
                }
                // Any other call with parentheses ends the walk with null rather than an error.
                return null; // unknown method-call with args
            }

            // Bare `.CustomProperty` / `.End` / `.PythonProperty` without parens — give a clear instruction.
            if (string.Equals(piece, "CustomProperty", StringComparison.Ordinal))
            {
                throw new McpProtocolException(
                    $"CustomProperty requires a property name argument, e.g. .CustomProperty(\"Name\"). " +
                    $"Use IntrospectExpressionListMembers on the owner expression followed by '.CustomProperty' (no parens) to list available names.");
            }
            if (string.Equals(piece, "End", StringComparison.Ordinal))
            {
                throw new McpProtocolException(
                    $"End requires an end argument, e.g. .End(Left) or .End(0). Use Left, Right, Bottom, Top, 0, or 1.");
            }
            if (string.Equals(piece, "PythonProperty", StringComparison.Ordinal))
            {
                throw new McpProtocolException(
                    $"PythonProperty requires an attribute name argument, e.g. .PythonProperty(\"walkside\"). " +
                    $"Use IntrospectExpressionListMembers on '<expr>.PythonObject' to list available attribute names.");
            }

            // Parenless property invocation. Pick the most-derived declaration when
            // multiple types in the hierarchy expose the same public getter (e.g.
            // Member.MemberType shadowing MemberBrief.MemberType).
            PropertyInfo? property = current.GetType().GetProperties()
                .Where(p => p.Name == piece && p.GetMethod != null)
                .OrderByDescending(p => current.GetType().IsSubclassOf(p.DeclaringType!) ? 0 : 1)
                .FirstOrDefault();
            if (property == null)
            {
                // Reset so a caller never sees the type of an earlier segment after a failed
                // lookup.
                terminalPropertyType = null;
                return null;
            }
            terminalPropertyType = property.PropertyType;
            current = property.GetValue(current);
            // A null step stops the walk; terminalPropertyType still holds the declared type of
            // the property that returned null.
            if (current == null) return null;
        }

        return current;
    }

    // ---------------------------------------------------------------
    // Member-collection helpers.
    // ---------------------------------------------------------------

    /// <summary>
    /// Walks every member brief in the job and returns ids whose Sequence.Name
    /// matches. Caller is responsible for sequence-name validation upstream.
    /// </summary>
    private static List<int> CollectMembersBySequence(string sequence)
    {
        List<int> ids = [];
        // Needs a job loaded and, for fresh briefs, a transaction that has refreshed MemberBrief;
        // both callers set these up before calling.
        foreach (MemberHandle h in currentJob!.Members)
        {
            MemberBrief? brief = MemberBrief.Get(h);
            if (brief == null) continue;
            // Ordinal match, so sequence names are case-sensitive; members with no sequence never
            // match.
            if (!string.Equals(brief.Sequence?.Name, sequence, StringComparison.Ordinal)) continue;
            ids.Add(h.Index);
        }
        return ids;
    }

    /// <summary>
    /// Reads a stored member number list from storedResources.
    /// Returns an empty list if no resource name is given; throws if the
    /// resource doesn't exist or isn't a member number list.
    /// </summary>
    private static List<int> GetMemberListFromResource(string? memberNumbersResource)
    {
        List<int> memberList = [];

        if (string.IsNullOrWhiteSpace(memberNumbersResource)) return memberList;

        if (!storedResources.TryGetValue(memberNumbersResource, out StoredResource? resource))
        {
            throw new McpProtocolException($"Resource '{memberNumbersResource}' not found.");
        }

        if (!string.Equals(resource.Kind, "member-id-list", StringComparison.Ordinal))
        {
            throw new McpProtocolException($"Resource kind must be 'member-id-list' but was '{resource.Kind}'.");
        }

        // The payload coming out of resource storage can be one of several shapes:
        //   - List<int>
        //   - JsonElement          (an array of numbers)
        //   - IList                (boxed int or long items)
        // Handle all three so callers don't have to care.
        if (resource.Payload is List<int> direct)
        {
            // The stored list is returned itself, not a copy, so a caller that changes it changes
            // the stored resource.
            memberList = direct;
        }
        else if (resource.Payload is JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in el.EnumerateArray())
                {
                    // Items that are not numbers, or do not fit in an int, are dropped silently
                    // rather than failing the call.
                    if (item.TryGetInt32(out int n)) memberList.Add(n);
                }
            }
        }
        else if (resource.Payload is IList boxed)
        {
            foreach (object? item in boxed)
            {
                if (item is int n) memberList.Add(n);
                else if (item is long ln) memberList.Add((int)ln);
            }
        }
        else
        {
            throw new McpProtocolException(
                $"Resource payload for '{memberNumbersResource}' is not a member number list. " +
                $"Got type: {resource.Payload?.GetType().Name ?? "null"}");
        }

        return memberList;
    }

    /// <summary>
    /// Returns all member ids in the currently loaded job whose Sequence.Name
    /// matches. The full list is stored as a resource; `previewCount` limits
    /// the sample returned alongside the count.
    /// </summary>
    public static async Task<MemberIdResource> GetMemberIdsBySequence(string sequence, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using (ReadOnlyTransaction transaction = new(currentJob, false))
            {
                // Refreshing MemberBrief before the walk means briefs reflect the current job
                // state within this transaction.
                transaction.RefreshTable(Table.MemberBrief);
                // Validate the sequence against the job's named sequences before walking
                // the members — caller gets a clear error listing valid options instead of
                // an empty array on a typo.
                DesignData.SDS2.Setup.Job root = DesignData.SDS2.Setup.Job.Get();
                List<string> validSequences = [];
                for (int i = 0; i < root.Sequences.Count; i++) validSequences.Add(root.Sequences[i].Name);
                bool found = validSequences.Any(n => string.Equals(n, sequence, StringComparison.Ordinal));
                if (!found)
                {
                    throw new McpProtocolException(
                        $"Sequence {sequence} not found. Valid sequences: {string.Join(", ", validSequences)}");
                }

                List<int> memberList = CollectMembersBySequence(sequence);
                string resourceId = StoreResource(
                    "member-id-list",
                    memberList,
                    memberList.Count,
                    new Dictionary<string, object?> { ["Sequence"] = sequence });
                // A negative previewCount gives an empty sample, not an error; the stored resource
                // always holds the full list.
                int safePreviewCount = Math.Max(previewCount, 0);
                List<int> sample = [.. memberList.Take(safePreviewCount)];
                return new MemberIdResource(memberList.Count, sample, resourceId);
            }
        });
    }

    /// <summary>
    /// Returns all member ids in the currently loaded job that belong to any
    /// sequence of the supplied zone. Same `previewCount` handling as
    /// <see cref="GetMemberIdsBySequence"/>.
    /// </summary>
    public static async Task<MemberIdResource> GetMemberIdsByZone(string zone, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            List<int> memberList = [];
            RequireCurrentJob();

            // Resolve zone -> its sequences via the job setup object.
            DesignData.SDS2.Setup.Job root = DesignData.SDS2.Setup.Job.Get();
            JobZone? zoneObj = null;
            for (int i = 0; i < root.Zones.Count; i++)
            {
                if (string.Equals(root.Zones[i].Name, zone, StringComparison.Ordinal))
                {
                    zoneObj = root.Zones[i];
                    break;
                }
            }
            // Zone names are matched case-sensitively and validated before any transaction is
            // opened.
            if (zoneObj == null)
            {
                List<string> validZones = [];
                for (int i = 0; i < root.Zones.Count; i++) validZones.Add(root.Zones[i].Name);
                throw new McpProtocolException(
                    $"Zone {zone} not found. Valid zones: {string.Join(", ", validZones)}");
            }

            using (ReadOnlyTransaction transaction = new(currentJob, false))
            {
                transaction.RefreshTable(Table.MemberBrief);

                // Collect ids from every sequence the zone contains, deduped.
                HashSet<int> seen = [];
                for (int i = 0; i < zoneObj.Sequences.Count; i++)
                {
                    string seqName = zoneObj.Sequences[i].Name;
                    foreach (int id in CollectMembersBySequence(seqName))
                    {
                        // A member reachable through two sequences of the zone is listed once,
                        // keeping first-seen order.
                        if (seen.Add(id)) memberList.Add(id);
                    }
                }
            }

            string resourceId = StoreResource(
                "member-id-list",
                memberList,
                memberList.Count,
                new Dictionary<string, object?> { ["Zone"] = zone });
            int safePreviewCount = Math.Max(previewCount, 0);
            List<int> sample = [.. memberList.Take(safePreviewCount)];
            return new MemberIdResource(memberList.Count, sample, resourceId);
        });
    }

    /// <summary>
    /// Lists every Sequence.Name defined on the currently loaded job's Job
    /// setup object — i.e. the values you can pass to
    /// <see cref="GetMemberIdsBySequence"/>.
    /// </summary>
    public static async Task<List<string>> GetSequences()
    {
        return await EnqueueOnMainThread(() =>
        {
            List<string> names = [];
            RequireCurrentJob();
            DesignData.SDS2.Setup.Job root = DesignData.SDS2.Setup.Job.Get();
            for (int i = 0; i < root.Sequences.Count; i++) names.Add(root.Sequences[i].Name);
            return names;
        });
    }

    /// <summary>
    /// Lists every Zone defined on the currently loaded job's Job setup
    /// object along with its member sequences — i.e. the values
    /// <see cref="GetMemberIdsByZone"/> accepts as input.
    /// </summary>
    public static async Task<List<ZoneSummary>> GetZones()
    {
        return await EnqueueOnMainThread(() =>
        {
            List<ZoneSummary> zones = [];
            RequireCurrentJob();
            DesignData.SDS2.Setup.Job root = DesignData.SDS2.Setup.Job.Get();
            for (int i = 0; i < root.Zones.Count; i++)
            {
                JobZone z = root.Zones[i];
                List<string> seqNames = [];
                for (int j = 0; j < z.Sequences.Count; j++) seqNames.Add(z.Sequences[j].Name);
                zones.Add(new ZoneSummary(z.Name, seqNames));
            }
            return zones;
        });
    }

    /// <summary>
    /// Reports every distinct MemberType present across the loaded job's members,
    /// paired with its MemberTypeDescription. Walks every member via the standard
    /// <see cref="ReadOnlyTransaction"/> + <see cref="MemberBrief"/> /
    /// <see cref="Member"/> pattern.
    /// </summary>
    public static async Task<List<MemberTypeInfo>> GetMemberTypesInJob()
    {
        return await EnqueueOnMainThread(() =>
        {
            // The set sorts ordinally by type, then description, so output order is stable and
            // each pair appears once; one type with two descriptions gives two entries.
            SortedSet<(string Type, string Description)> uniquePairs =
                new(Comparer<(string Type, string Description)>.Create((a, b) =>
                {
                    int c = StringComparer.Ordinal.Compare(a.Type, b.Type);
                    return c != 0 ? c : StringComparer.Ordinal.Compare(a.Description, b.Description);
                }));

            RequireCurrentJob();

            using (ReadOnlyTransaction transaction = new(currentJob, false))
            {
                transaction.RefreshTable(Table.MemberBrief);

                foreach (MemberHandle memHandle in currentJob!.Members)
                {
                    MemberBrief? brf = MemberBrief.Get(memHandle);
                    if (brf == null) continue;

                    string typeName = brf.MemberType?.Name ?? string.Empty;
                    // Members with no type name are left out.
                    if (string.IsNullOrEmpty(typeName)) continue;

                    // Member.Get loads the full member only for members that passed the brief
                    // checks, since the description lives on Member.
                    Member? mem = Member.Get(memHandle);
                    if (mem == null) continue;

                    string desc = mem.MemberTypeDescription ?? string.Empty;
                    uniquePairs.Add((typeName, desc));
                }
            }

            List<MemberTypeInfo> result = [.. uniquePairs.Select(pair => new MemberTypeInfo(pair.Type, pair.Description))];
            return result;
        });
    }

    // ---------------------------------------------------------------
    // Schedule column validation
    // ---------------------------------------------------------------

    /// <summary>
    /// Validates a member schedule column so callers fail loudly on a typo'd
    /// column name instead of embedding "error" strings into CSV cells.
    /// Supports two path shapes:
    ///
    ///   Member.&lt;dotted property path&gt; or MemberBrief.&lt;dotted property path&gt;
    ///   &lt;ShorthandToolName&gt;()                 (e.g. "GetMemberWeight()")
    /// </summary>
    private static string? ValidateMemberScheduleColumn(string column, object? sampleRoot = null)
    {
        string trimmed = column.Trim();

        // -- tool-call shorthand: keep a small allowlist --
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            string toolName = trimmed[..^2];
            // This allowlist must match the cases in EvalScheduleColumn, or a column validates
            // here but evaluates to an unsupported marker.
            return toolName switch
            {
                "GetMemberWeight" or "GetMemberWeights" or "GetMemberType" => null,
                _ => $"Unknown tool shorthand [{trimmed}]. Supported: GetMemberWeight(), GetMemberType()",
            };
        }

        // -- full dotted path: MemberBrief.Foo.Bar — or Member.Foo.Bar --
        string expression = trimmed;

        // Normalize a leading type qualifier if the caller supplied one.
        foreach (string prefix in _namespaceStripPrefixes)
        {
            if (expression.StartsWith(prefix, StringComparison.Ordinal))
            {
                expression = expression[prefix.Length..];
                break;
            }
        }

        List<string> segments = SplitExpressionPieces(expression);
        // A bare root such as "Member" throws here, while evaluation of the same text returns an
        // error string in the cell.
        if (segments.Count < 2)
            throw new McpProtocolException($"Needs at least RootType.Property (e.g. [Member.Piecemark])");

        string root = segments[0];
        Type rootType = root switch
        {
            "Member" => typeof(Member),
            "MemberBrief" => typeof(MemberBrief),
            _ => throw new McpProtocolException($"[{root}] is not a supported root type. Use [Member] or [MemberBrief]"),
        };

        return ValidateScheduleColumnSegments(rootType, sampleRoot, segments);
    }

    // ---------------------------------------------------------------
    // Schedule column evaluation
    // ---------------------------------------------------------------

    /// <summary>
    /// Evaluates a single schedule column for one member, returning the column
    /// key (e.g. "Name" or "SectionArea") and the cell value.
    /// </summary>
    private (string ColKey, object? ColVal) EvalScheduleColumn(int memberNum, string column)
    {
        string trimmed = column.Trim();

        // ---- Tool-call shorthand: "GetMemberWeight()" / "GetMemberType()" ----
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            string toolName = trimmed[..^2];
            try
            {
                switch (toolName)
                {
                    case "GetMemberWeight" or "GetMemberWeights":
                    {
                        Member? memObj = Member.Get(new MemberHandle(memberNum));
                        if (memObj == null) return ("Weight", null);
                        // Weight is the sum over the member's material, rounded to three places;
                        // for example 12.3456 plus 1.0001 gives 13.346.
                        double total = memObj.GetMaterial().Sum(m => m.Weight);
                        return ("Weight", Math.Round(total, 3));
                    }
                    case "GetMemberType":
                    {
                        MemberBrief? brf = MemberBrief.Get(new MemberHandle(memberNum));
                        return ("MemberType", brf?.MemberType?.ToString());
                    }
                    default:
                        return (toolName, $"[unsupported tool call: {toolName}]");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the shorthand is rethrown as a protocol error so the whole
                // request fails, instead of leaving a value in the cell.
                throw new McpProtocolException($"Error calling tool '{toolName}': {ex.Message}", ex);
            }
        }

        // ---- Dotted property path: MemberBrief.Foo.Bar ----
        string expression = trimmed;

        // Normalize a leading type qualifier if the caller supplied one.
        foreach (string prefix in _namespaceStripPrefixes)
        {
            if (expression.StartsWith(prefix, StringComparison.Ordinal))
            {
                expression = expression[prefix.Length..];
                break;
            }
        }

        // Split "MemberBrief.X.Y.Z" into root="MemberBrief", path="X.Y.Z".
        List<string> segments = SplitExpressionPieces(expression);
        if (segments.Count < 2)
            return (expression, "[path needs at least RootType.Property]");

        string rootSeg = segments[0];
        if (rootSeg != "Member" && rootSeg != "MemberBrief")
            return (expression, "[only Member.* and MemberBrief.* paths supported]");

        // Column key = the full dotted path after the root segment.
        string colKey = string.Join(".", segments.Skip(1));

        // Bind the member number into the root the caller wrote,
        // e.g. "Member.X.Y" becomes "Member(12).X.Y".
        string boundExpression = string.Concat(
            rootSeg, "(", memberNum.ToString(), ").", string.Join(".", segments.Skip(1)));

        return EvalScheduleColumnValue(colKey, boundExpression);
    }

    #endregion
}
