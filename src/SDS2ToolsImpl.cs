using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Model;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using ModelContextProtocol;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
	/// <summary>
	/// Shared by every helper, which calls RequireCurrentJob before using it; it is only read here,
	/// never assigned.
	/// </summary>
	internal static DesignData.SDS2.Database.Job? currentJob;

	/// <summary>
	/// Each task is dequeued under the lock but run outside it, so callers can keep enqueueing
	/// while a long SDS2 call runs. exitloop is checked only between tasks, so a running task
	/// always finishes.
	/// </summary>
	public void ProcessUntilQuit()
	{
		while (!exitloop)
		{
			Task? nexttask = null;
			lock(todo)
			{
				if (todo.Count > 0)
				{
					nexttask = todo.Dequeue();
				}
			}
			if (nexttask != null)
			{
				// Runs the work on this thread; an exception thrown by the work is stored in the
				// task and rethrown to whoever awaits it.
				nexttask.RunSynchronously();
			}
			else
			{
				// An empty queue is polled every 10 ms rather than waited on with a signal.
				System.Threading.Thread.Sleep(10);
			}
		}
	}

	/// <summary>
	/// Returns the existing Instance without creating one, so Instance must already be set before
	/// this is called.
	/// </summary>
	public static SDS2ToolsImpl Setup()
	{
		return Instance!;
	}

	/// <summary>
	/// Only raises the exit flag; ProcessUntilQuit leaves after its current task, and tasks still
	/// queued are not started by it.
	/// </summary>
	public static void Finish()
	{
		if (Instance != null)
		{
			Instance.exitloop = true;
		}
	}

	// Queues work to run on the main thread
	private static Task<TResult> EnqueueOnMainThread<TResult>(Func<TResult> work)
	{
		// The task is created unstarted and only ProcessUntilQuit starts it, so an await on it
		// completes only while that loop is running.
		Task<TResult> newtask = new Task<TResult>(work);
		// Locks the same queue object that ProcessUntilQuit locks when dequeuing.
		lock(Instance!.todo)
		{
			Instance.todo.Enqueue(newtask);
		}
		return newtask;
	}

	// --- Helpers (main thread only) ---

	/// <summary>Throws if no job is open.</summary>
	private static void RequireCurrentJob()
	{
		// Thrown as McpProtocolException so the message reaches the MCP client as a protocol
		// error.
		if (currentJob == null)
		{
			throw new McpProtocolException("No job is currently open.");
		}
	}

	public static async Task<string> GetSDS2Version()
	{
		return await EnqueueOnMainThread(() =>
		{
			return DesignData.SDS2.Database.Version.ProgramVersion.ToString();
		});
	}

	public static async Task<string> GetSDS2OpenJob()
	{
		return await EnqueueOnMainThread(() =>
		{
			return currentJobId; // may be null
		});
	}

	private int MemberCount()
	{
		RequireCurrentJob();
		// The member table is refreshed inside a read-only transaction before Count is read; the
		// transaction is disposed when the method returns.
		using var transaction = new ReadOnlyTransaction(currentJob!, false);
		transaction.RefreshTable(Table.Member);
		return currentJob!.Members.Count;
	}

	public static async Task<int> GetMemberCount()
	{
		// The instance method group is passed as the Func<int> work item.
		return await EnqueueOnMainThread(Instance!.MemberCount);
	}

	private static List<int> GatherAllMemberIds()
	{
		RequireCurrentJob();
		using var transaction = new ReadOnlyTransaction(currentJob!, false);
		List<int> memberIds = [];
		transaction.RefreshTable(Table.Member);
		// Collects each member's Index in enumeration order.
		foreach (MemberHandle member in currentJob!.Members)
		{
			memberIds.Add(member.Index);
		}
		return memberIds;
	}

	public static async Task<string> GetAllMemberIds()
	{
		return await EnqueueOnMainThread(() =>
		{
			List<int> memberIds = GatherAllMemberIds();
			return StoreResource(
				"member-id-list",
				memberIds,
				memberIds.Count,
				new Dictionary<string, object?>());
		});
	}

	/// <summary>
	/// Pairs the column header with a value that can be serialized. It classifies a null result by
	/// declared type, keeps enums as names and keeps primitives, strings and decimals as they are.
	/// Other objects become a JSON string. Any failure is rethrown as McpProtocolException naming
	/// the header.
	/// </summary>
	private (string, object?) EvalScheduleColumnValue(string header, string expression)
    {
        try
        {
            Type? valueType;
            object? result = RetrieveObjectFromExpression(expression, out valueType);

            if (result == null)
            {
                // GetUnderlyingType is non-null only for Nullable<T>, so an int? null gives "(not
                // set)", no known type gives "(not applicable)", and a null string or class value
                // stays null.
                if (valueType != null && Nullable.GetUnderlyingType(valueType) != null)
                {
                    return (header, "(not set)");
                }
                else if (valueType == null)
                {
                    return (header, "(not applicable)");
                }
                else
                {
                    return (header, null);
                }
            }

            // Enum — always prefer string
            var t = result.GetType();
            if (t.IsEnum)
                return (header, result.ToString());

            // Primitive: return as is
            if (t.IsPrimitive || result is string || result is decimal)
                return (header, result);

            // Type — return its name, not a serialized object
            if (result is Type ty)
                return (header, ty.Name);

            // Complex object: serialize it, but fall back to property listing on failure
            try
            {
                // IgnoreCycles writes null for a back-reference instead of failing; enums are
                // written as names. Only a JsonException, such as nesting past 128 levels, reaches
                // the property-list fallback, and other exceptions go to the outer catch.
                var json = JsonSerializer.Serialize(result, new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    ReferenceHandler = ReferenceHandler.IgnoreCycles,
                    MaxDepth = 128,
                    Converters = { new JsonStringEnumConverter() }
                });
                return (header, json);
            }
            catch (JsonException)
            {
                var props = GetPropertyListForObject(result);
                // The fallback lists the object's public property names so the caller can ask for
                // a narrower path.
                return (header, $"[complex object — use a more specific path. Available: {string.Join(", ", props)}]");
            }
        }
        catch (Exception ex)
        {
            // Wraps every other failure, including ones from expression retrieval, with the column
            // header added.
            throw new McpProtocolException(
                $"Error evaluating column '{header}': {ex.Message}", ex);
        }
    }

    // stores an object as a resource and returns its URI
    private static string StoreResource(
        string kind,
        object? payload,
        int itemCount,
        Dictionary<string, object?>? metadata = null)
    {
        // Kind is trimmed and lower-cased, e.g. " Member-ID-List " becomes "member-id-list"; a
        // null or blank kind becomes "generic".
        var normalizedKind = string.IsNullOrWhiteSpace(kind)
            ? "generic"
            : kind.Trim().ToLowerInvariant();

        // Each call takes the current counter and advances it, so successive calls get different
        // URIs.
        var resourceUri = $"memory://sds2/{normalizedKind}/{nextResourceId}";
        nextResourceId += 1;

        // Records the current job id and UTC creation time; a null metadata argument is replaced
        // by an empty dictionary.
        var resource = new StoredResource
        {
            ResourceUri = resourceUri,
            Kind = normalizedKind,
            JobId = currentJobId,
            CreatedAtUtc = DateTime.UtcNow,
            ItemCount = itemCount,
            Payload = payload,
            Metadata = metadata ?? new Dictionary<string, object?>(),
        };
        // Assignment through the indexer replaces any entry already stored under the same URI
        // instead of throwing.
        storedResources[resourceUri] = resource;

        return resourceUri;
    }

    // ----- Reflection-based serializers -----

    private Point3DData? ToPoint3DData(object? point)
    {
        if (point is null)
        {
            return null;
        }
        // X, Y and Z are bound at run time through dynamic, so an object without them throws a
        // binder exception here.
        return new Point3DData(
            ((dynamic)point).X,
            ((dynamic)point).Y,
            ((dynamic)point).Z);
    }

    private static RoutingData? ToRoutingData(object? route)
    {
        if (route is null)
        {
            return null;
        }
        // Null route values become empty strings; when both are empty, null is returned instead of
        // an empty RoutingData.
        string routeType = ((string?)((dynamic)route).RouteType) ?? string.Empty;
        string routeDescription = ((string?)((dynamic)route).RouteDescription) ?? string.Empty;
        if (string.IsNullOrEmpty(routeType) && string.IsNullOrEmpty(routeDescription))
        {
            return null;
        }
        return new RoutingData(routeType, routeDescription);
    }

    /// <summary>
    /// Reflection-based property reader.
    /// Reads all public instance properties via reflection, serializes primitives
    /// as strings, and does one level of recursive descent for complex nested objects.
    /// </summary>
    private static void ReflectIntoDict(
        object obj,
        Dictionary<string, string> result,
        string prefix = "",
        int depth = 0)
    {
        // Depth 0 is the object itself and depth 1 a nested object. A complex property found at
        // depth 1 recurses with depth 2 and returns at once, so it adds no keys.
        if (depth > 1) return; // one level of nesting max

        // Indexers are excluded because GetValue without index arguments would throw; properties
        // are visited in name order.
        var properties = obj.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.Name);

        foreach (var prop in properties)
        {
            try
            {
                var value = prop.GetValue(obj);
                // Nested keys are dotted, e.g. a Location property's X becomes "Location.X".
                var key = prefix.Length > 0 ? $"{prefix}.{prop.Name}" : prop.Name;
                var propType = prop.PropertyType;

                if (value == null)
                {
                    // A null value is written as an empty string, so it cannot be told apart from
                    // an empty string value.
                    result[key] = string.Empty;
                    continue;
                }

                // Enums, nullable enums and types listed in _primitiveTypes, directly or wrapped
                // in Nullable, are leaves written with ToString; numbers therefore follow the
                // current culture's format.
                if (_primitiveTypes.Contains(propType)
                    || propType.IsEnum
                    || (Nullable.GetUnderlyingType(propType)?.IsEnum ?? false)
                    || _primitiveTypes.Contains(Nullable.GetUnderlyingType(propType) ?? propType))
                {
                    result[key] = value.ToString() ?? string.Empty;
                }
                else
                {
                    // Complex type — one level of recursion
                    ReflectIntoDict(value, result, key, depth + 1);
                }
            }
            catch
            {
                // Skip properties that can't be read
                continue;
            }
        }
    }

    /// <summary>
    /// Converts a WeldSide into its serializable data form.
    /// </summary>
    private static WeldSideData ToWeldSideData(WeldSide side) => new WeldSideData(
        side.WeldContour.ToString(),
        side.EffectiveThroat,
        side.FinishSymbol ?? string.Empty,
        side.GrooveAngle,
        side.IsLengthOnSymbol,
        side.IsSizeOnSymbol,
        side.LeftSetback,
        side.RightSetback,
        side.RootFace,
        side.RootOpening,
        side.StitchLeftTermination,
        side.StitchLength,
        side.StitchRightTermination,
        side.StitchSpacing,
        side.UseFilletBackupWeld,
        side.WeldLength,
        side.WeldSize,
        side.WeldType.ToString());

    /// <summary>
    /// Unlike ReflectIntoDict, this keeps indexers and unsorted names, returning only the names.
    /// </summary>
    private List<string> GetPropertyListForObject(object obj)
    {
        return obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty)
                    .Select(p => p.Name)
                    .ToList();
    }

    /// <summary>
    /// Parses "TypeName(arg, ...)". Text without "(" or without a ")" after it returns null. Known
    /// type names use their own lookups by index or name. With empty parentheses and no match, a
    /// static parameterless Get on a matching type is tried.
    /// </summary>
    private object? RetrieveToplevelObject(string name)
    {
        string typeName;
        string[] args;
        int openParen = name.IndexOf('(');
        object? obj = null;

        if (openParen >= 0)
        {
            // LastIndexOf keeps any inner parentheses inside the argument text.
            int closeParen = name.LastIndexOf(')');
            if (closeParen > openParen)
            {
                typeName = name.Substring(0, openParen);
                var argString = name.Substring(openParen + 1, closeParen - openParen - 1);
                // "Bolt(12, 3)" gives typeName "Bolt" and args ["12", "3"]; "Job()" gives no args.
                args = string.IsNullOrWhiteSpace(argString)
                    ? Array.Empty<string>()
                    : argString.Split(',', StringSplitOptions.TrimEntries);

                // Try to construct using known constructors
                try
                {
                    // A case whose when-guard fails does not match; with no default, obj stays
                    // null.
                    switch (typeName)
                    {
                        case "Member" when TryParseArgs(1, out var memberIds):
                            obj = Member.Get(new MemberHandle(memberIds[0]));
                            break;
                        case "MemberBrief" when TryParseArgs(1, out var mbIds):
                            obj = MemberBrief.Get(new MemberHandle(mbIds[0]));
                            break;
                        // Material(member, index): an index out of range gives null instead of
                        // throwing.
                        case "Material" when TryParseArgs(2, out var matIds):
                            var parentMember = Member.Get(new MemberHandle(matIds[0]));
                            var materials = parentMember?.GetMaterial();
                            obj = materials != null && matIds[1] >= 0 && matIds[1] < materials.Count
                                ? materials[matIds[1]] : null;
                            break;
                        case "Bolt" when TryParseArgs(2, out var boltIds):
                            var parentMemberB = Member.Get(new MemberHandle(boltIds[0]));
                            var bolts = parentMemberB?.GetBolts();
                            obj = bolts != null && boltIds[1] >= 0 && boltIds[1] < bolts.Count
                                ? bolts[boltIds[1]] : null;
                            break;
                        case "Weld" when TryParseArgs(2, out var weldIds):
                            var parentMemberW = Member.Get(new MemberHandle(weldIds[0]));
                            var welds = parentMemberW?.GetWelds();
                            obj = welds != null && weldIds[1] >= 0 && weldIds[1] < welds.Count
                                ? welds[weldIds[1]] : null;
                            break;
                        // Hole(member, material, hole) walks member, then material list, then that
                        // material's holes, checking each index range.
                        case "Hole" when TryParseArgs(3, out var holeIds):
                            var parentMemberH = Member.Get(new MemberHandle(holeIds[0]));
                            var materialsH = parentMemberH?.GetMaterial();
                            var material = materialsH != null && holeIds[1] >= 0 && holeIds[1] < materialsH.Count
                                ? materialsH[holeIds[1]] : null;
                            var holeList = material?.Holes;
                            obj = holeList != null && holeIds[2] >= 0 && holeIds[2] < holeList.Count
                                ? holeList[holeIds[2]] : null;
                            break;
                        case "HoleGroup" when TryParseArgs(3, out var hgIds):
                            var parentMemberHg = Member.Get(new MemberHandle(hgIds[0]));
                            var materialsHg = parentMemberHg?.GetMaterial();
                            var materialHg = materialsHg != null && hgIds[1] >= 0 && hgIds[1] < materialsHg.Count
                                ? materialsHg[hgIds[1]] : null;
                            if (materialHg != null)
                            {
                                // The third number goes straight into the hole group handle
                                // without a range check here.
                                var handle = new DesignData.SDS2.Database.HoleGroupHandle(materialHg.Handle, hgIds[2]);
                                obj = HoleGroup.Get(handle);
                            }
                            break;
                        // Only the member's first group is used; a member with no groups gives
                        // null.
                        case "GroupMember" when TryParseArgs(1, out var gmIds):
                            var parentMemberG = Member.Get(new MemberHandle(gmIds[0]));
                            var groups = parentMemberG?.AllGroups();
                            obj = groups != null && groups.Count > 0
                                ? GroupMember.Get(groups[0]) : null;
                            break;
                        case "GridLine" when args.Length == 1 && currentJob != null:
                            // Strips double then single quotes, so GridLine("A") and GridLine('A')
                            // both look up A.
                            string gridLineName = args[0].Trim('\"').Trim('\'');
                            GridLine.RefreshDatabaseTable();
                            // The grid line table is refreshed first; the first line with that
                            // exact name wins, and the inner break leaves only the foreach.
                            foreach (GridLineHandle gridLineHandle in currentJob!.GetGridLineHandles())
                            {
                                GridLine? gridLine = GridLine.Get(gridLineHandle);
                                if (gridLine?.Name == gridLineName)
                                {
                                    obj = gridLine;
                                    break;
                                }
                            }
                            break;
                        case "UserDefinedConnection" when args.Length == 1:
                            string udcDescription = args[0].Trim('\"').Trim('\'');
                            obj = UserDefinedConnection.Find(udcDescription);
                            break;
                        case "CustomPropertySchema" when args.Length == 1:
                            string itemTypeString = args[0].Trim('\"').Trim('\'');
                            // Case-insensitive enum parse; an unknown item type leaves obj null.
                            if (Enum.TryParse(itemTypeString, true, out CustomPropertyItemType itemType))
                                obj = CustomPropertySchema.Get(itemType);
                            break;
                        case "Drawing" when args.Length == 2:
                            string tableString = args[0].Trim('\"').Trim('\'');
                            // A numeric second argument is used as a drawing index; any other text
                            // is passed as the drawing identifier.
                            if (Enum.TryParse(tableString, true, out TableWithDrawings tableWithDrawings))
                            {
                                string drawingIdentifier = args[1].Trim('\"').Trim('\'');
                                if (int.TryParse(drawingIdentifier, out int drawingIndex))
                                    obj = Drawing.Get(new DesignData.SDS2.Database.DrawingHandle(tableWithDrawings, drawingIndex));
                                else
                                    obj = Drawing.Get(tableWithDrawings, drawingIdentifier);
                            }
                            break;
                    }
                }
                catch
                {
                    // Constructor failed — fall through to no-arg attempt
                }

                // No-arg attempt (works for job objects, variables, etc.)
                if (obj == null && args.Length == 0)
                {
                    // Runs only for empty parentheses, after a failed or thrown lookup. It
                    // searches every loaded assembly for a public concrete type with that simple
                    // name under DesignData.SDS2 and CadApi.Namespace that has no Handle property.
                    // Assemblies that load partly still contribute their loadable types.
                    var allTypes = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a =>
                        {
                            try { return a.GetTypes(); }
                            catch (ReflectionTypeLoadException e)
                            { return e.Types.Where(t => t != null).Cast<Type>(); }
                            catch { return Array.Empty<Type>(); }
                        })
                        .Where(t =>
                            t.Name == typeName
                            && !t.IsAbstract && !t.IsInterface && t.IsPublic
                            && t.FullName?.StartsWith("DesignData.SDS2.", StringComparison.Ordinal) == true
                            && t.Namespace?.StartsWith(CadApi.Namespace, StringComparison.Ordinal) == true
                            && t.GetProperty("Handle") == null)
                        .ToList();

                    // The first type whose static parameterless Get runs without throwing wins,
                    // even if Get returns null; a throwing Get moves on to the next type.
                    foreach (var t in allTypes)
                    {
                        var getMethod = t.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
                        if (getMethod == null) continue;
                        try { obj = getMethod.Invoke(null, null); break; }
                        catch { continue; }
                    }
                }
            }
        }

        // Null when nothing matched, parsing failed, or a lookup threw.
        return obj;

        // Captures args; succeeds only with exactly count entries that all parse as ints, e.g.
        // count 2 with "5, x" fails. Callers read values only when it returns true.
        bool TryParseArgs(int count, out int[] values)
        {
            values = new int[count];
            if (args.Length != count)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (!int.TryParse(args[i], out values[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
