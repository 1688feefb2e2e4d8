/*
 * Three main-thread tool calls for a modelling job, each run through EnqueueOnMainThread. The
 * first finds a named straight gridline and builds a plane from its coordinate system. It keeps
 * every member whose two end locations lie on that plane, and for finite gridlines also inside its
 * 2D view bounds, then stores the member indices as a resource. The second uses reflection over
 * known and loaded assemblies to list classes with a public static Get method, formatted as usable
 * expressions or bare signatures. The third strips namespace prefixes and evaluates an expression
 * inside a read-only transaction, returning an enum name, a primitive, a type name, "(not set)" or
 * indented JSON.
 */
using System.Reflection;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using ModelContextProtocol;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    /// <summary>
    /// Throws McpProtocolException when the gridline is missing, curved or has a degenerate plane;
    /// otherwise returns whatever StoreResource produces for the collected indices.
    /// </summary>
    public static async Task<string> GetMemberIdsOnStraightGridline(string gridlineName)
    {
        return await EnqueueOnMainThread(() => {
            RequireCurrentJob();
            var resultIndices = new List<int>();

            DesignData.SDS2.Model.GridLine.RefreshDatabaseTable();

            DesignData.SDS2.Model.GridLine? gridLine = null;
            // Linear search where the first exact, case-sensitive match wins, so "Grid A" never
            // matches "grid a" and later duplicates are ignored.
            foreach (var glHandle in currentJob!.GetGridLineHandles())
            {
                var gl = DesignData.SDS2.Model.GridLine.Get(glHandle);
                if (gl == null) continue;
                if (string.Equals(gl.Name, gridlineName, StringComparison.Ordinal))
                {
                    gridLine = gl;
                    break;
                }
            }

            if (gridLine == null)
                throw new McpProtocolException($"Gridline {gridlineName} not found.");

            // The grid type is classified by its enum name text: any name containing "Curved" or
            // "Arc" in any case is rejected, and "Finite" anywhere marks a bounded gridline.
            var gridType = gridLine.GridType.ToString();
            if (gridType.Contains("Curved", StringComparison.OrdinalIgnoreCase)
                || gridType.Contains("Arc", StringComparison.OrdinalIgnoreCase))
                throw new McpProtocolException($"Gridline {gridlineName} is a curved gridline (type: {gridType}).");

            var isFinite = gridType.Contains("Finite", StringComparison.OrdinalIgnoreCase);

            // Get the gridline's plane from its coordinate system
            var cs = gridLine.ToGlobalCoordinates;
            var vb = gridLine.ViewBounds2D;
            // The plane passes through the coordinate system origin with its Z axis as normal, so
            // the gridline is treated as lying in its local XY plane.
            var planeNormal = new Vector3DData(cs.ZAxis.X, cs.ZAxis.Y, cs.ZAxis.Z);
            var planePoint = new Point3DData(cs.Origin.X, cs.Origin.Y, cs.Origin.Z);

            GeometryUtils.Plane3D plane;
            try
            {
                plane = GeometryUtils.Plane3D.FromNormalAndPoint(planeNormal, planePoint);
            }
            catch
            {
                // Any exception from plane construction is reported this way, and the original
                // exception is not attached.
                throw new McpProtocolException($"Gridline {gridlineName} has a degenerate plane.");
            }

            // Cache CS vectors for range check projection
            var xAx = cs.XAxis.X; var xAy = cs.XAxis.Y; var xAz = cs.XAxis.Z;
            var yAx = cs.YAxis.X; var yAy = cs.YAxis.Y; var yAz = cs.YAxis.Z;
            var cOx = cs.Origin.X; var cOy = cs.Origin.Y; var cOz = cs.Origin.Z;

            // The read-only transaction stays open for the whole member loop and is disposed when
            // the lambda returns.
            using var rtran = new ReadOnlyTransaction(currentJob, false);
            rtran.RefreshTable(Table.Member);

            foreach (var mHandle in currentJob!.Members)
            {
                var member = MemberBrief.Get(mHandle);
                if (member == null) continue;

                var leftLoc = member.Left?.Location;
                var rightLoc = member.Right?.Location;
                // Members lacking either end, or a location on either end, are skipped rather than
                // reported.
                if (leftLoc == null || rightLoc == null) continue;

                Point3DData leftPoint = new((double)leftLoc.X, (double)leftLoc.Y, (double)leftLoc.Z);
                Point3DData rightPoint = new((double)rightLoc.X, (double)rightLoc.Y, (double)rightLoc.Z);

                // Both endpoints must lie on the plane within DefaultTolerance, so a member that
                // only crosses or touches the plane at one end is excluded.
                var onPlane = GeometryUtils.Geometry.SegmentOnPlane(leftPoint, rightPoint, plane, GeometryUtils.Geometry.DefaultTolerance);
                if (!onPlane) continue;

                // Range check for finite gridlines
                if (isFinite)
                {
                    // U and V are dot products of (point − origin) with the coordinate system's X
                    // and Y axes. Example: origin (10,0,0), X axis (1,0,0), Y axis (0,0,1), point
                    // (14,0,3) gives U=4, V=3, which are then compared with ViewBounds2D.
                    var leftProjU = (leftPoint.X - cOx) * xAx + (leftPoint.Y - cOy) * xAy + (leftPoint.Z - cOz) * xAz;
                    var leftProjV = (leftPoint.X - cOx) * yAx + (leftPoint.Y - cOy) * yAy + (leftPoint.Z - cOz) * yAz;
                    var rightProjU = (rightPoint.X - cOx) * xAx + (rightPoint.Y - cOy) * xAy + (rightPoint.Z - cOz) * xAz;
                    var rightProjV = (rightPoint.X - cOx) * yAx + (rightPoint.Y - cOy) * yAy + (rightPoint.Z - cOz) * yAz;

                    const double bt = GeometryUtils.Geometry.DefaultTolerance;
                    // Each coordinate is compared against the min/max bounds with tolerance bt.
                    // Both endpoints must pass, so a member extending past the gridline's end is
                    // dropped even if it lies on the plane.
                    var leftInBounds = FloatMathUtils.FloatMath.Fge(leftProjU, vb.MinX, bt) && FloatMathUtils.FloatMath.Fle(leftProjU, vb.MaxX, bt)
                        && FloatMathUtils.FloatMath.Fge(leftProjV, vb.MinY, bt) && FloatMathUtils.FloatMath.Fle(leftProjV, vb.MaxY, bt);
                    var rightInBounds = FloatMathUtils.FloatMath.Fge(rightProjU, vb.MinX, bt) && FloatMathUtils.FloatMath.Fle(rightProjU, vb.MaxX, bt)
                        && FloatMathUtils.FloatMath.Fge(rightProjV, vb.MinY, bt) && FloatMathUtils.FloatMath.Fle(rightProjV, vb.MaxY, bt);

                    if (!leftInBounds || !rightInBounds) continue;
                }

                // Only the handle's index is kept, not the handle itself.
                resultIndices.Add(mHandle.Index);
            }

            // The count and the gridline name travel with the list as resource metadata.
            return StoreResource(
                "member-id-list",
                resultIndices,
                resultIndices.Count,
                new Dictionary<string, object?> { ["GridlineName"] = gridlineName }
            );
         }
        );
    }

    public static async Task<List<string>> ListAPITypes(string? namespaceFilter)
    {
        return await EnqueueOnMainThread(() =>
        {
            // A null or blank filter searches everything under "DesignData". "Model" becomes
            // "DesignData.Model", while "DesignData.SDS2.Model" is used unchanged.
            var prefix = "DesignData";
            if (!string.IsNullOrWhiteSpace(namespaceFilter))
            {
                var trimmed = namespaceFilter.Trim();
                prefix = trimmed.StartsWith("DesignData", StringComparison.Ordinal)
                    ? trimmed
                    : $"DesignData.{trimmed}";
            }

            // AppDomain assemblies may not yet be fully initialized from main thread —
            // use known assembly types as anchors to ensure hierarchy is loaded
            var knownAssemblies = new[]
            {
                typeof(DesignData.SDS2.Database.Job).Assembly,       // Database
                typeof(DesignData.SDS2.Model.Member).Assembly,    // Model
                typeof(DesignData.SDS2.Setup.Job).Assembly,     // Setup
                typeof(DesignData.SDS2.Detail.Drawing).Assembly, // Detail
            };

            // Known assemblies come first and Distinct drops the same assembly object seen again
            // in the AppDomain list, so each assembly is scanned once.
            var assemblies = knownAssemblies
                .Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Distinct();

            var results = new List<string>();
            var targetTypes = assemblies
                .SelectMany(a =>
                {
                    // On a partial load failure, the types that did load are still scanned; any
                    // other exception contributes no types from that assembly.
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(tt => tt != null).Cast<Type>(); }
                    catch { return Array.Empty<Type>(); }
                })
                .Where(type =>
                {
                    if (!type.IsClass) return false;
                    if (type.Namespace == null) return false;
                    // This is a plain string prefix test, so the prefix "DesignData.SDS2.Mod" also
                    // matches the namespace "DesignData.SDS2.Model".
                    if (!type.Namespace.StartsWith(prefix)) return false;
                    // Any overload named Get qualifies, whatever its parameters or return type.
                    var hasGet = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.Name == "Get");
                    if (!hasGet) return false;
                    return true;
                })
                .OrderBy(type => type.FullName);

            foreach (var type in targetTypes.ToList())
            {
                var getMethods = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "Get")
                    .ToList();

                if (getMethods.Count == 0) continue;

                // Check for a known collection access syntax
                if (_apiExpressionSyntax.TryGetValue(type.Name, out var syntax))
                {
                    results.Add($"GetAPIProperty {syntax}.Property   [{type.FullName ?? type.Name}]");
                    continue;
                }

                // Skip built-in Dictionary — replaced by the enriched entry below
                if (type.Name == "CustomPropertyMap") continue;

                // Fallback: show Get signature (not yet supported)
                var sigParts = getMethods.Select(m =>
                {
                    // Parameters are shown with short type names, so Get(int index) renders as
                    // "Get(Int32 index)", and overloads are joined with ", ".
                    var pars = m.GetParameters();
                    if (pars.Length == 0) return "Get()";
                    var parList = string.Join(", ", pars.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                    return $"Get({parList})";
                });

                results.Add($"{type.FullName ?? type.Name}  ->  {string.Join(", ", sigParts)}  [not yet supported in GetAPIProperty]");
            }

            // Add computed/virtual properties from Model assembly DTOs that are evaluated
            // by RetrieveValueFromDotExpression rather than traditional Get() methods
            if (prefix == "DesignData" || prefix.StartsWith("DesignData.SDS2.Model"))
            {
                results.Add("GetAPIProperty Bolt(memberNum, boltIdx).Property   [via Member.GetBolts()]");
                results.Add("GetAPIProperty Weld(memberNum, weldIdx).Property   [via Member.GetWelds()]");
                results.Add("GetAPIProperty Member(memberNum).CustomProperty(\"Name\")   [looks up a single job-defined custom property by name; works on any type with a CustomPropertyMapHandle — Member, MemberBrief, Material, Bolt, Weld, Hole, GroupMember]");
                results.Add("GetAPIProperty Member(memberNum).PythonObject.PythonProperty(\"name\")   [looks up a dynamic Python attribute by name on a custom member's PythonObject; name is implementation-specific, see the custom member type's Python source]");
            }

            if (results.Count == 0)
            {
                // An empty search still returns a one-element list naming the prefix searched.
                results.Add($"[No types found under {prefix}]");
            }

            return results;
        });
    }

    public static async Task<object?> GetAPIProperty(string expression)
    {
        return await EnqueueOnMainThread(() =>
        {
            // Guard against empty/whitespace expressions.
            if (string.IsNullOrWhiteSpace(expression))
            {
                // Rejecting blank input before RequireCurrentJob lets the usage hint appear even
                // when no job is open.
                const string Msg = "Expression cannot be empty or whitespace. Usage: GetAPIProperty(\"Expression\") e.g. GetAPIProperty(\"Member(18).Piecemark\")\nUse ListAPITypes to discover root types, IntrospectExpressionListMembers to explore properties.";
                throw new McpProtocolException(Msg);
            }

            RequireCurrentJob();

            // Strip common SDS2 namespace prefixes that agents sometimes include — the evaluator
            // already searches these namespaces automatically, so prefixed expressions fail.
            foreach (var prefix in _namespaceStripPrefixes)
            {
                // Only the first matching prefix is stripped, so the order of
                // _namespaceStripPrefixes matters when one prefix starts with another.
                if (expression.StartsWith(prefix, StringComparison.Ordinal))
                {
                    expression = expression.Substring(prefix.Length);
                    break;
                }
            }

            using (var roTransaction = new ReadOnlyTransaction(currentJob!, false)) {
                // Evaluation, null handling and serialization all happen while this transaction is
                // open.
                roTransaction.RefreshTable(Table.Member);

                // Evaluate the expression
                Type? type;
                object? result;
                try
                {
                    result = Instance!.RetrieveObjectFromExpression(expression, out type);
                }
                catch (Exception engineEx)
                {
                    // The reported expression is the one left after prefix stripping, not
                    // necessarily what the caller sent.
                    throw new McpProtocolException($"Error evaluating expression '{expression}': {engineEx.Message}", engineEx);
                }

                if (result == null)
                {
                    // A null result whose reported type is Nullable<T>, such as int?, means the
                    // value is unset rather than an error. A null of any other type is treated as
                    // not found.
                    if (type is not null && Nullable.GetUnderlyingType(type) is not null) return "(not set)";
                    throw new McpProtocolException($"Expression '{expression}' not found or returned null.");
                }

                var valueType = result.GetType();
                if (valueType.IsEnum)
                {
                    // Enums are returned by name, not by numeric value.
                    return result.ToString();
                }

                // Primitives (string, bool, int, double, decimal) pass through directly
                if (valueType.IsPrimitive || result is string || result is decimal)
                {
                    // IsPrimitive covers bool, int, double, char and similar types. String and
                    // decimal are not primitive, hence the explicit checks.
                    return result;
                }

                // Type values → return their name
                if (result is Type typeResult) return typeResult.Name;

                // Complex object — serialize to JSON string.
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    // Engine objects may be cyclic: skip back-references and use a generous
                    // nesting limit so sub-expressions still serialize.
                    ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
                    MaxDepth = 128,
                };
                try
                {
                    // With IgnoreCycles, a back-reference is written as null instead of recursing.
                    // Only JsonException is caught here; other serializer exceptions propagate
                    // unchanged.
                    return System.Text.Json.JsonSerializer.Serialize(result, options);
                }
                catch (System.Text.Json.JsonException)
                {
                    // Complex object — provide actionable guidance
                    var properties = Instance!.GetPropertyListForObject(result!);
                    throw new McpProtocolException($"Object too complex to serialize directly. Use IntrospectExpressionListMembers('{expression}') to explore, then access a specific property. Available: {string.Join(", ", properties)}");
                }
            }
        }
        );
    }
}
