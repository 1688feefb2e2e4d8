/*
 * Member queries, member-id-list resources and selection requests for the current job. Each public
 * tool runs its body through EnqueueOnMainThread and, where it reads the model, first opens a
 * ReadOnlyTransaction and refreshes the tables it needs. Large results go into storedResources
 * through StoreResource under a kind such as "member-id-list"; the caller gets back a count, a
 * short preview and a URI. Later calls read those URIs back through GetMemberListFromResource or
 * GetHandleListFromResource. The selection tools turn a stored handle list into a JSON array and
 * send it with SDS2Connection.SendRequestAsync, then parse the "selected" and "invalid" arrays
 * from the reply.
 */
using DesignData.SDS2.Database;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Text.Json;
using System.Text.Json.Nodes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DesignData.SDS2.Python;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    /// <summary>
    /// Builds one row per member: a MemberNumber cell plus one cell for each requested column. All
    /// columns are checked against a single sample member before any row is built, so a bad column
    /// fails the whole call without producing partial output.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetMemberSchedule(
        string memberNumbersResource,
        IReadOnlyList<string> columns)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            using var readTransaction = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
            readTransaction.RefreshTable(Table.Member);
            var memberNumbers = GetMemberListFromResource(memberNumbersResource);
            // The sample is the first requested member, or else the first member in the job. In an
            // empty job FirstOrDefault yields 0, the check below treats 0 as "no sample", and
            // sampleMember stays null.
            var sampleMemberNumber = memberNumbers.Count > 0
                ? memberNumbers[0]
                : currentJob!.Members.Select(h => h.Index).FirstOrDefault();
            var sampleMember = sampleMemberNumber > 0
                ? Member.Get(new MemberHandle(sampleMemberNumber))
                : null;

            // A null error means the column is valid. If columns is ["A","B"] and only B fails,
            // the exception text is "B: " followed by B's error. Only the first failing column is
            // reported.
            var invalidColumns = columns
                .Select(col => (col, error: ValidateMemberScheduleColumn(col, sampleMember)))
                .Where(x => x.error != null)
                .ToList();
            if (invalidColumns.Count > 0)
                throw new McpProtocolException($"{invalidColumns[0].col}: {invalidColumns[0].error}");

            // An empty or blank URI means every member in the job; an empty resource, no rows.
            var rowMemberNumbers = !string.IsNullOrWhiteSpace(memberNumbersResource)
                ? memberNumbers
                : currentJob!.Members.Select(h => h.Index);

            var rows = new List<Dictionary<string, object?>>();
            foreach (var num in rowMemberNumbers)
            {
                // MemberNumber is set first. A column whose evaluated key is also "MemberNumber"
                // replaces it through the indexer.
                var row = new Dictionary<string, object?> { ["MemberNumber"] = num };
                foreach (var col in columns)
                {
                    // The cell is named by the key that EvalScheduleColumn returns, not by the
                    // requested column text.
                    var (key, val) = Instance!.EvalScheduleColumn(num, col);
                    row[key] = val;
                }
                rows.Add(row);
            }
            return rows;
        });
    }

    /// <summary>
    /// Counts members by their (type name, type description) pair. The ordinal comparer sorts by
    /// name and then by description, so ("Beam","") comes before ("Beam","Girder"), which comes
    /// before ("Column","").
    /// </summary>
    public static async Task<List<MemberCountEntry>> GetMemberCountByType(string memberNumbersResource)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var memberNumbers = GetMemberListFromResource(memberNumbersResource);
            var counts = new SortedDictionary<(string Name, string Description), int>(
                Comparer<(string, string)>.Create((a, b) =>
                {
                    var c = StringComparer.Ordinal.Compare(a.Item1, b.Item1);
                    return c != 0 ? c : StringComparer.Ordinal.Compare(a.Item2, b.Item2);
                }));

            using var readTransaction = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
            readTransaction.RefreshTable(Table.Member);
            var handles = !string.IsNullOrWhiteSpace(memberNumbersResource)
                ? memberNumbers.Select(n => new MemberHandle(n))
                : currentJob!.Members;
            foreach (var h in handles)
            {
                // A member with no brief, or whose type name is empty, is skipped and not counted
                // at all.
                var mem = MemberBrief.Get(h);
                if (mem == null) continue;
                var name = mem.MemberType?.Name ?? string.Empty;
                if(string.IsNullOrEmpty(name)) continue;
                
                Member? fullMember;
                // If the full member fails to load, only the description is lost. The member is
                // still counted, under an empty description.
                try { fullMember = Member.Get(h); }
                catch { fullMember = null; }
                var description = fullMember?.MemberTypeDescription ?? string.Empty;
                var key = (name, description);
                counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
            }

            return counts
                .Select(kvp => new MemberCountEntry(kvp.Key.Name, kvp.Key.Description, kvp.Value))
                .ToList();
        });
    }
    
    /// <summary>
    /// Returns the numbers of job members whose type name matches memberType exactly,
    /// case-sensitive and ordinal. A member that doesn't match by name is matched against its type
    /// description instead. The caller must hold a current job and an open read transaction.
    /// </summary>
    private static List<int> CollectMemberIdsByType(string memberType)
    {
        var memberNumbers = new List<int>();
        foreach (var h in currentJob!.Members)
        {
            var mem = MemberBrief.Get(h);
            if (mem == null) continue;
            // A null MemberType compares unequal, so that member falls through to the description
            // check.
            if (string.Equals(mem.MemberType?.Name, memberType, StringComparison.Ordinal))
            {
                memberNumbers.Add(h.Index);
                continue;
            }

            var fullMember = Member.Get(h);
            if (fullMember == null)
                continue;
            if (string.Equals(fullMember.MemberTypeDescription, memberType, StringComparison.Ordinal))
                memberNumbers.Add(h.Index);
        }
        return memberNumbers;
    }

    /// <summary>
    /// With no current job, an empty list is still stored and returned with Count 0 and a valid
    /// URI. The requested type is kept in the resource metadata.
    /// </summary>
    public static async Task<MemberIdResource> GetMemberIdsByType(string memberType, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            List<int> memberNumbers = new();
            if (currentJob != null)
            {
                using var rt = new ReadOnlyTransaction(currentJob, writeExceptions: false);
                rt.RefreshTable(Table.Member);
                memberNumbers = CollectMemberIdsByType(memberType);
            }

            var uri = StoreResource("member-id-list", memberNumbers, memberNumbers.Count, new Dictionary<string, object?>
            {
                ["MemberType"] = memberType
            });

            // A negative previewCount is clamped to 0. For example, -5 gives an empty preview, and
            // 3 with ten matches gives the first three in job order.
            var previewLimit = Math.Max(previewCount, 0);
            var preview = memberNumbers.Take(previewLimit).ToList();
            return new MemberIdResource(memberNumbers.Count, preview, uri);
        });
    }

    /// <summary>
    /// Collects the numbers of members whose loaded object is a PythonMember. A member that throws
    /// while loading is skipped.
    /// </summary>
    private static List<int> CollectCustomMemberIds()
    {
        var memberNumbers = new List<int>();
        foreach (var h in currentJob!.Members)
        {
            Member? member;
            try { member = Member.Get(h); }
            catch { continue; }
            if (member is PythonMember)
                memberNumbers.Add(h.Index);
        }
        return memberNumbers;
    }

    /// <summary>
    /// Same scan as CollectCustomMemberIds, but the test is HasPythonObject. Any member class that
    /// exposes the property qualifies, not only PythonMember.
    /// </summary>
    private static List<int> CollectPythonObjectMemberIds()
    {
        var memberNumbers = new List<int>();
        foreach (var h in currentJob!.Members)
        {
            Member? member;
            try { member = Member.Get(h); }
            catch { continue; }
            if (HasPythonObject(member))
                memberNumbers.Add(h.Index);
        }
        return memberNumbers;
    }

    /// <summary>
    /// Uses reflection to find a public instance property named PythonObject with a public getter.
    /// Returns true only when its value is a DynamicPython. A missing property, a null value or a
    /// getter that throws all give false.
    /// </summary>
    private static bool HasPythonObject(object? obj)
    {
        if (obj == null) return false;
        var prop = obj.GetType().GetProperty("PythonObject", BindingFlags.Public | BindingFlags.Instance);
        if (prop == null || prop.GetMethod?.IsPublic != true)
            return false;
        try
        {
            return prop.GetValue(obj) is DynamicPython;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the custom-member list with empty metadata. With no job it stores an empty list, the
    /// same way GetMemberIdsByType does.
    /// </summary>
    public static async Task<MemberIdResource> GetCustomMemberIds(int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            List<int> memberNumbers = new();
            if (currentJob != null)
            {
                using var rt = new ReadOnlyTransaction(currentJob, writeExceptions: false);
                rt.RefreshTable(Table.Member);
                memberNumbers = CollectCustomMemberIds();
            }

            var uri = StoreResource("member-id-list", memberNumbers, memberNumbers.Count, new Dictionary<string, object?>());
            var previewLimit = Math.Max(previewCount, 0);
            var preview = memberNumbers.Take(previewLimit).ToList();
            return new MemberIdResource(memberNumbers.Count, preview, uri);
        });
    }

    /// <summary>
    /// Same pattern as GetCustomMemberIds, using the PythonObject test.
    /// </summary>
    public static async Task<MemberIdResource> GetMemberIdsWithPythonObject(int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            List<int> memberNumbers = new();
            if (currentJob != null)
            {
                using var rt = new ReadOnlyTransaction(currentJob, writeExceptions: false);
                rt.RefreshTable(Table.Member);
                memberNumbers = CollectPythonObjectMemberIds();
            }

            var uri = StoreResource("member-id-list", memberNumbers, memberNumbers.Count, new Dictionary<string, object?>());
            var previewLimit = Math.Max(previewCount, 0);
            var preview = memberNumbers.Take(previewLimit).ToList();
            return new MemberIdResource(memberNumbers.Count, preview, uri);
        });
    }

    /// <summary>
    /// A brief that throws or is null is reported as "not found". Past that point a missing type
    /// name becomes "Unknown", and a full member that can't be loaded gives an empty description.
    /// </summary>
    public static async Task<MemberTypeInfo> GetMemberType(int memberNumber)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var handle = new MemberHandle(memberNumber);
            using var readTransaction = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
            readTransaction.RefreshTable(Table.Member);

            MemberBrief? member;
            try { member = MemberBrief.Get(handle); }
            catch { throw new McpProtocolException($"Member {memberNumber} not found."); }
            if (member == null) throw new McpProtocolException($"Member {memberNumber} not found.");

            var typeName = member.MemberType?.Name ?? "Unknown";
            Member? fullMember;
            try { fullMember = Member.Get(handle); }
            catch { fullMember = null; }
            var description = fullMember?.MemberTypeDescription ?? string.Empty;
            return new MemberTypeInfo(typeName, description);
        });
    }

    /// <summary>
    /// Refreshes both the member and group-member tables. Only the first group in AllGroups is
    /// described. The result is null when the member belongs to no group or that group fails to
    /// load.
    /// </summary>
    public static async Task<GroupMemberData> GetGroupMember(int memberNumber)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var handle = new MemberHandle(memberNumber);
            using var readTransaction = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
            readTransaction.RefreshTable(Table.Member);
            readTransaction.RefreshTable(Table.GroupMember);
            var member = Member.Get(handle) ?? throw new McpProtocolException("Could not find member from handle. Member number: " + memberNumber);
            var groupHandleList = member.AllGroups();
            if (groupHandleList.Count == 0)
            {
                return null;
            }
            var groupMember = GroupMember.Get(groupHandleList[0]);
            if (groupMember == null)
            {
                return null;
            }

            var submemberHandles = groupMember.GetSubmemberHandles();
            var submemberNumbers = new List<int>();
            foreach (var sh in submemberHandles)
            {

                submemberNumbers.Add(sh.Index);
            }

            return new GroupMemberData(
                Description: groupMember.Description,
                Guid: groupMember.Guid?.ToString(),
                IsGalvanized: groupMember.IsGalvanized,
                IsMainViewLockedToMainMember: groupMember.IsMainViewLockedToMainMember,
                IsMarkedForDetailing: groupMember.IsMarkedForDetailing,
                MainMemberNumber: groupMember.MainMemberHandle.Index,
                Piecemark: groupMember.Piecemark,
                PiecemarkMemberNumber: groupMember.PiecemarkMemberHandle.Index,
                ShouldMaterialMarksBeOnDetail: groupMember.ShouldMaterialMarksBeOnDetail,
                ShouldOrganizeBOMBySubmember: groupMember.ShouldOrganizeBOMBySubmember,
                ShouldSectionSizesBeOnDetail: groupMember.ShouldSectionSizesBeOnDetail,
                ShouldSubmemberMarksBeOnDetail: groupMember.ShouldSubmemberMarksBeOnDetail,
                SubmemberNumbers: submemberNumbers
            );
        });
    }

    /// <summary>
    /// Summarises every group member: its piecemark, main member number and submember count. Group
    /// members that fail to load are skipped. Only the GroupMember table is refreshed here.
    /// </summary>
    public static async Task<List<GroupMemberSummary>> ListGroupMembers()
    {
        return await EnqueueOnMainThread(() =>
        {
            var list = new List<GroupMemberSummary>();
            RequireCurrentJob();
            using var readTransaction = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
            readTransaction.RefreshTable(Table.GroupMember);
            var handles = currentJob!.GetGroupMemberHandles();
            foreach (var handle in handles)
            {
                var groupMember = GroupMember.Get(handle);
                if (groupMember == null)
                {
                    continue;
                }
                list.Add(new GroupMemberSummary(
                    groupMember.Piecemark,
                    groupMember.MainMemberHandle.Index,
                    groupMember.GetSubmemberHandles().Count));
            }
            return list;
        });
    }

    /// <summary>
    /// Reads storedResources directly rather than through GetMemberListFromResource. A blank URI is
    /// therefore "not found", not "all members", and the payload must be an in-memory
    /// List&lt;int&gt;.
    /// </summary>
    public static async Task<MemberWeightSummaryCompact> GetMemberWeights(string memberNumbersResource)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var items = new List<object?>();
            double total = 0.0;

            using var readTransaction = new ReadOnlyTransaction(currentJob!, writeExceptions: false);
            readTransaction.RefreshTable(Table.Member);

            if (!storedResources.TryGetValue(memberNumbersResource, out var stored))
            {
                throw new McpProtocolException($"Resource '{memberNumbersResource}' not found.");
            }
            if (!string.Equals(stored.Kind, "member-id-list", StringComparison.Ordinal))
            {
                throw new McpProtocolException("Resource kind must be 'member-id-list' but was '" + stored.Kind + "'.");
            }
            if (stored.Payload is not List<int> memberNumbers)
            {
                throw new McpProtocolException($"Resource payload for '{memberNumbersResource}' is not a member number list.");
            }

            foreach (var num in memberNumbers)
            {
                var handle = new MemberHandle(num);
                Member? member;
                // A single missing member aborts the whole call, so no partial total is returned.
                try { member = Member.Get(handle); }
                catch { throw new McpProtocolException($"Member {num} not found."); }
                if (member == null) throw new McpProtocolException($"Member {num} not found.");

                // A member's weight is the sum of its non-null materials' weights. For example,
                // materials of 120.5 and 80 give 200.5.
                double weight = 0.0;
                foreach (var mat in member.GetMaterial())
                {
                    if (mat != null)
                    {
                        weight += mat.Weight;
                    }
                }

                items.Add(new MemberWeightItem(num, weight));
                total += weight;
            }

            // The per-member items are stored as their own "member-weight-items" resource, with
            // the input URI kept in metadata. Only the total, the count and the new URI are
            // returned.
            var weightsUri = StoreResource("member-weight-items", items, items.Count, new Dictionary<string, object?>
            {
                ["InputResourceUri"] = memberNumbersResource
            });

            return new MemberWeightSummaryCompact(total, items.Count, weightsUri);
        });
    }

    /// <summary>
    /// Stores the caller's list as given: numbers are not checked against the job, duplicates are
    /// kept, and no current job is needed.
    /// </summary>
    public static async Task<MemberIdResource> StoreMemberIds(IReadOnlyList<int> memberNumbers, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            var uri = StoreResource("member-id-list", memberNumbers, memberNumbers.Count, new Dictionary<string, object?>());
            var previewLimit = Math.Max(previewCount, 0);
            var preview = memberNumbers.Take(previewLimit).ToList();
            return new MemberIdResource(memberNumbers.Count, preview, uri);
        });
    }

    /// <summary>
    /// Shared path for every selection tool. An empty handle list throws emptyMessage before
    /// anything is sent. Each handle is serialised with toJson into an array under arrayFieldName.
    /// Both reply arrays are parsed with the same tryParseWireItem, so the wire shape is symmetric.
    /// </summary>
    private static async Task<TResult> SelectHandlesCore<THandle, TResult>(
        List<THandle> handles,
        string emptyMessage,
        string requestType,
        string arrayFieldName,
        ToJsonHandle<THandle> toJson,
        TryParseHandle<THandle> tryParseWireItem,
        Func<List<THandle>, List<THandle>, TResult> makeResult)
    {
        if (handles.Count == 0)
            throw new McpProtocolException(emptyMessage);

        var handlesArray = new JsonArray();
        foreach (var handle in handles)
            handlesArray.Add(toJson(handle));

        var fields = new JsonObject
        {
            [arrayFieldName] = handlesArray
        };

        var reply = await SDS2Connection.SendRequestAsync(requestType, fields);
        // Entries that fail to parse are dropped, and an absent array yields an empty list rather
        // than an error.
        var selected = ReadHandleArray(reply, "selected", tryParseWireItem);
        var invalid = ReadHandleArray(reply, "invalid", tryParseWireItem);
        return makeResult(selected, invalid);
    }

    /// <summary>
    /// Member numbers go over the wire as bare JSON integers and are read back with TryGetInt32.
    /// </summary>
    private async Task<SelectMembersResult> SelectMembersCore(string memberNumbersResource)
    {
        var memberNumbers = GetMemberListFromResource(memberNumbersResource);
        return await SelectHandlesCore(
            memberNumbers,
            $"Resource '{memberNumbersResource}' contained no member numbers. Use StoreMemberIds or a GetMemberIdsBy* tool to create a member-id-list resource first.",
            "SelectMembers",
            "members",
            memberNumber => JsonValue.Create(memberNumber),
            (JsonElement item, out int memberNumber) => item.TryGetInt32(out memberNumber),
            (selected, invalid) => new SelectMembersResult(selected, invalid));
    }

    /// <summary>
    /// Each material is sent as {"member": n, "index": i}, which TryParseMaterialWireHandle reads
    /// back.
    /// </summary>
    private async Task<SelectMaterialsResult> SelectMaterialsCore(string materialHandlesResource)
    {
        var materialHandles = GetMaterialHandleListFromResource(materialHandlesResource);
        return await SelectHandlesCore(
            materialHandles,
            $"Resource '{materialHandlesResource}' contained no material handles. Use StoreMaterialHandles or GetMaterialHandlesFromMembers to create a material-handle-list resource first.",
            "SelectMaterials",
            "materials",
            handle => new JsonObject
            {
                ["member"] = handle.MemberNumber,
                ["index"] = handle.MaterialIndex
            },
            TryParseMaterialWireHandle,
            (selected, invalid) => new SelectMaterialsResult(selected, invalid));
    }

    /// <summary>
    /// Both properties must be present and fit an Int32; otherwise the method returns false with
    /// handle null. {"member":12,"index":3} gives MaterialHandle(12,3), and {"member":12} gives
    /// false.
    /// </summary>
    private static bool TryParseMaterialWireHandle(JsonElement item, out MaterialHandle? handle)
    {
        handle = null;
        if (item.TryGetProperty("member", out var memberProp) && memberProp.TryGetInt32(out var memberNumber)
            && item.TryGetProperty("index", out var idxProp) && idxProp.TryGetInt32(out var materialIndex))
        {
            handle = new MaterialHandle(memberNumber, materialIndex);
            return true;
        }
        return false;
    }

    private async Task<SelectBoltsResult> SelectBoltsCore(string boltHandlesResource)
    {
        var boltHandles = GetBoltHandleListFromResource(boltHandlesResource);
        return await SelectHandlesCore(
            boltHandles,
            $"Resource '{boltHandlesResource}' contained no bolt handles. Use StoreBoltHandles or GetBoltHandlesFromMembers to create a bolt-handle-list resource first.",
            "SelectBolts",
            "bolts",
            handle => new JsonObject
            {
                ["member"] = handle.MemberNumber,
                ["index"] = handle.BoltIndex
            },
            TryParseBoltWireHandle,
            (selected, invalid) => new SelectBoltsResult(selected, invalid));
    }

    /// <summary>
    /// Bolt counterpart of TryParseMaterialWireHandle, producing BoltHandle(member, index).
    /// </summary>
    private static bool TryParseBoltWireHandle(JsonElement item, out BoltHandle? handle)
    {
        handle = null;
        if (item.TryGetProperty("member", out var memberProp) && memberProp.TryGetInt32(out var memberNumber)
            && item.TryGetProperty("index", out var idxProp) && idxProp.TryGetInt32(out var boltIndex))
        {
            handle = new BoltHandle(memberNumber, boltIndex);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Weld counterpart of SelectBoltsCore; its handles carry WeldIndex.
    /// </summary>
    private async Task<SelectWeldsResult> SelectWeldsCore(string weldHandlesResource)
    {
        var weldHandles = GetWeldHandleListFromResource(weldHandlesResource);
        return await SelectHandlesCore(
            weldHandles,
            $"Resource '{weldHandlesResource}' contained no weld handles. Use StoreWeldHandles or GetWeldHandlesFromMembers to create a weld-handle-list resource first.",
            "SelectWelds",
            "welds",
            handle => new JsonObject
            {
                ["member"] = handle.MemberNumber,
                ["index"] = handle.WeldIndex
            },
            TryParseWeldWireHandle,
            (selected, invalid) => new SelectWeldsResult(selected, invalid));
    }

    /// <summary>
    /// A blank URI returns an empty list, which SelectHandlesCore then rejects with its
    /// emptyMessage. An unknown URI or a kind other than expectedKind throws.
    /// </summary>
    private static List<T> GetHandleListFromResource<T>(string resourceUri, string expectedKind, TryParseHandle<T> tryParseJsonItem)
    {
        var handles = new List<T>();

        if (string.IsNullOrWhiteSpace(resourceUri))
            return handles;

        if (!storedResources.TryGetValue(resourceUri, out var stored))
        {
            throw new McpProtocolException($"Resource '{resourceUri}' not found.");
        }

        if (!string.Equals(stored.Kind, expectedKind, StringComparison.Ordinal))
        {
            throw new McpProtocolException($"Resource kind must be '{expectedKind}' but was '{stored.Kind}'.");
        }

        // Handle direct CLR payload stored in memory
        if (stored.Payload is List<T> typedList)
        {
            // The stored list itself is returned, not a copy, so changing the result changes the
            // stored resource.
            handles = typedList;
        }
        else if (stored.Payload is JsonElement element)
        {
            // A JsonElement that is not an array yields an empty list. Array items that fail
            // tryParseJsonItem are skipped without error.
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    if (tryParseJsonItem(item, out var parsed))
                        handles.Add(parsed!);
                }
            }
        }
        else
        {
            // Dashes in the kind become spaces in the message, so "bolt-handle-list" reads as
            // "bolt handle list". The payload's runtime type name, or "null", is appended.
            throw new McpProtocolException($"Resource payload for '{resourceUri}' is not a {expectedKind.Replace('-', ' ')}. Got type: {stored.Payload?.GetType().Name ?? "null"}");
        }

        return handles;
    }

    /// <summary>
    /// Reads the named array from a reply. A missing property, or one that isn't an array, gives an
    /// empty list. Items the parser rejects are left out.
    /// </summary>
    private static List<T> ReadHandleArray<T>(
        JsonElement root,
        string propertyName,
        TryParseHandle<T> tryParse)
    {
        var result = new List<T>();
        if (root.TryGetProperty(propertyName, out var arrayProp) && arrayProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arrayProp.EnumerateArray())
            {
                if (tryParse(item, out var handle))
                    result.Add(handle!);
            }
        }
        return result;
    }
}
