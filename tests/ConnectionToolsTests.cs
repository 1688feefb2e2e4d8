using System.Text.Json;
using DesignData.SDS2.Model;
using DesignData.SDS2.Setup;
using Xunit;
using End = DesignData.SDS2.Model.MemberEnd;

namespace sds2_mcp.Tests;

/// <summary>
/// Puts these tests in the xUnit "server" collection, so they share one fixture and do not run in
/// parallel with each other, which matters because each test opens its own job through that
/// fixture.
/// </summary>
[Collection("server")]
public class ConnectionToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Beam 1: a plain component, then a shear tab at its left end (input AutoStandard) whose plate,
    /// two bolts and weld lie on column 2, and a clip angle at its right end whose two angles lie on
    /// the beam. Column 2: a base plate at its left end. Girt 3: an end plate (girts are not scanned
    /// for system connections).
    /// </summary>
    private static void OpenJob()
    {
        var beam = new Member { Handle = new(1), MemberType = new() { Name = "Beam" } };
        var column = new Member { Handle = new(2), MemberType = new() { Name = "Column" } };
        var girt = new Member { Handle = new(3), MemberType = new() { Name = "Girt" } };
        // Part makes a real material with a fresh Guid, but its handle is a placeholder (member 0,
        // index 0). The schedules still report PL3/8x5 as item index 1, which is its position in
        // the column's list, not this handle.
        Material Part(string size, double weight) => new()
        {
            Handle = new(new(0), 0) { Guid = Guid.NewGuid() },
            Shape = new AngleShape { SectionSize = size },
            Grade = new SteelGrade { Name = "A36" },
            Weight = weight,
        };
        // Draft makes the copy that a connection lists as created: it carries the owner's handle
        // with index 9, which names no real material, plus the Guid of the made part, so only the
        // Guid can lead the server back to the real item.
        Material Draft(Member owner, Material made) => new() { Handle = new(owner.Handle, 9) { Guid = made.Handle.Guid } };
        beam.Materials.AddRange([Part("L4x4x3/8", 20), Part("L4x4x3/8", 20)]);
        column.Materials.AddRange([Part("PL1x14", 90), Part("PL3/8x5", 12)]);
        // These two bolts become bolt indexes 0 and 1 of member 2 in the created-material and
        // schedule results.
        column.Bolts.AddRange([
            new Bolt { Guid = Guid.NewGuid(), Diameter = 0.75, BoltType = "A325N" },
            new Bolt { Guid = Guid.NewGuid(), Diameter = 0.75, BoltType = "A325N" }]);
        column.Welds.Add(new Weld { Guid = Guid.NewGuid(), WeldSize = 0.25, WeldLength = 9, WeldType = "Fillet" });

        var shearTab = new ConnectionComponent
        {
            DesignedSpecification = new ShearTabSpecification { BoltDiameter = 0.75 },
            InputSpecification = new AutoStandardSpecification { BoltDiameter = 0.875 },
            ConnectionChangedMessage = "Plate thickened",
            MaxShear = 12.5,
            MaxShearUnity = 0.4,
        };
        // Only the first draft shares a Guid with a real part (column material 1). The second has
        // a Guid that matches nothing and the third has no Guid, and
        // ListConnectionCreatedMaterials is expected to drop both.
        shearTab.CreatedMaterial.Materials.AddRange([
            Draft(column, column.Materials[1]),
            new Material { Handle = new(column.Handle, 0) { Guid = Guid.NewGuid() } }, // matches nothing
            new Material { Handle = new(column.Handle, 0) }]); // no Guid
        // The copies point at bolt index 7, but they carry the Guids of the column's bolts, so
        // they resolve to bolt indexes 0 and 1.
        shearTab.CreatedMaterial.Bolts.AddRange(column.Bolts.Select(b => new Bolt { Handle = new(column.Handle, 7), Guid = b.Guid }));
        shearTab.CreatedMaterial.Welds.Add(new Weld { Handle = new(column.Handle, 7), Guid = column.Welds[0].Guid });
        var clipAngle = new ConnectionComponent { DesignedSpecification = new ClipAngleSpecification() };
        clipAngle.CreatedMaterial.Materials.AddRange(beam.Materials.Select(m => Draft(beam, m)));
        var basePlate = new ConnectionComponent { DesignedSpecification = new ColumnAutoBaseCapPlateSpecification() };
        basePlate.CreatedMaterial.Materials.Add(Draft(column, column.Materials[0]));

        // This order gives componentIndex 0, 1 and 2 in ListMemberComponents. The plain Component
        // has no end and no specification, so it has no endIndex and no spec types there.
        beam.Components.AddRange([new Component(), shearTab, clipAngle]);
        // Only the left end has a moment specification (Moment 120), so GetMomentSpecification
        // returns an empty text for the right end and the schedule gives null for the right end's
        // moment.
        beam.Left = new End { ConnectionComponent = shearTab, MomentSpecification = new() { Moment = 120 } };
        beam.Right = new End { ConnectionComponent = clipAngle };
        column.Components.Add(basePlate);
        column.Left = new End { ConnectionComponent = basePlate };
        // The girt's end plate is the only EndPlate in the job. The system-connection tools skip
        // girts and never find it, while GetMemberEndSchedule over all members lists it.
        var endPlate = new ConnectionComponent { DesignedSpecification = new EndPlateSpecification() };
        girt.Components.Add(endPlate);
        girt.Left = new End { ConnectionComponent = endPlate };

        var job = new DesignData.SDS2.Database.Job { Name = "connections" };
        job.MemberList.AddRange([beam, column, girt]);
        // Opening the job through the fixture makes it the one the tools read, so each test that
        // calls OpenJob starts from these same three members.
        McpServerFixture.Open(job);
    }

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    /// <summary>
    /// Joins each handle's member number and end name with no space between them; for example, ends
    /// 1 Right and 2 Left give "1Right 2Left".
    /// </summary>
    private static string Ends(JsonElement handles) =>
        string.Join(" ", handles.EnumerateArray().Select(h => $"{h.GetProperty("memberNumber")}{h.GetProperty("end")}"));

    [Fact]
    public async Task GetSystemConnectionTypes_lists_the_sixteen_specification_types()
    {
        var types = await server.CallJsonAsync("GetSystemConnectionTypes");

        // The expected list is the ConnectionType names sorted in ordinal order, so the tool must
        // return them in that order, and adding a name to the enum changes the expectation without
        // any edit here.
        Assert.Equal(Enum.GetNames<ConnectionType>().Order(StringComparer.Ordinal), Strings(types));
    }

    [Fact]
    public async Task GetSystemConnectionTypesInJob_lists_the_designed_types_of_scanned_member_types()
    {
        OpenJob();

        var types = await server.CallJsonAsync("GetSystemConnectionTypesInJob");

        // Only designed types of scanned members count. AutoStandard is only the shear tab's input
        // type, and EndPlate sits on the girt, so neither appears; the rest come back sorted.
        Assert.Equal(new[] { "ClipAngle", "ColumnAutoBaseCapPlate", "ShearTab" }, Strings(types));
    }

    [Fact]
    public async Task GetMemberEndsByConnectionType_finds_the_ends_and_stores_them()
    {
        OpenJob();

        // "cliPangle" must still match ClipAngle, so the lookup ignores case. Only beam 1's right
        // end has a clip angle, which gives a count of 1.
        var result = await server.CallJsonAsync("GetMemberEndsByConnectionType", new { connectionType = "cliPangle", previewCount = 5 });

        Assert.Equal(1, result.GetProperty("count").GetInt32());
        Assert.Equal("1Right", Ends(result.GetProperty("previewMemberEnds")));
        // The stored payload equals the preview here because the list holds one end and
        // previewCount is 5.
        Assert.Equal("1Right", Ends(await server.PayloadAsync(result.GetProperty("resourceUri").GetString()!)));
    }

    [Fact]
    public async Task GetMemberEndsByConnectionType_refuses_an_unknown_type_and_stores_nothing_for_an_unused_one()
    {
        OpenJob();

        // Gusset is not a ConnectionType name, so the call fails and the error lists the valid
        // names, starting with AutoStandard and Bearing.
        string error = await server.CallErrorAsync("GetMemberEndsByConnectionType", new { connectionType = "Gusset" });
        // The end plate is on a girt, which is not scanned.
        var unused = await server.CallJsonAsync("GetMemberEndsByConnectionType", new { connectionType = "EndPlate", previewCount = 5 });

        Assert.Contains("Connection type Gusset is not a valid SDS2 connection type. Valid types: AutoStandard, Bearing,", error);
        Assert.Equal(0, unused.GetProperty("count").GetInt32());
        // EndPlate is a valid type that no scanned end uses. The tool then returns count 0 and an
        // empty resourceUri, which is how the test sees that no list was stored.
        Assert.Equal("", unused.GetProperty("resourceUri").GetString());
    }

    [Fact]
    public async Task StoreMemberEnds_stores_the_list_and_previews_its_head()
    {
        OpenJob();
        var memberEnds = new[] { new { MemberNumber = 1, End = "Right" }, new { MemberNumber = 2, End = "Left" } };

        // With previewCount 1, only the first of the two ends appears in the preview, while the
        // stored list keeps both in the order given.
        var result = await server.CallJsonAsync("StoreMemberEnds", new { memberEnds, previewCount = 1 });

        Assert.Equal(2, result.GetProperty("count").GetInt32());
        Assert.Equal("1Right", Ends(result.GetProperty("previewMemberEnds")));
        Assert.Equal("1Right 2Left", Ends(await server.PayloadAsync(result.GetProperty("resourceUri").GetString()!)));
    }

    [Fact]
    public async Task ListMemberComponents_numbers_connection_components_by_end()
    {
        OpenJob();

        var components = await server.CallJsonAsync("ListMemberComponents", new { memberNumber = 1 });
        string error = await server.CallErrorAsync("ListMemberComponents", new { memberNumber = 99 });

        // Keys come out in alphabetical order. The clip angle has no input specification, which
        // reads as "" here but as null in GetMemberEndSchedule.
        Assert.Equal(
            """[{"componentIndex":0,"componentType":"Component","memberNumber":1},"""
            + """{"componentIndex":1,"componentType":"ConnectionComponent","designedSpecType":"ShearTab","endIndex":0,"inputSpecType":"AutoStandard","memberNumber":1},"""
            + """{"componentIndex":2,"componentType":"ConnectionComponent","designedSpecType":"ClipAngle","endIndex":1,"inputSpecType":"","memberNumber":1}]""",
            components.GetRawText());
        // Asking for a member that is not in the job is an error, not an empty list.
        Assert.Contains("Could not find member with id 99.", error);
    }

    [Fact]
    public async Task GetConnectionComponent_reports_the_connection_at_an_end()
    {
        OpenJob();

        // "Bottom" is taken as the left end, since the reply describes the shear tab. The test
        // expects componentIndex 0, whereas ListMemberComponents gives the shear tab index 1.
        var left = await server.CallJsonAsync("GetConnectionComponent", new { memberNumber = 1, end = "Bottom" });
        string missing = await server.CallTextAsync("GetConnectionComponent", new { memberNumber = 2, end = "Right" });

        Assert.Equal(0, left.GetProperty("componentIndex").GetInt32());
        Assert.Equal("ShearTab", left.GetProperty("designedConnectionType").GetString());
        Assert.Equal("AutoStandard", left.GetProperty("inputConnectionType").GetString());
        Assert.Equal("Plate thickened", left.GetProperty("connectionChangedMessage").GetString());
        Assert.False(left.TryGetProperty("connectionFailureMessage", out _)); // an empty message reads as null
        Assert.Equal(12.5, left.GetProperty("maxShear").GetDouble());
        Assert.Equal(0.4, left.GetProperty("maxShearUnity").GetDouble());
        // Column 2 has no right-end connection, so the tool returns an empty text rather than an
        // error.
        Assert.Equal("", missing);
    }

    [Fact]
    public async Task ListConnectionCreatedMaterials_resolves_created_items_on_the_members_that_hold_them()
    {
        OpenJob();

        // Every item resolves to member 2, the column that holds it, while memberNumber 1 and
        // endIndex 0 name the beam end whose connection created it.
        var created = await server.CallJsonAsync("ListConnectionCreatedMaterials", new { memberNumber = 1, end = "Left" });

        // The draft plate matches column material 1; the unmatched draft and the one without a Guid are dropped.
        Assert.Equal(
            """{"memberNumber":1,"endIndex":0,"materials":[{"memberNumber":2,"materialIndex":1}]"""
            + ""","bolts":[{"memberNumber":2,"boltIndex":0},{"memberNumber":2,"boltIndex":1}],"welds":[{"memberNumber":2,"weldIndex":0}]}""",
            created.GetRawText());
    }

    [Fact]
    public async Task GetConnectionComponentSpecification_reads_the_designed_or_input_specification()
    {
        OpenJob();

        var designed = await server.CallJsonAsync("GetConnectionComponentSpecification", new { memberNumber = 1, end = "Left", specType = "Designed" });
        var input = await server.CallJsonAsync("GetConnectionComponentSpecification", new { memberNumber = 1, end = "Left", specType = "Input" });
        string none = await server.CallTextAsync("GetConnectionComponentSpecification", new { memberNumber = 2, end = "Left", specType = "Input" });

        // Specification values come back as strings, so BoltDiameter is "0.75" and not a number.
        Assert.Equal("""{"SpecificationType":"ShearTab","BoltDiameter":"0.75"}""", designed.GetRawText());
        Assert.Equal("""{"SpecificationType":"AutoStandard","BoltDiameter":"0.875"}""", input.GetRawText());
        // The base plate at column 2's left end has no input specification, so the reply is an
        // empty text.
        Assert.Equal("", none);
    }

    [Fact]
    public async Task GetMomentSpecification_reads_the_moment_specification_of_an_end()
    {
        OpenJob();

        var left = await server.CallJsonAsync("GetMomentSpecification", new { memberNumber = 1, end = "Left" });
        string right = await server.CallTextAsync("GetMomentSpecification", new { memberNumber = 1, end = "Right" });

        Assert.Equal("""{"Moment":"120"}""", left.GetRawText());
        Assert.Equal("", right);
    }

    [Fact]
    public async Task GetMemberEndSchedule_gives_a_row_per_end_with_shorthands_and_spec_paths()
    {
        OpenJob();
        // The first two columns are tool shorthands ending in "()". The last two are property
        // paths read from each member end.
        string[] columns = ["DesignedConnectionType()", "InputConnectionType()", "ConnectionComponent.DesignedSpecification.BoltDiameter", "MomentSpecification.Moment"];

        // An empty memberNumbersResource covers every member, including the girt, and gives one
        // row per end with End 0 for left and 1 for right.
        var rows = await server.CallJsonAsync("GetMemberEndSchedule", new { memberNumbersResource = "", columns });

        // Column 2 has no right end, so it has one row. The clip angle and base plate
        // specifications give BoltDiameter 0 rather than null, while an end without a moment
        // specification gives a null Moment.
        Assert.Equal(
            """[{"MemberNumber":1,"End":0,"DesignedConnectionType()":"ShearTab","InputConnectionType()":"AutoStandard","ConnectionComponent.DesignedSpecification.BoltDiameter":0.75,"MomentSpecification.Moment":120},"""
            + """{"MemberNumber":1,"End":1,"DesignedConnectionType()":"ClipAngle","InputConnectionType()":null,"ConnectionComponent.DesignedSpecification.BoltDiameter":0,"MomentSpecification.Moment":null},"""
            + """{"MemberNumber":2,"End":0,"DesignedConnectionType()":"ColumnAutoBaseCapPlate","InputConnectionType()":null,"ConnectionComponent.DesignedSpecification.BoltDiameter":0,"MomentSpecification.Moment":null},"""
            + """{"MemberNumber":3,"End":0,"DesignedConnectionType()":"EndPlate","InputConnectionType()":null,"ConnectionComponent.DesignedSpecification.BoltDiameter":0,"MomentSpecification.Moment":null}]""",
            rows.GetRawText());
    }

    [Fact]
    public async Task GetMemberEndSchedule_groups_filters_by_end_and_refuses_bad_columns()
    {
        OpenJob();
        // GetAllMemberIds returns the text of a member-id-list resource, which the calls below
        // pass as memberNumbersResource.
        string ids = await server.CallTextAsync("GetAllMemberIds");

        // Grouping is by end, so member 1 appears in both groups: its left end has AutoStandard
        // and its right end has no input type, alongside members 2 and 3.
        var grouped = await server.CallJsonAsync("GetMemberEndSchedule", new { memberNumbersResource = ids, columns = new[] { "InputConnectionType()" }, groupBy = new[] { "InputConnectionType()" } });
        // "Top" is taken as the right end, which leaves only beam 1's clip angle.
        var right = await server.CallJsonAsync("GetMemberEndSchedule", new { memberNumbersResource = ids, columns = new[] { "DesignedConnectionType()" }, end = "Top" });
        string shorthand = await server.CallErrorAsync("GetMemberEndSchedule", new { memberNumbersResource = ids, columns = new[] { "Bolts()" } });
        string path = await server.CallErrorAsync("GetMemberEndSchedule", new { memberNumbersResource = ids, columns = new[] { "ConnectionComponent.Plate" } });
        var ends = await server.CallJsonAsync("StoreMemberEnds", new { memberEnds = new[] { new { MemberNumber = 1, End = "Left" } } });
        // A member-end list is refused where a member-id list is required, even though both are
        // stored resources.
        string kind = await server.CallErrorAsync("GetMemberEndSchedule", new { memberNumbersResource = ends.GetProperty("resourceUri").GetString(), columns = new[] { "DesignedConnectionType()" } });

        Assert.Equal(
            """[{"InputConnectionType()":"AutoStandard","Count":1,"MemberNumbers":[1]},{"InputConnectionType()":null,"Count":3,"MemberNumbers":[1,2,3]}]""",
            grouped.GetRawText());
        Assert.Equal("""[{"MemberNumber":1,"End":1,"DesignedConnectionType()":"ClipAngle"}]""", right.GetRawText());
        Assert.Contains("Unknown tool shorthand 'Bolts()'. Supported: DesignedConnectionType(), InputConnectionType()", shorthand);
        Assert.Contains("ConnectionComponent.Plate: [Plate] not found on [ConnectionComponent].", path);
        Assert.Contains("Resource kind must be 'member-id-list' but was 'member-end-list'.", kind);
    }

    [Fact]
    public async Task GetConnectionMaterialSchedule_gives_default_columns_for_every_created_item()
    {
        OpenJob();

        var rows = await server.CallJsonAsync("GetConnectionMaterialSchedule", new { memberNumbersResource = "" });

        // Default columns in order: connection member, end, designed type, owning member, item
        // kind and item index, then per kind section size and weight, diameter, type and a flag,
        // or size, length and type. Shear tab items come first; for example, the first row is beam
        // 1, left end, plate on member 2 at index 1, 12.
        Assert.Equal(new[]
        {
            "1 0 ShearTab 2 Material 1 PL3/8x5 12",
            "1 0 ShearTab 2 Bolt 0 0.75 A325N False",
            "1 0 ShearTab 2 Bolt 1 0.75 A325N False",
            "1 0 ShearTab 2 Weld 0 0.25 9 Fillet",
            "1 1 ClipAngle 1 Material 0 L4x4x3/8 20",
            "1 1 ClipAngle 1 Material 1 L4x4x3/8 20",
            "2 0 ColumnAutoBaseCapPlate 2 Material 0 PL1x14 90",
        }, rows.EnumerateArray().Select(r => string.Join(" ", r.EnumerateObject().Where(p => p.Name != "Grade").Select(p => p.Value.ToString()))));
        // Grade comes back as a JSON string of the grade object, so the test checks only that it
        // contains the grade's name.
        Assert.Contains("\"Name\":\"A36\"", rows[0].GetProperty("Grade").GetString());
    }

    [Fact]
    public async Task GetConnectionMaterialSchedule_groups_by_kind_and_filters_by_end_and_type()
    {
        OpenJob();

        // Material rows group by section size and kind. Bolts and welds have no Shape.SectionSize,
        // so they group by kind alone and carry no section key. ConnectionMemberNumbers names the
        // beam, not the column that owns the plate.
        var grouped = await server.CallJsonAsync("GetConnectionMaterialSchedule", new { memberNumbersResource = "", groupBy = new[] { "Shape.SectionSize" } });
        var right = await server.CallJsonAsync("GetConnectionMaterialSchedule", new { memberNumbersResource = "", end = "Right", materialColumns = new[] { "Material.Weight" } });
        // Naming only bolt columns for the ShearTab filter leaves just the two bolt rows, without
        // the plate and the weld. Bolt.Diameter comes back under the key Diameter.
        var bolts = await server.CallJsonAsync("GetConnectionMaterialSchedule", new { memberNumbersResource = "", connectionType = "ShearTab", boltColumns = new[] { "Bolt.Diameter" } });
        string unknown = await server.CallErrorAsync("GetConnectionMaterialSchedule", new { memberNumbersResource = "", end = "Right", materialColumns = new[] { "Material.Weight" }, groupBy = new[] { "Piecemark" } });

        Assert.Equal(
            """[{"Shape.SectionSize":"PL3/8x5","ItemKind":"Material","Count":1,"ConnectionMemberNumbers":[1]},"""
            + """{"Shape.SectionSize":"L4x4x3/8","ItemKind":"Material","Count":2,"ConnectionMemberNumbers":[1]},"""
            + """{"Shape.SectionSize":"PL1x14","ItemKind":"Material","Count":1,"ConnectionMemberNumbers":[2]},"""
            + """{"ItemKind":"Bolt","Count":2,"ConnectionMemberNumbers":[1]},{"ItemKind":"Weld","Count":1,"ConnectionMemberNumbers":[1]}]""",
            grouped.GetRawText());
        Assert.Equal("1:0 1:1", string.Join(" ", right.EnumerateArray().Select(r => $"{r.GetProperty("OwningMemberNumber")}:{r.GetProperty("ItemIndex")}")));
        // The list of available columns is sorted and includes Weight, the key that the requested
        // Material.Weight column produces.
        Assert.Contains("groupBy column(s) not found in any row: Piecemark. Available: ConnectionEnd, ConnectionMemberNumber, DesignedConnectionType, ItemIndex, ItemKind, OwningMemberNumber, Weight", unknown);
        Assert.Equal("Bolt:0.75 Bolt:0.75", string.Join(" ", bolts.EnumerateArray().Select(r => $"{r.GetProperty("ItemKind")}:{r.GetProperty("Diameter")}")));
    }
}
