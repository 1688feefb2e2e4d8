using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Exceptions;
using System;
using DesignData.SDS2.Model;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using ModelContextProtocol;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using DesignData.SDS2.Primitives;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    public static async Task<List<string>> IntrospectExpressionToplevelDescriptions()
    {
        return await EnqueueOnMainThread(() =>
        {
            var descriptions = new List<string>();
            // The count is written into the returned text, so with 5 members the first entry reads
            // "Member(1..5)" and the caller sees the valid 1-based range.
            int memberCount = Instance.MemberCount();
            // With no members in the model, only the forms that need no member are offered.
            if (memberCount > 0)
            {
                descriptions.Add($"Member(1..{memberCount})                 — full member object");
                descriptions.Add($"MemberBrief(1..{memberCount})            — lightweight member summary");
                descriptions.Add("Material(memberNum, index)          — material on a member (0-based index)");
                descriptions.Add("Bolt(memberNum, index)              — bolt on a member (0-based index)");
                descriptions.Add("Weld(memberNum, index)              — weld on a member (0-based index)");
                descriptions.Add("Hole(memberNum, matIndex, holeIdx)  — hole on a material (all 0-based)");
            }
            // These three entries are added whether or not the model has members.
            descriptions.Add("Drawing(\"TableName\", \"name\") or Drawing(\"TableName\", index) — a drawing/sheet (TableName is a TableWithDrawings value, e.g. DetailSheet, GatherSheet, ErectionSheet)");
            descriptions.Add("TypeName()                          — any DesignData.* singleton with a no-arg Get() (e.g. Job())");
            descriptions.Add("Use ListAPITypes to discover all available DesignData types and their Get() signatures.");
            return descriptions;
        });
    }

    /// <summary>
    /// Builds a flat list of names that can be appended to the expression: ordinary properties,
    /// then CustomProperty(name) entries, then Python attribute entries.
    /// </summary>
    public static async Task<List<string>> IntrospectExpressionListMembers(string expression)
    {
        return await EnqueueOnMainThread(() =>
        {
            // Handle CustomProperty listing before generic expression resolution.
            if (expression.EndsWith(".CustomProperty", StringComparison.Ordinal))
            {
                string parent = expression[..^".CustomProperty".Length];
                object? parentObj = Instance.RetrieveObjectFromExpression(parent);
                if (parentObj == null)
                {
                    throw new McpProtocolException("Expression '" + parent + "' does not resolve to a valid object. The object or one of its properties does not exist or is null.");
                }
                var customNames = GetAvailableCustomPropertyNames(parentObj);
                // Unlike the general path below, an empty name list here is an error rather than
                // an empty result.
                if (customNames.Count == 0)
                {
                    throw new McpProtocolException("'" + parent + "' has no custom property schema, or none are defined.");
                }
                return customNames.Select(name => $"CustomProperty({name})").ToList();
            }

            var obj = Instance.RetrieveObjectFromExpression(expression);
            if (obj == null)
            {
                throw new McpProtocolException("Expression '" + expression + "' does not resolve to a valid object. The object or one of its properties does not exist or is null.");
            }
            // The property list is extended in place below, so custom and Python names always come
            // after the ordinary properties.
            List<string> propertyList = Instance.GetPropertyListForObject(obj);

            // Merge custom property names into the properties list.
            var customPropertyNames = GetAvailableCustomPropertyNames(obj);
            if (customPropertyNames.Count > 0)
            {
                propertyList.AddRange(customPropertyNames.Select(name => $"CustomProperty({name})"));
            }

            // Direct DynamicPython object — enumerate its attribute names.
            if (obj is DynamicPython dynPy)
            {
                // Attribute names are shown wrapped as PythonProperty(name) so they can be used
                // directly in a follow-up expression.
                var attrNames = dynPy.ListAttributeNames();
                if (attrNames.Count > 0)
                    propertyList.AddRange(attrNames.Select(name => $"PythonProperty({name})"));
                else
                    propertyList.Add("PythonProperty(name) - dynamic Python attribute on a custom member's PythonObject; no non-underscore attribute names were found via dir()");
            }
            else
            {
                // Check for a PythonObject property that is a DynamicPython.
                var pythonObjectProperty = obj.GetType().GetProperties()
                    .Where(p => p.Name == "PythonObject")
                    .FirstOrDefault();
                if (pythonObjectProperty?.GetValue(obj) is DynamicPython pyObj)
                {
                    var attrNames = pyObj.ListAttributeNames();
                    // Here an empty attribute list adds nothing; the names are prefixed with
                    // "PythonObject." because they sit one step below the resolved object.
                    if (attrNames.Count > 0)
                        propertyList.AddRange(attrNames.Select(name => $"PythonObject.PythonProperty({name})"));
                }
            }

            return propertyList;
        });
    }

    public static async Task<string> IntrospectExpressionValue(string expression)
    {
        return await EnqueueOnMainThread(() =>
        {
            var obj = Instance.RetrieveObjectFromExpression(expression);
            if (obj == null)
            {
                throw new McpProtocolException("Expression '" + expression + "' does not resolve to a valid object. The object or one of its properties does not exist or is null.");
            }
            // The value is whatever the resolved object's ToString gives; no formatting is applied
            // here.
            return obj.ToString()!;
        });
    }

    public static async Task<bool> IntrospectExpressionIsRichObject(string expression)
    {
        return await EnqueueOnMainThread(() =>
        {
            var obj = Instance.RetrieveObjectFromExpression(expression);
            if (obj == null)
            {
                throw new McpProtocolException("Expression '" + expression + "' does not resolve to a valid object. The object or one of its properties does not exist or is null.");
            }
            var type = obj.GetType();
            // An object counts as rich only when its type comes from an assembly whose full name
            // contains "DesignData.SDS2"; strings, numbers and other runtime types give false.
            if (type.Assembly.FullName != null && type.Assembly.FullName.Contains("DesignData.SDS2"))
            {
                return true;
            }
            return false;
        });
    }

    // Listing of all stored resources.
    public static async Task<List<ResourceSummary>> ListStoredResources(string? kindFilter)
    {
        Task<List<ResourceSummary>> task = new(() =>
        {
            IEnumerable<StoredResource> resources = storedResources.Values;
            if (!string.IsNullOrWhiteSpace(kindFilter))
            {
                // The filter is trimmed and lower-cased and then compared ordinally, so "
                // Shape-List " matches only resources whose Kind is exactly "shape-list".
                string normalizedFilter = kindFilter.Trim().ToLowerInvariant();
                resources = resources.Where(e => string.Equals(e.Kind, normalizedFilter, StringComparison.Ordinal));
            }

            // Newest resources come first.
            return resources
                .OrderByDescending(e => e.CreatedAtUtc)
                .Select(e => new ResourceSummary(e.ResourceUri, e.Kind, e.JobId, e.CreatedAtUtc, e.ItemCount))
                .ToList();
        });

        lock (Instance.todo) { Instance.todo.Enqueue(task); }
        return await task;
    }

    public static async Task<object> ReadStoredResource(string resourceUri)
    {
        Task<object> task = new(() =>
        {
            if (!storedResources.TryGetValue(resourceUri, out StoredResource? resource))
            {
                throw new McpProtocolException("Resource '" + resourceUri + "' not found.");
            }

            // The payload object is returned as stored, alongside its bookkeeping fields.
            return new Dictionary<string, object?>
            {
                ["ResourceUri"] = resource.ResourceUri,
                ["Kind"] = resource.Kind,
                ["JobId"] = resource.JobId,
                ["CreatedAtUtc"] = resource.CreatedAtUtc,
                ["ItemCount"] = resource.ItemCount,
                ["Metadata"] = resource.Metadata,
                ["Payload"] = resource.Payload
            };
        });

        lock (Instance.todo) { Instance.todo.Enqueue(task); }
        return await task;
    }

    public static async Task<Dictionary<string, object?>> DeleteStoredResource(string resourceUri)
    {
        Task<Dictionary<string, object?>> task = new(() =>
        {
            // Deleting an unknown URI is not an error; it returns Deleted = false.
            bool removed = storedResources.Remove(resourceUri);
            return new Dictionary<string, object?>
            {
                ["ResourceUri"] = resourceUri,
                ["Deleted"] = removed
            };
        });

        lock (Instance.todo) { Instance.todo.Enqueue(task); }
        return await task;
    }



    /// <summary>
    /// Checks run in order: blank URI, unknown URI, wrong kind, then wrong payload type, each
    /// raising its own protocol error. It does no queueing itself, so callers invoke it from inside
    /// work already running on the main thread.
    /// </summary>
    private static T GetResourcePayload<T>(string uri, string expectedKind) where T : class
    {
        if (string.IsNullOrWhiteSpace(uri))
            throw new McpProtocolException($"Resource URI is required (expected kind: '{expectedKind}').");
        if (!storedResources.TryGetValue(uri, out StoredResource? resource))
            throw new McpProtocolException($"Resource '{uri}' not found.");
        if (!string.Equals(resource.Kind, expectedKind, StringComparison.Ordinal))
            throw new McpProtocolException($"Resource kind must be '{expectedKind}' but was '{resource.Kind}'.");
        if (resource.Payload is not T payload)
            throw new McpProtocolException($"Resource payload for '{uri}' is not {typeof(T).FullName}.");
        return payload;
    }

    public static async Task<ShapePropertiesData> GetShapeProperties(string sectionSize, string? gradeName = null)
    {
        return await EnqueueOnMainThread(() =>
        {
            // The job check comes before argument checks, so with no current job even a blank
            // sectionSize reports the job error.
            RequireCurrentJob();
            if (string.IsNullOrWhiteSpace(sectionSize))
            {
                throw new McpProtocolException("sectionSize is required.");
            }

            MaterialFile materialFile = MaterialFile.Get();
            Shape shape;
            try
            {
                // The material file's lookup signals an unknown section with
                // InvalidValueException, which is turned into a protocol error here.
                shape = materialFile.Find(sectionSize);
            }
            catch (InvalidValueException)
            {
                throw new McpProtocolException("Could not find shape for " + sectionSize);
            }
            
            SteelGrade? grade = null;
            if (!string.IsNullOrWhiteSpace(gradeName))
            {
                var family = GetShapeFamily(shape);
                // A shape with no known family skips the grade lookup, so the grade name is
                // ignored and the build below then throws for that unsupported shape type.
                if (family != null)
                {
                    // A grade name that is not in the family's list is an error, not a silent
                    // null.
                    grade = FindSteelGrade(family.Value, gradeName)
                        ?? throw new McpProtocolException("Could not find grade for " + gradeName);
                }
            }
            
            return BuildShapeProperties(shape, grade);
        });
    }

    public static async Task<ShapeListResource> GetShapes(ShapeFamily family, int previewCount)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            List<ShapeListEntry> allEntries = GatherShapeListEntries();
            // ShapeFamily.None means no filter: every gathered entry is kept.
            List<ShapeListEntry> filteredEntries = family == ShapeFamily.None
                ? allEntries
                : allEntries.Where(entry => entry.Family == family).ToList();

            Dictionary<string, object?>? metadata = family != ShapeFamily.None
                ? new Dictionary<string, object?> { ["Family"] = family.ToString() }
                : new Dictionary<string, object?>();
            // The whole filtered list is stored, not just the preview, so GetShapePropertiesBatch
            // can later read every entry by this URI under kind "shape-list".
            string resourceUri = StoreResource("shape-list", filteredEntries, filteredEntries.Count, metadata);
            // A negative preview count is clamped to zero; with previewCount -3 the preview is
            // empty but the total count and URI are still returned.
            int count = Math.Max(previewCount, 0);
            return new ShapeListResource(filteredEntries.Count, filteredEntries.Take(count).ToList(), resourceUri);
        });
    }

    public static async Task<ShapePropertiesResource> GetShapePropertiesBatch(
        string shapeListResource, int previewCount, string? gradeName = null)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            // Only a resource stored with kind "shape-list" and a List<ShapeListEntry> payload is
            // accepted, which is what GetShapes stores.
            var shapeEntries = GetResourcePayload<List<ShapeListEntry>>(shapeListResource, "shape-list");

            MaterialFile materialFile = MaterialFile.Get();
            List<ShapePropertiesData> allProperties = [];

            foreach (ShapeListEntry entry in shapeEntries)
            {
                Shape shape;
                try
                {
                    // One unknown section stops the whole batch with an error, and no result
                    // resource is stored.
                    shape = materialFile.Find(entry.SectionSize);
                }
                catch (InvalidValueException)
                {
                    throw new McpProtocolException("Could not find shape for section " + entry.SectionSize + ".");
                }

                SteelGrade? grade = null;
                if (!string.IsNullOrWhiteSpace(gradeName))
                {
                    // The family comes from the stored entry rather than from the shape found now.
                    grade = FindSteelGrade(entry.Family, gradeName)
                        ?? throw new McpProtocolException("Could not find grade for " + gradeName);
                }

                allProperties.Add(BuildShapeProperties(shape, grade));
            }

            // The metadata records the source list URI and the grade name, which is null when no
            // grade was given.
            string resourceUri = StoreResource("shape-properties-list", allProperties,
                allProperties.Count,
                new Dictionary<string, object?>
                {
                    ["InputResourceUri"] = shapeListResource,
                    ["GradeName"] = gradeName
                });

            int count = Math.Max(previewCount, 0);
            return new ShapePropertiesResource(allProperties.Count,
                allProperties.Take(count).ToList(), resourceUri);
        });
    }

    public static async Task<List<SteelGradeData>> ListSteelGradesForFamily(ShapeFamily family)
    {
        return await EnqueueOnMainThread(() =>
        {
            RequireCurrentJob();
            var result = new List<SteelGradeData>();
            // ShapeFamily.None and any family without a mapped grade list give an empty result.
            foreach (SteelGrade grade in GetSteelGradesForFamily(family))
            {
                result.Add(new SteelGradeData(grade.Name, grade.Fy, grade.Fu, grade.GradeType));
            }
            return result;
        });
    }

    /// <summary>
    /// Several families share one grade list. Families not listed here, including ShapeFamily.None,
    /// get an empty list, so FindSteelGrade returns null for them.
    /// </summary>
    private static SteelGradeList GetSteelGradesForFamily(ShapeFamily family)
    {
        // The job is fetched on every call, so FindSteelGrade in a batch fetches it once per
        // entry.
        DesignData.SDS2.Setup.Job job = DesignData.SDS2.Setup.Job.Get();
        return family switch
        {
            ShapeFamily.WideFlange => job.RolledSectionSteelGrades,
            ShapeFamily.WeldedWideFlange => job.RolledSectionSteelGrades,
            ShapeFamily.WeldedBox => job.RolledSectionSteelGrades,
            ShapeFamily.SFlange => job.RolledSectionSteelGrades,
            ShapeFamily.Joist => job.RolledSectionSteelGrades,
            ShapeFamily.Cruciform => job.RolledSectionSteelGrades,
            ShapeFamily.Rail => job.RolledSectionSteelGrades,
            ShapeFamily.Angle => job.AngleShapeSteelGrades,
            ShapeFamily.Channel => job.ChannelShapeSteelGrades,
            ShapeFamily.STee => job.TeeShapeSteelGrades,
            ShapeFamily.WTee => job.TeeShapeSteelGrades,
            ShapeFamily.Pipe => job.PipeShapeSteelGrades,
            ShapeFamily.Tube => job.TubeShapeSteelGrades,
            ShapeFamily.RoundBar => job.MiscSteelGrades,
            ShapeFamily.ColdFormedChannel => job.PlateSteelGrades,
            ShapeFamily.ColdFormedZ => job.PlateSteelGrades,
            ShapeFamily.BeadedFlat => job.PlateSteelGrades,
            ShapeFamily.Clevis => job.TurnbuckleAndClevisSteelGrades,
            ShapeFamily.Turnbuckle => job.TurnbuckleAndClevisSteelGrades,
            _ => new SteelGradeList()
        };
    }

    /// <summary>
    /// Returns the first grade whose name matches ignoring case, so "gr50" finds "GR50"; null when
    /// no grade in the family's list matches.
    /// </summary>
    private static SteelGrade? FindSteelGrade(ShapeFamily family, string gradeName)
    {
        foreach (SteelGrade grade in GetSteelGradesForFamily(family))
        {
            if (string.Equals(grade.Name, gradeName, StringComparison.OrdinalIgnoreCase))
            {
                return grade;
            }
        }

        return null;
    }

    private static List<ShapeListEntry> GatherShapeListEntries()
    {
        var shapeEntries = new List<ShapeListEntry>();
        // Duplicates are keyed on family plus section size, ignoring case: a second
        // "WideFlange:w10x12" after "WideFlange:W10X12" is dropped, while the same size in two
        // families is kept twice.
        var seenShapes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        MaterialFile materialFile = MaterialFile.Get();
        ShapeList shapes = materialFile.AllShapes();
        for (int index = 0; index < shapes.Count; index++)
        {
            Shape shape = shapes[index];
            ShapeFamily? family = GetShapeFamily(shape);
            // Shapes whose type maps to no family are left out of the list entirely.
            if (family == null)
            {
                continue;
            }
            if (!seenShapes.Add(family.Value.ToString() + ":" + shape.SectionSize))
            {
                continue;
            }
            shapeEntries.Add(new ShapeListEntry(shape.SectionSize, family.Value, shape.IsAvailable, GetWeightPerUnitFoot(shape), shape.SourceReference));
        }

        // Round bars come from a separate list and share the same key set, so a round bar already
        // seen in AllShapes is not added again.
        RoundBarShapeList roundBars = materialFile.AllRoundBars();
        for (int index = 0; index < roundBars.Count; index++)
        {
            RoundBarShape roundBar = roundBars[index];
            if (!seenShapes.Add(ShapeFamily.RoundBar.ToString() + ":" + roundBar.SectionSize))
            {
                continue;
            }
            shapeEntries.Add(new ShapeListEntry(roundBar.SectionSize, ShapeFamily.RoundBar, roundBar.IsAvailable, GetWeightPerUnitFoot(roundBar), roundBar.SourceReference));
        }

        // Entries are sorted by section size alone, ignoring case; List.Sort is not stable, so
        // equal sizes from different families may appear in either order.
        shapeEntries.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.SectionSize, right.SectionSize));
        return shapeEntries;
    }

    /// <summary>
    /// Dispatches on the runtime shape type; the grade is passed only to builders that take one, so
    /// for round bars, rails, beaded flats, clevises and turnbuckles a requested grade is checked
    /// but not used.
    /// </summary>
    private static ShapePropertiesData BuildShapeProperties(Shape shape, SteelGrade? grade = null)
    {
        return shape switch
        {
            WideFlangeShape wideFlange => BuildWideFlangeProperties(wideFlange, grade),
            SFlangeShape sFlange => BuildSFlangeProperties(sFlange, grade),
            ChannelShape channel => BuildChannelProperties(channel, grade),
            WTeeShape wtee => BuildWTeeProperties(wtee, grade),
            STeeShape stee => BuildSTeeProperties(stee, grade),
            AngleShape angle => BuildAngleProperties(angle, grade),
            TubeShape tube => BuildTubeProperties(tube, grade),
            PipeShape pipe => BuildPipeProperties(pipe, grade),
            RoundBarShape roundBar => BuildRoundBarProperties(roundBar),
            WeldedWideFlangeShape weldedWideFlange => BuildWeldedWideFlangeProperties(weldedWideFlange, grade),
            WeldedBoxShape weldedBox => BuildWeldedBoxProperties(weldedBox, grade),
            JoistShape joist => BuildJoistProperties(joist, grade),
            RailShape rail => BuildRailProperties(rail),
            ColdFormedChannelShape cfc => BuildColdFormedChannelProperties(cfc, grade),
            ColdFormedZShape cfz => BuildColdFormedZProperties(cfz, grade),
            CruciformShape cruciform => BuildCruciformProperties(cruciform, grade),
            BeadedFlatShape beaded => BuildBeadedFlatProperties(beaded),
            ClevisShape clevis => BuildClevisProperties(clevis),
            TurnbuckleShape turnbuckle => BuildTurnbuckleProperties(turnbuckle),
            _ => throw new McpProtocolException(
                "Unsupported shape type for '" + shape.SectionSize + "'.")
        };
    }

    /// <summary>
    /// Covers the same shape types as BuildShapeProperties; null marks a shape that
    /// GatherShapeListEntries skips and GetShapeProperties cannot build.
    /// </summary>
    private static ShapeFamily? GetShapeFamily(Shape shape)
    {
        return shape switch
        {
            WideFlangeShape => ShapeFamily.WideFlange,
            SFlangeShape => ShapeFamily.SFlange,
            AngleShape => ShapeFamily.Angle,
            ChannelShape => ShapeFamily.Channel,
            TubeShape => ShapeFamily.Tube,
            PipeShape => ShapeFamily.Pipe,
            RoundBarShape => ShapeFamily.RoundBar,
            WeldedWideFlangeShape => ShapeFamily.WeldedWideFlange,
            WeldedBoxShape => ShapeFamily.WeldedBox,
            STeeShape => ShapeFamily.STee,
            WTeeShape => ShapeFamily.WTee,
            JoistShape => ShapeFamily.Joist,
            RailShape => ShapeFamily.Rail,
            ColdFormedChannelShape => ShapeFamily.ColdFormedChannel,
            ColdFormedZShape => ShapeFamily.ColdFormedZ,
            CruciformShape => ShapeFamily.Cruciform,
            BeadedFlatShape => ShapeFamily.BeadedFlat,
            ClevisShape => ShapeFamily.Clevis,
            TurnbuckleShape => ShapeFamily.Turnbuckle,
            _ => null
        };
    }
}
