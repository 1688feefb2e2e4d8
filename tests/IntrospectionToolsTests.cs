/*
 * Tests the introspection tools and GetAPIProperty against one job built in memory. Expressions
 * start at a root such as Member(n), Material(member, index), Bolt(member, index),
 * GridLine("name") or Job(). They then walk properties and the special segments End(...),
 * CustomProperty(...) and PythonProperty(...). Tests check the text of values, the lists of what
 * an expression offers, and exact error wording. Each test opens the job first.
 */
using System.Text.Json;
using DesignData.SDS2.Model;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using Xunit;
using End = DesignData.SDS2.Model.MemberEnd;

namespace sds2_mcp.Tests;

/// <summary>The introspection tools and GetAPIProperty, which walk the stand-in by reflection.</summary>
[Collection("server")]
public class IntrospectionToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Beam 1 with a material, a bolt, two ends and custom properties; custom member 2 with a Python
    /// object; grid line A. The job defines two member custom properties, one of them set on the beam.
    /// </summary>
    private static void OpenJob()
    {
        var job = new DesignData.SDS2.Database.Job { Name = "introspection" };
        job.Setup.Sequences.Add(new Sequence { Name = "Seq 1" });
        // The member schema defines two custom properties, but the beam sets only Erector.Order,
        // so Note reads as unset.
        job.Setup.CustomPropertySchemas[CustomPropertyItemType.Member] = new CustomPropertySchema
        {
            new() { Name = "Erector.Order", ValueType = CustomPropertyValueType.Double },
            new() { Name = "Note", ValueType = CustomPropertyValueType.String },
        };
        job.GridLineList.Add(new GridLine { Name = "A", GridType = GridType.StraightFinite });
        // The double 3.0 prints as "3" when read through GetAPIProperty.
        var map = new CustomPropertyMap { ItemType = CustomPropertyItemType.Member, Values = { ["Erector.Order"] = 3.0 } };
        var beam = new Member
        {
            Handle = new(1), Piecemark = "B1",
            Left = new End { Location = new() { X = 12.5 } }, Right = new End { Location = new() { X = 252.5 } },
            CustomPropertyMapHandle = new(map),
            Materials = { new Material { Weight = 30.25 } },
            Bolts = { new Bolt() },
        };
        // Member 2 carries a Python object with one attribute, walkside, which only PythonProperty
        // reaches.
        var rail = new PythonMember
        {
            Handle = new(2),
            PythonObject = new DynamicPython { Attributes = { ["walkside"] = "left" } },
        };
        job.MemberList.AddRange([beam, rail]);
        McpServerFixture.Open(job);
    }

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    /// <summary>
    /// Returns the tool's plain text result, not JSON.
    /// </summary>
    private Task<string> Property(string expression) => server.CallTextAsync("GetAPIProperty", new { expression });

    [Fact]
    public async Task IntrospectExpressionToplevelDescriptions_gives_the_member_range_and_only_the_memberless_forms_for_an_empty_job()
    {
        OpenJob();
        // Nine descriptions; the member forms show the range 1..2 taken from the job's member
        // handles.
        var descriptions = Strings(await server.CallJsonAsync("IntrospectExpressionToplevelDescriptions"));
        // Reopening an empty job lets the same tool be compared with no members present.
        McpServerFixture.Open(new DesignData.SDS2.Database.Job { Name = "empty" });
        var none = await server.CallJsonAsync("IntrospectExpressionToplevelDescriptions");

        Assert.Equal(9, descriptions.Length);
        Assert.StartsWith("Member(1..2) ", descriptions[0]);
        Assert.StartsWith("MemberBrief(1..2) ", descriptions[1]);
        // With no members, only the last three forms remain, and they read exactly as before.
        Assert.Equal(descriptions[^3..], Strings(none));
    }

    [Fact]
    public async Task ListAPITypes_lists_the_roots_with_a_Get_and_filters_by_namespace()
    {
        OpenJob();

        // An empty filter lists every root type that has a Get form.
        var all = Strings(await server.CallJsonAsync("ListAPITypes", new { namespaceFilter = "" }));
        // A partial namespace such as SDS2.Model still selects DesignData.SDS2.Model types and
        // excludes Setup types.
        var model = Strings(await server.CallJsonAsync("ListAPITypes", new { namespaceFilter = "SDS2.Model" }));
        var none = Strings(await server.CallJsonAsync("ListAPITypes", new { namespaceFilter = "DesignData.Nothing" }));

        Assert.Contains("GetAPIProperty Job().Property   [DesignData.SDS2.Setup.Job]", all);
        Assert.Contains("GetAPIProperty Member(memberNum).Property   [DesignData.SDS2.Model.Member]", all);
        Assert.Contains("GetAPIProperty Member(memberNum).Property   [DesignData.SDS2.Model.Member]", model);
        Assert.DoesNotContain(model, line => line.Contains("Setup"));
        Assert.Contains(model, line => line.StartsWith("GetAPIProperty Bolt(memberNum, boltIdx)"));
        // A filter matching nothing returns a single bracketed message rather than an empty list.
        Assert.Equal(["[No types found under DesignData.Nothing]"], none);
    }

    [Fact]
    public async Task IntrospectExpressionListMembers_lists_properties_custom_properties_and_Python_attributes()
    {
        OpenJob();

        var beam = Strings(await server.CallJsonAsync("IntrospectExpressionListMembers", new { expression = "Member(1)" }));
        var rail = Strings(await server.CallJsonAsync("IntrospectExpressionListMembers", new { expression = "Member(2)" }));
        var python = Strings(await server.CallJsonAsync("IntrospectExpressionListMembers", new { expression = "Member(2).PythonObject" }));

        Assert.Contains("Piecemark", beam);
        // Custom properties come after the ordinary properties, in schema order, whether or not
        // they are set.
        Assert.Equal(["CustomProperty(Erector.Order)", "CustomProperty(Note)"], beam[^2..]);
        // On a member the Python attributes are listed with the PythonObject prefix; on the object
        // itself they are listed without it.
        Assert.Equal("PythonObject.PythonProperty(walkside)", rail[^1]);
        Assert.Equal("PythonProperty(walkside)", python[^1]);
    }

    [Fact]
    public async Task IntrospectExpressionValue_gives_the_value_as_text()
    {
        OpenJob();

        // Material(1, 0) is member 1's material at index 0, the one with weight 30.25.
        Assert.Equal("30.25", await server.CallTextAsync("IntrospectExpressionValue", new { expression = "Material(1, 0).Weight" }));
    }

    [Fact]
    public async Task IntrospectExpressionIsRichObject_is_true_for_a_member_and_false_for_a_number()
    {
        OpenJob();

        Assert.True((await server.CallJsonAsync("IntrospectExpressionIsRichObject", new { expression = "Member(1)" })).GetBoolean());
        Assert.False((await server.CallJsonAsync("IntrospectExpressionIsRichObject", new { expression = "Member(1).Left.Location.X" })).GetBoolean());
    }

    [Fact]
    public async Task GetAPIProperty_follows_member_material_singleton_end_Python_and_custom_property_paths()
    {
        OpenJob();

        Assert.Equal("B1", await Property("Member(1).Piecemark"));
        Assert.Equal("30.25", await Property("Material(1, 0).Weight"));
        // A collection comes back as JSON text, so the first sequence's Name is read by parsing
        // it.
        Assert.Equal("Seq 1", JsonDocument.Parse(await Property("Job().Sequences")).RootElement[0].GetProperty("Name").GetString());
        Assert.Equal("12.5", await Property("Member(1).End(Left).Location.X"));
        // A PythonProperty argument may be quoted, as here, or bare, as with CustomProperty(Note)
        // below.
        Assert.Equal("left", await Property("Member(2).PythonObject.PythonProperty(\"walkside\")"));
        Assert.Equal("3", await Property("Member(1).CustomProperty(\"Erector.Order\")"));
        // Member 9 does not exist, which gives the not-found-or-null message rather than an
        // exception.
        Assert.EndsWith("Expression 'Member(9).Piecemark' not found or returned null.",
            await server.CallErrorAsync("GetAPIProperty", new { expression = "Member(9).Piecemark" }));
    }

    [Fact]
    public async Task GetAPIProperty_strips_the_namespace_names_enums_and_reads_unset_values_as_not_set()
    {
        OpenJob();

        // A leading namespace on the root is stripped before evaluation.
        Assert.Equal("B1", await Property("DesignData.SDS2.Model.Member(1).Piecemark"));
        // Enum values print by name.
        Assert.Equal("StraightFinite", await Property("GridLine(\"A\").GridType"));
        Assert.Equal("(not set)", await Property("Bolt(1, 0).Guid"));
        Assert.Equal("(not set)", await Property("Member(1).CustomProperty(Note)"));
        Assert.Contains("Expression cannot be empty or whitespace.", await server.CallErrorAsync("GetAPIProperty", new { expression = " " }));
    }

    [Fact]
    public async Task Expression_segments_refuse_unknown_names_and_owners_they_do_not_apply_to()
    {
        OpenJob();
        async Task<string> Error(string expression) => await server.CallErrorAsync("GetAPIProperty", new { expression });

        Assert.EndsWith("Error evaluating expression 'Member(1).CustomProperty(Grade)': Custom property 'Grade' not found. Available custom properties: Erector.Order, Note",
            await Error("Member(1).CustomProperty(Grade)"));
        // End accepts only the names listed or 0 and 1, so 2 is rejected.
        Assert.EndsWith("End(...) argument '2' is not a recognized end — use Left, Right, Bottom, Top, 0, or 1.", await Error("Member(1).End(2)"));
        // End is refused on a Material, and the message names the current type.
        Assert.EndsWith("End(...) is only valid on a Member (current is [Material]).", await Error("Material(1, 0).End(Left)"));
        Assert.EndsWith("PythonProperty is only valid on a PythonObject (got [Member]).", await Error("Member(1).PythonProperty(walkside)"));
        // A bare End without an argument is an error even when followed by further segments.
        Assert.Contains("End requires an end argument", await Error("Member(1).End.Location"));
        Assert.Equal(["CustomProperty(Erector.Order)", "CustomProperty(Note)"],
            Strings(await server.CallJsonAsync("IntrospectExpressionListMembers", new { expression = "Member(1).CustomProperty" })));
        // A material has no custom property schema, so listing its custom properties is an error
        // rather than an empty list.
        Assert.EndsWith("'Material(1, 0)' has no custom property schema, or none are defined.",
            await server.CallErrorAsync("IntrospectExpressionListMembers", new { expression = "Material(1, 0).CustomProperty" }));
        // Member(1) has no Sequence, so the value tool reports the expression as unresolvable.
        Assert.EndsWith("Expression 'Member(1).Sequence' does not resolve to a valid object. The object or one of its properties does not exist or is null.",
            await server.CallErrorAsync("IntrospectExpressionValue", new { expression = "Member(1).Sequence" }));
    }
}
