using System.ComponentModel;
using System.CommandLine;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Python;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Setup;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    /// <summary>
    /// Builds one handle per bolt slot, as (member number, position in that member's bolt list). An
    /// empty list gives none. Member numbers with no member are skipped
    /// silently, so the result can be shorter than the input implies.
    /// </summary>
    private static List<BoltHandle> GatherBoltHandlesFromMembers(List<int> memberNumbers)
    {
        // RequireCurrentJob runs before any member lookup, so the call stops before touching the
        // model when no job is open.
        RequireCurrentJob();
        List<BoltHandle> boltHandles = new List<BoltHandle>();
        // An empty list gives no handles; the callers expand an empty URI to every member.
        foreach (int memberNumber in memberNumbers)
        {
            // Duplicate member numbers are not collapsed. A member listed twice contributes its
            // handles twice, so [5, 5] with three bolts gives six handles.
            MemberHandle handle = new MemberHandle(memberNumber);
            Member member = Member.Get(handle);
            if (member == null)
            {
                continue;
            }
            else
            {
                // A handle records only a position in this list, so it stays meaningful only while
                // the member's bolt list keeps its order and length. Later readers re-check the
                // index range.
                BoltList bolts = member.GetBolts();
                for (int i = 0; i < bolts.Count; i++)
                {
                    // Example: member 5 with three bolts yields (5,0), (5,1) and (5,2), in list
                    // order.
                    boltHandles.Add(new BoltHandle(memberNumber, i));
                }
            }
        }
        return boltHandles;
    }

    /// <summary>
    /// Turns bolt handles into rows. Every column is validated up front against a sample bolt. Each
    /// handle is then resolved again, and every column is evaluated into a dictionary keyed by the
    /// evaluator's key.
    /// </summary>
    private static List<Dictionary<string, object?>> GetBoltSchedule(List<BoltHandle> bolts, IReadOnlyList<string> columns)
    {
        RequireCurrentJob();
        using ReadOnlyTransaction txn = new ReadOnlyTransaction(currentJob, false);
        // The bolt table is refreshed inside the read-only transaction before any member or bolt
        // read below.
        txn.RefreshTable(Table.ModelBoltsOfMembers);
        // The first handle supplies a sample bolt for column validation. An empty handle list
        // leaves it null, and validation then runs without a sample.
        BoltHandle? firstBoltHandle = ((bolts.Count > 0) ? bolts[0] : null);
        Bolt sampleBolt = null;
        if (firstBoltHandle != null)
        {
            Member sampleMember = Member.Get(new MemberHandle(firstBoltHandle.MemberNumber));
            BoltList sampleBolts = sampleMember?.GetBolts();
            // A missing member or an out-of-range first index does not fail here. sampleBolt stays
            // null, and the per-row checks below report the bad handle.
            if (sampleBolts != null && firstBoltHandle.BoltIndex >= 0 && firstBoltHandle.BoltIndex < sampleBolts.Count)
            {
                sampleBolt = sampleBolts[firstBoltHandle.BoltIndex];
            }
        }
        // All columns are checked before any row is built, so one bad column fails the whole call
        // with no partial output. Only the first failing column is reported, as "column: error".
        List<(string column, string? error)> columnValidationErrors = columns
            .Select((string col) => (column: col, error: ValidateBoltScheduleColumn(col, sampleBolt)))
            .Where(((string column, string? error) x) => x.error != null)
            .ToList();
        if (columnValidationErrors.Count > 0)
        {
            throw new McpProtocolException(columnValidationErrors[0].column + ": " + columnValidationErrors[0].error);
        }
        List<Dictionary<string, object?>> results = new List<Dictionary<string, object?>>();
        foreach (BoltHandle boltHandle in bolts)
        {
            // The gather step skips missing members, but here a handle whose member or bolt cannot
            // be resolved aborts the whole schedule.
            MemberHandle handle = new MemberHandle(boltHandle.MemberNumber);
            Member member = Member.Get(handle);
            if (member == null)
            {
                throw new McpProtocolException($"Member {boltHandle.MemberNumber} not found");
            }
            BoltList boltList = member.GetBolts();
            if (boltHandle.BoltIndex < 0 || boltHandle.BoltIndex >= boltList.Count)
            {
                throw new McpProtocolException($"Bolt index {boltHandle.BoltIndex} out of range for member {boltHandle.MemberNumber}");
            }
            Bolt bolt = boltList[boltHandle.BoltIndex];
            if (bolt == null)
            {
                throw new McpProtocolException($"Could not load bolt {boltHandle.BoltIndex} on member {boltHandle.MemberNumber}");
            }
            // MemberNumber and BoltIndex go in first. A column whose evaluated key equals one of
            // these, or equals an earlier column's key, overwrites that value.
            Dictionary<string, object> row = new Dictionary<string, object?>
            {
                ["MemberNumber"] = boltHandle.MemberNumber,
                ["BoltIndex"] = boltHandle.BoltIndex
            };
            foreach (string col in columns)
            {
                // Evaluation is addressed by member number and index through Instance. The bolt
                // fetched above is used here only to confirm that the handle resolves.
                var (key, value) = Instance.EvalBoltScheduleColumn(boltHandle.MemberNumber, boltHandle.BoltIndex, col);
                row[key] = value;
            }
            results.Add(row);
        }
        return results;
    }

    /// <summary>
    /// Reads a stored bolt-handle-list and returns its schedule. The URI must name an existing
    /// resource whose kind and payload type both match; otherwise an McpProtocolException names the
    /// problem.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetBoltScheduleFromBolts(
        [Description("URI to a resource containing bolt handles. (ex. 'sds2://bolt-handle-list/64cd05c62c6e40c1b080f4432cf50618')")] string boltHandlesResource,
        [Description("Array of strings of bolt properties to get as columns, including instance and computed values. (e.g. column: 'Bolt.PositionType' or 'ToolBolt.DisplayMark().')")] IReadOnlyList<string> columns
    )
    {
        // All checks and model reads run inside the delegate given to EnqueueOnMainThread, and
        // this method returns that delegate's result.
        return await EnqueueOnMainThread(() =>
        {
            if (string.IsNullOrWhiteSpace(boltHandlesResource))
            {
                throw new McpProtocolException("URI to a resource of bolt handles is required.");
            }
            if (!storedResources.TryGetValue(boltHandlesResource, out var resource))
            {
                throw new McpProtocolException($"Resource {boltHandlesResource} not found.");
            }
            // Kind is compared ordinally, so a differently cased kind such as 'Bolt-Handle-List'
            // is rejected.
            if (!StringComparer.Ordinal.Equals(resource.Kind, "bolt-handle-list"))
            {
                throw new McpProtocolException("Resource kind must be 'bolt-handle-list' but was '" + resource.Kind + "'.");
            }
            // The payload must be a List<BoltHandle>. Another collection type holding bolt handles
            // fails this check.
            if (!(resource.Payload is List<BoltHandle> boltHandles))
            {
                throw new McpProtocolException("Resource payload for " + boltHandlesResource + " is not a bolt handle list.");
            }
            // There is no RequireCurrentJob call in this method; GetBoltSchedule performs that
            // check as its first step.
            return GetBoltSchedule(boltHandles, columns);
        });
    }

    /// <summary>
    /// Builds a bolt schedule straight from members without storing handles. Members that do not
    /// resolve are dropped silently during gathering.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetBoltScheduleFromMembers(
        [Description("URI to a resource containing member numbers. Empty to use entire job. (ex. 'sds2://member-id-list/64cd05c62c6e40c1b080f4432cf50618')")] string memberNumbersResource,
        [Description("Array of strings of bolt properties to get as columns, including instance and computed values. (e.g. column: 'Bolt.PositionType' or 'ToolBolt.DisplayMark().')")] IReadOnlyList<string> columns
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            // Only a null or empty string selects every member. A whitespace-only URI is passed on
            // to GetMemberListFromResource.
            List<int> memberNumbers = ((!string.IsNullOrEmpty(memberNumbersResource))
                ? GetMemberListFromResource(memberNumbersResource)
                : GatherAllMemberIds());
            List<BoltHandle> boltHandles = GatherBoltHandlesFromMembers(memberNumbers);
            return GetBoltSchedule(boltHandles, columns);
        });
    }

    /// <summary>
    /// Expands a stored member-id-list into bolt handles and stores them as a new bolt-handle-list
    /// that records its source URI. It returns the count, a preview and the new URI.
    /// </summary>
    public static async Task<BoltHandleResource> GetBoltHandlesFromMembers(
        [Description("URI to a resource of member numbers. Empty to use entire job. (ex. 'sds2://member-id-list/64cd05c62c6e40c1b080f4432cf50618')")] string memberNumbersResource,
        [Description("Number of bolt handles preview to return inline back. Default should be 0.")] int previewCount
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            // A blank URI is rejected here; this method has no fallback to every member.
            if (string.IsNullOrWhiteSpace(memberNumbersResource))
            {
                throw new McpProtocolException("URI to a resource of member numbers is required.");
            }
            List<BoltHandle> boltHandles;
            // The transaction covers only the table refresh and the model reads. It is disposed
            // before the new resource is stored.
            using (ReadOnlyTransaction tx = new ReadOnlyTransaction(currentJob, false))
            {
                tx.RefreshTable(Table.ModelBoltsOfMembers);
                if (!storedResources.TryGetValue(memberNumbersResource, out var resource))
                {
                    throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
                }
                if (!StringComparer.Ordinal.Equals(resource.Kind, "member-id-list"))
                {
                    throw new McpProtocolException("Resource kind must be 'member-id-list' but was '" + resource.Kind + "'.");
                }
                if (!(resource.Payload is List<int> memberNumbers))
                {
                    throw new McpProtocolException("Resource payload for " + memberNumbersResource + " is not a member number list.");
                }
                boltHandles = GatherBoltHandlesFromMembers(memberNumbers);
            }
            // The resource is stored even when no handles were found, with a count of 0.
            string boltHandlesResourceUri = StoreResource("bolt-handle-list", boltHandles, boltHandles.Count, new Dictionary<string, object?>
            {
                ["InputResourceUri"] = memberNumbersResource
            });
            // Negative preview counts are clamped to zero, and Take stops at the list end. So
            // previewCount -3 gives an empty preview, and 10 with four handles gives all four.
            int safePreviewCount = Math.Max(previewCount, 0);
            List<BoltHandle> preview = boltHandles.Take(safePreviewCount).ToList();
            return new BoltHandleResource(boltHandles.Count, preview, boltHandlesResourceUri);
        });
    }

    /// <summary>
    /// Reads a public instance property named Weight through reflection. It returns false instead
    /// of throwing when that property is absent, null or not convertible, and leaves weight at 0.0.
    /// </summary>
    private static bool TryGetBoltWeight(Bolt bolt, out double weight)
    {
        weight = 0.0;
        PropertyInfo? prop = bolt.GetType().GetProperty("Weight", BindingFlags.Instance | BindingFlags.Public);
        if (prop == null)
        {
            return false;
        }
        object? raw = prop.GetValue(bolt);
        if (raw == null)
        {
            return false;
        }
        if (raw is double d)
        {
            weight = d;
            return true;
        }
        try
        {
            weight = Convert.ToDouble(raw);
            return true;
        }
        catch (InvalidCastException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sums the weights of every bolt in a stored bolt-handle-list and stores the per-bolt weights
    /// as a bolt-weight-items resource. It returns only the total, the item count and that URI.
    /// </summary>
    public static async Task<BoltWeightSummaryCompact> GetBoltWeights(
        [Description("URI to a resource of bolt handles. (ex. 'sds2://bolt-handle-list/64cd05c62c6e40c1b080f4432cf50618')")] string boltHandlesResource
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            if (string.IsNullOrWhiteSpace(boltHandlesResource))
            {
                throw new McpProtocolException("boltHandlesResource is required.");
            }
            List<BoltWeightItem> items = new List<BoltWeightItem>();
            // An empty handle list yields total 0.0 and count 0, and an empty item resource is
            // still stored.
            double totalWeight = 0.0;
            using (ReadOnlyTransaction tx = new ReadOnlyTransaction(currentJob, false))
            {
                tx.RefreshTable(Table.ModelBoltsOfMembers);
                if (!storedResources.TryGetValue(boltHandlesResource, out var resource))
                {
                    throw new McpProtocolException($"Resource {boltHandlesResource} not found.");
                }
                if (!StringComparer.Ordinal.Equals(resource.Kind, "bolt-handle-list"))
                {
                    throw new McpProtocolException("Resource kind must be 'bolt-handle-list' but was '" + resource.Kind + "'.");
                }
                if (!(resource.Payload is List<BoltHandle> boltHandles))
                {
                    throw new McpProtocolException("Resource payload for " + boltHandlesResource + " is not a bolt handle list.");
                }
                // Any unresolvable member, out-of-range index, null bolt or missing weight aborts
                // the whole call. Nothing is stored and no partial total is returned.
                foreach (BoltHandle boltHandle in boltHandles)
                {
                    Member member = Member.Get(new MemberHandle(boltHandle.MemberNumber));
                    if (member == null)
                    {
                        throw new McpProtocolException($"Member {boltHandle.MemberNumber} not found.");
                    }
                    BoltList boltList = member.GetBolts();
                    if (boltHandle.BoltIndex < 0 || boltHandle.BoltIndex >= boltList.Count)
                    {
                        throw new McpProtocolException($"Bolt index {boltHandle.BoltIndex} out of range for member {boltHandle.MemberNumber}.");
                    }
                    Bolt bolt = boltList[boltHandle.BoltIndex];
                    if (bolt == null)
                    {
                        throw new McpProtocolException($"Could not load bolt {boltHandle.BoltIndex} on member {boltHandle.MemberNumber}.");
                    }
                    if (!TryGetBoltWeight(bolt, out var w))
                    {
                        throw new McpProtocolException($"Bolt weight is not available for bolt {boltHandle.BoltIndex} on member {boltHandle.MemberNumber}.");
                    }
                    items.Add(new BoltWeightItem(boltHandle.MemberNumber, boltHandle.BoltIndex, w));
                    // Example: bolts weighing 0.5, 0.5 and 0.25 give totalWeight 1.25 and three
                    // items.
                    totalWeight += w;
                }
            }
            string boltWeightItemsResource = StoreResource("bolt-weight-items", items, items.Count, new Dictionary<string, object?>
            {
                ["InputResourceUri"] = boltHandlesResource
            });
            return new BoltWeightSummaryCompact(totalWeight, items.Count, boltWeightItemsResource);
        });
    }

    /// <summary>
    /// Stores caller-supplied handles as a bolt-handle-list without requiring a job or resolving
    /// them. Bad handles surface only when a later call reads the resource.
    /// </summary>
    public static async Task<BoltHandleResource> StoreBoltHandles(
        [Description("List of bolt handles, typically obtained from calling other functions.")] IReadOnlyList<BoltHandle> boltHandles,
        [Description("Number of bolt handles preview to return inline back. Default should be 0.")] int previewCount
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            // Unlike the resources built from members, no InputResourceUri is recorded here.
            string rid = StoreResource("bolt-handle-list", boltHandles, boltHandles.Count, new Dictionary<string, object?>());
            int safePreviewCount = Math.Max(previewCount, 0);
            List<BoltHandle> preview = boltHandles.Take(safePreviewCount).ToList();
            return new BoltHandleResource(boltHandles.Count, preview, rid);
        });
    }

    /// <summary>
    /// Mirrors GatherBoltHandlesFromMembers for welds: an empty list gives none, and
    /// missing members are skipped.
    /// </summary>
    private static List<WeldHandle> GatherWeldHandlesFromMembers(List<int> memberNumbers)
    {
        RequireCurrentJob();
        List<WeldHandle> weldHandles = new List<WeldHandle>();
        // As with bolts, duplicate member numbers yield duplicate weld handles. Each handle is a
        // position in the member's weld list at gather time.
        foreach (int memberNumber in memberNumbers)
        {
            MemberHandle handle = new MemberHandle(memberNumber);
            Member member = Member.Get(handle);
            if (member == null)
            {
                continue;
            }
            WeldList welds = member.GetWelds();
            for (int i = 0; i < welds.Count; i++)
            {
                weldHandles.Add(new WeldHandle(memberNumber, i));
            }
        }
        return weldHandles;
    }

    /// <summary>
    /// Returns an error message for one weld column, or null when it passes, as the Where filter in
    /// GetWeldSchedule expects.
    /// </summary>
    private static string? ValidateWeldScheduleColumn(string column, object? sampleRoot = null)
    {
        string trimmed = column.Trim();
        // The check runs after trimming, so any column ending in "()" is refused, including one
        // with trailing spaces.
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            return "Unknown tool shorthand '" + trimmed + "'. No computed values are available for welds.";
        }
        string stripped = trimmed;
        // At most one prefix is removed: the first ordinal match in _namespaceStripPrefixes.
        foreach (string pref in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(pref, StringComparison.Ordinal))
            {
                stripped = stripped.Substring(pref.Length);
                break;
            }
        }
        List<string> pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            return "Needs at least Weld.Property (e.g. 'Weld.IsFieldWeld')";
        }
        // The root comparison is ordinal and case-sensitive, so 'weld.IsFieldWeld' is rejected.
        if (!StringComparer.Ordinal.Equals(pieces[0], "Weld"))
        {
            return "'" + pieces[0] + "' is not a supported root type. Use 'Weld'";
        }
        // The remaining segments are checked against the Weld type and, when one was found,
        // against the sample weld.
        return ValidateScheduleColumnSegments(typeof(Weld), sampleRoot, pieces);
    }

    /// <summary>
    /// Evaluates one column for one weld. Path problems come back as a placeholder value under the
    /// column key rather than as an exception.
    /// </summary>
    private (string key, object? value) EvalWeldScheduleColumn(int memberNum, int weldIndex, Weld weld, string column)
    {
        // Trimming, prefix stripping and splitting repeat ValidateWeldScheduleColumn step for
        // step. Through GetWeldSchedule, which validates first, the placeholder branches below are
        // not reached.
        string trimmed = column.Trim();
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            return (key: trimmed, value: "[no computed values available for welds]");
        }
        string stripped = trimmed;
        foreach (string pref in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(pref, StringComparison.Ordinal))
            {
                stripped = stripped.Substring(pref.Length);
                break;
            }
        }
        List<string> pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            return (key: stripped, value: "[path needs at least Weld.Property]");
        }
        if (!StringComparer.Ordinal.Equals(pieces[0], "Weld"))
        {
            return (key: stripped, value: "[only Weld.* paths supported]");
        }
        string tail = string.Join(".", pieces.Skip(1));
        // Example: pieces ["Weld", "IsFieldWeld"] for member 12, weld 3 give tail "IsFieldWeld"
        // and rootExpr "Weld(12,3).IsFieldWeld". EvalScheduleColumnValue supplies the row key and
        // value.
        string rootExpr = "Weld(" + memberNum + "," + weldIndex + ")." + string.Join(".", pieces.Skip(1));
        return EvalScheduleColumnValue(tail, rootExpr);
    }

    /// <summary>
    /// Weld counterpart of GetBoltSchedule. It validates columns against a sample weld from the
    /// first handle, then resolves each handle, failing the whole call on the first one that does
    /// not resolve.
    /// </summary>
    private static List<Dictionary<string, object?>> GetWeldSchedule(List<WeldHandle> welds, IReadOnlyList<string> columns)
    {
        RequireCurrentJob();
        using ReadOnlyTransaction txn = new ReadOnlyTransaction(currentJob, false);
        txn.RefreshTable(Table.ModelBoltsOfMembers);
        WeldHandle? firstWeldHandle = ((welds.Count > 0) ? welds[0] : null);
        Weld sampleWeld = null;
        if (firstWeldHandle != null)
        {
            Member sampleMember = Member.Get(new MemberHandle(firstWeldHandle.MemberNumber));
            WeldList sampleWelds = sampleMember?.GetWelds();
            if (sampleWelds != null && firstWeldHandle.WeldIndex >= 0 && firstWeldHandle.WeldIndex < sampleWelds.Count)
            {
                sampleWeld = sampleWelds[firstWeldHandle.WeldIndex];
            }
        }
        // Every column is validated before rows are built, and only the first failure is reported.
        List<(string column, string? error)> columnValidationErrors = columns
            .Select((string col) => (column: col, error: ValidateWeldScheduleColumn(col, sampleWeld)))
            .Where(((string column, string? error) x) => x.error != null)
            .ToList();
        if (columnValidationErrors.Count > 0)
        {
            throw new McpProtocolException(columnValidationErrors[0].column + ": " + columnValidationErrors[0].error);
        }
        List<Dictionary<string, object?>> results = new List<Dictionary<string, object?>>();
        foreach (WeldHandle weldHandle in welds)
        {
            MemberHandle handle = new MemberHandle(weldHandle.MemberNumber);
            Member member = Member.Get(handle);
            if (member == null)
            {
                throw new McpProtocolException($"Member {weldHandle.MemberNumber} not found");
            }
            WeldList weldList = member.GetWelds();
            if (weldHandle.WeldIndex < 0 || weldHandle.WeldIndex >= weldList.Count)
            {
                throw new McpProtocolException($"Weld index {weldHandle.WeldIndex} out of range for member {weldHandle.MemberNumber}");
            }
            Weld weld = weldList[weldHandle.WeldIndex];
            if (weld == null)
            {
                throw new McpProtocolException($"Could not load weld {weldHandle.WeldIndex} on member {weldHandle.MemberNumber}");
            }
            // Each row starts with its handle's MemberNumber and WeldIndex. Evaluated keys equal
            // to these are overwritten by the column value.
            Dictionary<string, object> row = new Dictionary<string, object?>
            {
                ["MemberNumber"] = weldHandle.MemberNumber,
                ["WeldIndex"] = weldHandle.WeldIndex
            };
            foreach (string col in columns)
            {
                // The loaded weld is passed along with its position, and each column's key and
                // value are written into the row.
                var (key, value) = Instance.EvalWeldScheduleColumn(weldHandle.MemberNumber, weldHandle.WeldIndex, weld, col);
                row[key] = value;
            }
            results.Add(row);
        }
        return results;
    }

    /// <summary>
    /// Reads a stored weld-handle-list and returns its schedule. It applies the same blank,
    /// existence, kind and payload-type checks as the bolt version, and GetWeldSchedule then
    /// requires a job.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetWeldScheduleFromWelds(
        [Description("URI to a resource containing weld handles. (ex. 'sds2://weld-handle-list/64cd05c62c6e40c1b080f4432cf50618')")] string weldHandlesResource,
        [Description("Array of strings of weld properties to get as columns, including instance and computed values. (e.g. column: 'Weld.IsFieldWeld' or 'Weld.IsAutoCalc().')")] IReadOnlyList<string> columns
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            if (string.IsNullOrWhiteSpace(weldHandlesResource))
            {
                throw new McpProtocolException("URI to a resource of weld handles is required.");
            }
            if (!storedResources.TryGetValue(weldHandlesResource, out var resource))
            {
                throw new McpProtocolException($"Resource {weldHandlesResource} not found.");
            }
            if (!StringComparer.Ordinal.Equals(resource.Kind, "weld-handle-list"))
            {
                throw new McpProtocolException("Resource kind must be 'weld-handle-list' but was '" + resource.Kind + "'.");
            }
            if (!(resource.Payload is List<WeldHandle> weldHandles))
            {
                throw new McpProtocolException("Resource payload for " + weldHandlesResource + " is not a weld handle list.");
            }
            return GetWeldSchedule(weldHandles, columns);
        });
    }

    /// <summary>
    /// Builds a weld schedule from a member-id-list checked inline, or from every member when the
    /// URI is null or empty. Members that do not resolve are skipped while gathering.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetWeldScheduleFromMembers(
        [Description("URI to a resource containing member numbers. Empty to use entire job. (ex. 'sds2://member-id-list/64cd05c62c6e40c1b080f4432cf50618')")] string memberNumbersResource,
        [Description("Array of strings of weld properties to get as columns, including instance and computed values. (e.g. column: 'Weld.IsFieldWeld' or 'Weld.IsAutoCalc().')")] IReadOnlyList<string> columns
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            // This empty list is always replaced by one of the two branches below.
            List<int> memberNumbers = new List<int>();
            if (string.IsNullOrEmpty(memberNumbersResource))
            {
                memberNumbers = GatherAllMemberIds();
            }
            else
            {
                if (!storedResources.TryGetValue(memberNumbersResource, out var resource))
                {
                    throw new McpProtocolException("Resource " + memberNumbersResource + " not found.");
                }
                if (!StringComparer.Ordinal.Equals(resource.Kind, "member-id-list"))
                {
                    throw new McpProtocolException("Resource kind must be 'member-id-list' but was '" + resource.Kind + "'.");
                }
                if (!(resource.Payload is List<int> memberNumbersList))
                {
                    throw new McpProtocolException("Resource payload for " + memberNumbersResource + " is not a member number list.");
                }
                // The stored list instance is used as is, not copied.
                memberNumbers = memberNumbersList;
            }
            List<WeldHandle> weldHandles = GatherWeldHandlesFromMembers(memberNumbers);
            return GetWeldSchedule(weldHandles, columns);
        });
    }

    /// <summary>
    /// Weld counterpart of GetBoltHandlesFromMembers. A blank URI is rejected, the handles are
    /// stored as a weld-handle-list linked to the input URI, and the count, a preview and the new
    /// URI are returned.
    /// </summary>
    public static async Task<WeldHandleResource> GetWeldHandlesFromMembers(
        [Description("URI to a resource of member numbers. Empty to use entire job. (ex. 'sds2://member-id-list/64cd05c62c6e40c1b080f4432cf50618')")] string memberNumbersResource,
        [Description("Number of weld handles preview to return inline back. Default should be 0.")] int previewCount
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            if (string.IsNullOrWhiteSpace(memberNumbersResource))
            {
                throw new McpProtocolException("URI to a resource of member numbers is required.");
            }
            List<WeldHandle> weldHandles;
            using (ReadOnlyTransaction tx = new ReadOnlyTransaction(currentJob, false))
            {
                tx.RefreshTable(Table.ModelBoltsOfMembers);
                if (!storedResources.TryGetValue(memberNumbersResource, out var resource))
                {
                    throw new McpProtocolException($"Resource {memberNumbersResource} not found.");
                }
                if (!StringComparer.Ordinal.Equals(resource.Kind, "member-id-list"))
                {
                    throw new McpProtocolException("Resource kind must be 'member-id-list' but was '" + resource.Kind + "'.");
                }
                if (!(resource.Payload is List<int> memberNumbers))
                {
                    throw new McpProtocolException("Resource payload for " + memberNumbersResource + " is not a member number list.");
                }
                weldHandles = GatherWeldHandlesFromMembers(memberNumbers);
            }
            // The resource is stored even when the members have no welds, with a count of 0.
            string weldHandlesResourceUri = StoreResource("weld-handle-list", weldHandles, weldHandles.Count, new Dictionary<string, object?>
            {
                ["InputResourceUri"] = memberNumbersResource
            });
            // Clamping matches the bolt version: a negative count gives no preview, and a count
            // larger than the list gives the whole list.
            int safePreviewCount = Math.Max(previewCount, 0);
            List<WeldHandle> preview = weldHandles.Take(safePreviewCount).ToList();
            return new WeldHandleResource(weldHandles.Count, preview, weldHandlesResourceUri);
        });
    }

    /// <summary>
    /// Stores caller-supplied weld handles without requiring a job or resolving them, and with
    /// empty metadata.
    /// </summary>
    public static async Task<WeldHandleResource> StoreWeldHandles(
        [Description("List of weld handles, typically obtained from calling other functions.")] IReadOnlyList<WeldHandle> weldHandles,
        [Description("Number of weld handles preview to return inline back. Default should be 0.")] int previewCount
    )
    {
        return await EnqueueOnMainThread(() =>
        {
            string rid = StoreResource("weld-handle-list", weldHandles, weldHandles.Count, new Dictionary<string, object?>());
            int safePreviewCount = Math.Max(previewCount, 0);
            List<WeldHandle> preview = weldHandles.Take(safePreviewCount).ToList();
            return new WeldHandleResource(weldHandles.Count, preview, rid);
        });
    }

    /// <summary>
    /// Resolves a stored hole-group-handle-list into typed handles and accepts three payload
    /// shapes. Unlike the bolt and weld lookups, a blank URI gives an empty list instead of an
    /// error.
    /// </summary>
    private static List<HoleGroupHandle> GetHoleGroupListFromResource(string holeGroupsResource)
    {
        List<HoleGroupHandle> result = new List<HoleGroupHandle>();
        if (string.IsNullOrWhiteSpace(holeGroupsResource))
        {
            return result;
        }
        if (!storedResources.TryGetValue(holeGroupsResource, out var resource))
        {
            throw new McpProtocolException($"Resource '{holeGroupsResource}' not found.");
        }
        if (!StringComparer.Ordinal.Equals(resource.Kind, "hole-group-handle-list"))
        {
            throw new McpProtocolException("Resource kind must be 'hole-group-handle-list' but was '" + resource.Kind + "'.");
        }
        if (resource.Payload is List<HoleGroupHandle> typedList)
        {
            // A typed payload is returned as the same list instance, so a caller that changes the
            // result also changes the stored resource.
            result = typedList;
        }
        else if (resource.Payload is JsonElement jsonElement)
        {
            // A JsonElement that is not an array yields an empty list without error.
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in jsonElement.EnumerateArray())
                {
                    // Each element must be an object with exactly named properties memberNumber,
                    // materialIndex and holeGroupIndex, each fitting Int32. Others are skipped
                    // silently, so {"memberNumber":4,"materialIndex":0} contributes nothing.
                    if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("memberNumber", out var memberEl) && item.TryGetProperty("materialIndex", out var materialEl) && item.TryGetProperty("holeGroupIndex", out var groupEl))
                    {
                        if (memberEl.TryGetInt32(out int memberNumber) && materialEl.TryGetInt32(out int materialIndex) && groupEl.TryGetInt32(out int holeGroupIndex))
                        {
                            result.Add(new HoleGroupHandle(memberNumber, materialIndex, holeGroupIndex));
                        }
                    }
                }
            }
        }
        else if (resource.Payload is System.Collections.IList list)
        {
            // For any other IList, only the HoleGroupHandle items are kept; everything else in it
            // is dropped.
            foreach (object? item in list)
            {
                if (item is HoleGroupHandle hgh)
                {
                    result.Add(hgh);
                }
            }
        }
        else
        {
            // A null payload matches none of the patterns above and lands here, reported as type
            // "null".
            throw new McpProtocolException("Resource payload for '" + holeGroupsResource + "' is not a hole group list. Got type: " + (resource.Payload?.GetType().Name ?? "null"));
        }
        return result;
    }

    /// <summary>
    /// Hole counterpart of ValidateWeldScheduleColumn. It trims the column, refuses "()" columns,
    /// strips the first matching prefix and requires the root "Hole" plus at least one property.
    /// The remaining segments are then checked against the Hole type and the optional sample.
    /// </summary>
    private static string? ValidateHoleScheduleColumn(string column, object? sampleRoot = null)
    {
        string trimmed = column.Trim();
        if (trimmed.EndsWith("()", StringComparison.Ordinal))
        {
            return "Unknown tool shorthand '" + trimmed + "'. No computed values are available for holes.";
        }
        string stripped = trimmed;
        foreach (string pref in _namespaceStripPrefixes)
        {
            if (stripped.StartsWith(pref, StringComparison.Ordinal))
            {
                stripped = stripped.Substring(pref.Length);
                break;
            }
        }
        List<string> pieces = SplitExpressionPieces(stripped);
        if (pieces.Count < 2)
        {
            return "Needs at least Hole.Property (e.g. 'Hole.Diameter')";
        }
        if (!StringComparer.Ordinal.Equals(pieces[0], "Hole"))
        {
            return "'" + pieces[0] + "' is not a supported root type. Use 'Hole'";
        }
        return ValidateScheduleColumnSegments(typeof(Hole), sampleRoot, pieces);
    }
}
