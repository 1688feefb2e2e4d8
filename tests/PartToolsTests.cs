/*
 * Checks the material, bolt, weld, hole and hole-group tools on a two-member job that OpenJob
 * rebuilds for each test. Each kind of part follows one path. A tool named *HandlesFromMembers, or
 * GetHoleGroupsFromMembers for hole groups, turns a member-id-list resource into a handle list of
 * its own kind, and a Store* tool builds such a list from explicit handles. A schedule or weights
 * tool then reads the list back, while the *ScheduleFromMembers tools go straight from members to
 * rows. A handle is a position: the member number and an index within the member, plus a material
 * index for holes and hole groups. The later tests cover kind mismatches, empty input, unknown
 * columns and handles the job does not hold.
 */
using System.Text.Json;
using DesignData.SDS2.Model;
using DesignData.SDS2.Setup;
using Xunit;

namespace sds2_mcp.Tests;

/// <summary>
/// The material, bolt, weld, hole and hole-group tools, on a job of two members: member 1 holds a
/// beam with three grouped holes and one loose hole and a round bar with one slotted hole, two bolts
/// and one weld; member 2 holds an angle, one bolt and two welds.
/// </summary>
[Collection("server")]
public class PartToolsTests(McpServerFixture server)
{
    private static void OpenJob()
    {
        var a992 = new SteelGrade { Name = "A992" };
        var a36 = new SteelGrade { Name = "A36" };
        // g0 and slot both use hole-group index 0, but they sit on different materials of member
        // 1. The handle includes the material index, so they come out as 1,0,0 and 1,1,0.
        var g0 = new HoleGroup { Handle = { HoleGroupIndex = 0 }, Diameter = 0.8125, BoltDiameter = 0.75 };
        var g1 = new HoleGroup { Handle = { HoleGroupIndex = 1 }, Diameter = 0.9375, BoltDiameter = 0.875 };
        var slot = new HoleGroup { Handle = { HoleGroupIndex = 0 }, Diameter = 1.0625, BoltDiameter = 1, SlotLength = 1.5 };
        // The weight 260.5004 shows as 260.5 through the GetMaterialWeight() shorthand, which
        // rounds. GetMaterialWeights keeps it whole, giving 30.75 + 260.5004 + 12.25 = 303.5004.
        var beam = new Material { Piecemark = "b1", Grade = a992, Shape = new WideFlangeShape { SectionSize = "W12x26" }, Weight = 260.5004 };
        // Two holes share g0, one is in g1 and the last is in no group. That loose hole gives an
        // empty Group.BoltDiameter, and the beam yields two hole groups, not four.
        beam.Holes.AddRange([
            new Hole { Diameter = 0.8125, HoleType = "Standard", Group = g0 },
            new Hole { Diameter = 0.8125, HoleType = "Standard", Group = g0 },
            new Hole { Diameter = 0.9375, HoleType = "Oversized", Group = g1 },
            new Hole { Diameter = 0.5, HoleType = "Standard" }]);
        // The bar's single hole is the only one with a slot length, 1.5. g0 and g1 leave
        // SlotLength unset and are expected to show 0.
        var bar = new Material { Piecemark = "p1", Grade = a36, Shape = new RoundBarShape { SectionSize = "RB1" }, Weight = 12.25 };
        bar.Holes.Add(new Hole { Diameter = 1.0625, HoleType = "ShortSlot", Group = slot });
        // The angle has no holes, so member 2 adds nothing to the hole and hole-group lists.
        var angle = new Material { Piecemark = "a1", Grade = a36, Shape = new AngleShape { SectionSize = "L4x4x1/4" }, Weight = 30.75 };

        // Member 1 gets two materials, two bolts of 0.45 and 0.6 and one weld, so its indexes run
        // 0 to 1 for materials and bolts and stay at 0 for welds.
        var m1 = new Member { Handle = new(1) };
        m1.Materials.AddRange([beam, bar]);
        m1.Bolts.AddRange([new Bolt { Diameter = 0.75, BoltType = "A325N", Weight = 0.45 },
            new Bolt { Diameter = 0.875, BoltType = "A490X", Weight = 0.6 }]);
        m1.Welds.Add(new Weld { Process = "SMAW", ArrowSide = new WeldSide { WeldSize = 0.25, WeldType = "Fillet" } });
        // Member 2 has a single bolt, so bolt index 1 is out of range for it. Its field weld is
        // index 0 and the SMAW weld is index 1.
        var m2 = new Member { Handle = new(2) };
        m2.Materials.Add(angle);
        m2.Bolts.Add(new Bolt { Diameter = 0.625, BoltType = "A307", Weight = 0.3 });
        m2.Welds.AddRange([new Weld { Process = "FCAW", IsFieldWeld = true, ArrowSide = new WeldSide { WeldSize = 0.3125 } },
            new Weld { Process = "SMAW", ArrowSide = new WeldSide { WeldSize = 0.1875 } }]);
        var job = new DesignData.SDS2.Database.Job { Name = "parts" };
        job.MemberList.AddRange([m1, m2]);
        McpServerFixture.Open(job);
    }

    /// <summary>
    /// previewCount 0 keeps the answer small, since only the URI is used.
    /// </summary>
    private async Task<string> StoreMembers(params int[] numbers) =>
        (await server.CallJsonAsync("StoreMemberIds", new { memberNumbers = numbers, previewCount = 0 })).GetProperty("resourceUri").GetString()!;

    /// <summary>
    /// Returns the resourceUri of any tool that stores a handle list.
    /// </summary>
    private async Task<string> Uri(string tool, object arguments) =>
        (await server.CallJsonAsync(tool, arguments)).GetProperty("resourceUri").GetString()!;

    /// <summary>The given fields of each row, whatever their case: "a,b; c,d".</summary>
    private static string Rows(JsonElement rows, params string[] keys) =>
        string.Join("; ", rows.EnumerateArray().Select(row => string.Join(",", keys.Select(key =>
            row.EnumerateObject().First(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value.ToString()))));

    /// <summary>
    /// Member 99 is skipped without an error, and the handles follow the stored member order:
    /// member 2's one material, then member 1's two.
    /// </summary>
    [Fact]
    public async Task GetMaterialHandlesFromMembers_lists_each_material_position_in_member_order()
    {
        OpenJob();
        var result = await server.CallJsonAsync("GetMaterialHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2, 99, 1), previewCount = 5 });

        Assert.Equal(3, result.GetProperty("count").GetInt32());
        Assert.Equal("2,0; 1,0; 1,1", Rows(result.GetProperty("previewMaterialHandles"), "MemberNumber", "MaterialIndex"));
    }

    /// <summary>
    /// An empty memberNumbersResource means every member of the job for this tool. Rows run member
    /// by member and material by material, and the full type-name root is dropped from the key,
    /// giving Grade.Name.
    /// </summary>
    [Fact]
    public async Task GetMaterialScheduleFromMembers_reads_every_material_of_the_job()
    {
        OpenJob();
        var rows = await server.CallJsonAsync("GetMaterialScheduleFromMembers", new
        {
            memberNumbersResource = "",
            columns = new[] { "Material.Piecemark", "DesignData.SDS2.Model.Material.Grade.Name", "Material.Shape.SectionSize", "GetMaterialWeight()" },
        });

        Assert.Equal("1,0,b1,A992,W12x26,260.5; 1,1,p1,A36,RB1,12.25; 2,0,a1,A36,L4x4x1/4,30.75",
            Rows(rows, "MemberNumber", "MaterialIndex", "Piecemark", "Grade.Name", "Shape.SectionSize", "Weight"));
    }

    /// <summary>
    /// The schedule rows keep the handle list's order, member 2 before member 1, instead of sorting
    /// by member.
    /// </summary>
    [Fact]
    public async Task GetMaterialSchedule_reports_the_positions_the_handle_tool_gave()
    {
        OpenJob();
        var handles = await Uri("GetMaterialHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2, 1), previewCount = 0 });
        var rows = await server.CallJsonAsync("GetMaterialSchedule", new { materialHandlesResource = handles, columns = new[] { "Material.Piecemark" } });

        Assert.Equal("2,0,a1; 1,0,b1; 1,1,p1", Rows(rows, "MemberNumber", "MaterialIndex", "Piecemark"));
    }

    /// <summary>
    /// previewCount 1 shows only the first of the two stored handles, while the schedule reads both
    /// in the order given: p1, then a1.
    /// </summary>
    [Fact]
    public async Task StoreMaterialHandles_stores_the_given_handles_for_the_schedule()
    {
        OpenJob();
        var stored = await server.CallJsonAsync("StoreMaterialHandles", new
        {
            materialHandles = new[] { new { MemberNumber = 1, MaterialIndex = 1 }, new { MemberNumber = 2, MaterialIndex = 0 } },
            previewCount = 1,
        });
        var rows = await server.CallJsonAsync("GetMaterialSchedule",
            new { materialHandlesResource = stored.GetProperty("resourceUri").GetString(), columns = new[] { "Material.Piecemark" } });

        Assert.Equal(2, stored.GetProperty("count").GetInt32());
        Assert.Equal("1,1", Rows(stored.GetProperty("previewMaterialHandles"), "MemberNumber", "MaterialIndex"));
        Assert.Equal("p1; a1", Rows(rows, "Piecemark"));
    }

    /// <summary>
    /// The three rows keep handle order, and the total is the sum of the unrounded weights.
    /// </summary>
    [Fact]
    public async Task GetMaterialWeights_totals_the_materials_and_stores_one_row_per_handle()
    {
        OpenJob();
        var handles = await Uri("GetMaterialHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2, 1), previewCount = 0 });
        var weights = await server.CallJsonAsync("GetMaterialWeights", new { materialHandlesResource = handles });

        Assert.Equal(303.5004, weights.GetProperty("totalWeight").GetDouble());
        Assert.Equal(3, weights.GetProperty("itemCount").GetInt32());
        Assert.Equal("2,0,30.75; 1,0,260.5004; 1,1,12.25",
            Rows(await server.PayloadAsync(weights.GetProperty("itemsResourceUri").GetString()!), "MemberNumber", "MaterialIndex", "Weight"));
    }

    /// <summary>
    /// previewCount 2 cuts the preview to the first two of three bolt handles.
    /// </summary>
    [Fact]
    public async Task GetBoltHandlesFromMembers_lists_each_bolt_position()
    {
        OpenJob();
        var result = await server.CallJsonAsync("GetBoltHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2, 1), previewCount = 2 });

        Assert.Equal(3, result.GetProperty("count").GetInt32());
        Assert.Equal("2,0; 1,0", Rows(result.GetProperty("previewBoltHandles"), "MemberNumber", "BoltIndex"));
    }

    /// <summary>
    /// Only member 1 is stored, so member 2's A307 bolt is absent.
    /// </summary>
    [Fact]
    public async Task GetBoltScheduleFromMembers_reads_the_bolts_of_the_given_members()
    {
        OpenJob();
        var rows = await server.CallJsonAsync("GetBoltScheduleFromMembers",
            new { memberNumbersResource = await StoreMembers(1), columns = new[] { "Bolt.Diameter", "Bolt.BoltType" } });

        Assert.Equal("1,0,0.75,A325N; 1,1,0.875,A490X", Rows(rows, "MemberNumber", "BoltIndex", "Diameter", "BoltType"));
    }

    /// <summary>
    /// The A307 bolt of member 2 comes first because member 2 was stored first.
    /// </summary>
    [Fact]
    public async Task GetBoltSchedule_reports_the_positions_the_handle_tool_gave()
    {
        OpenJob();
        var handles = await Uri("GetBoltHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2, 1), previewCount = 0 });
        var rows = await server.CallJsonAsync("GetBoltSchedule", new { boltHandlesResource = handles, columns = new[] { "Bolt.BoltType" } });

        Assert.Equal("2,0,A307; 1,0,A325N; 1,1,A490X", Rows(rows, "MemberNumber", "BoltIndex", "BoltType"));
    }

    /// <summary>
    /// A single hand-made handle is enough for the schedule to report that bolt with its own
    /// position.
    /// </summary>
    [Fact]
    public async Task StoreBoltHandles_stores_the_given_handles_for_the_schedule()
    {
        OpenJob();
        var stored = await Uri("StoreBoltHandles", new { boltHandles = new[] { new { MemberNumber = 1, BoltIndex = 1 } }, previewCount = 0 });
        var rows = await server.CallJsonAsync("GetBoltSchedule", new { boltHandlesResource = stored, columns = new[] { "Bolt.Diameter" } });

        Assert.Equal("1,1,0.875", Rows(rows, "MemberNumber", "BoltIndex", "Diameter"));
    }

    /// <summary>
    /// The sum 0.3 + 0.45 + 0.6 is compared to 9 decimal places, because adding these doubles need
    /// not give exactly 1.35.
    /// </summary>
    [Fact]
    public async Task GetBoltWeights_totals_the_bolts_and_stores_one_row_per_handle()
    {
        OpenJob();
        var handles = await Uri("GetBoltHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2, 1), previewCount = 0 });
        var weights = await server.CallJsonAsync("GetBoltWeights", new { boltHandlesResource = handles });

        Assert.Equal(1.35, weights.GetProperty("totalWeight").GetDouble(), 9);
        Assert.Equal(3, weights.GetProperty("itemCount").GetInt32());
        Assert.Equal("2,0,0.3; 1,0,0.45; 1,1,0.6",
            Rows(await server.PayloadAsync(weights.GetProperty("itemsResourceUri").GetString()!), "MemberNumber", "BoltIndex", "Weight"));
    }

    /// <summary>
    /// Member 1's one weld is index 0, and member 2's two welds are 0 and 1.
    /// </summary>
    [Fact]
    public async Task GetWeldHandlesFromMembers_lists_each_weld_position()
    {
        OpenJob();
        var result = await server.CallJsonAsync("GetWeldHandlesFromMembers", new { memberNumbersResource = await StoreMembers(1, 2), previewCount = 3 });

        Assert.Equal(3, result.GetProperty("count").GetInt32());
        Assert.Equal("1,0; 2,0; 2,1", Rows(result.GetProperty("previewWeldHandles"), "MemberNumber", "WeldIndex"));
    }

    /// <summary>
    /// IsFieldWeld is set on the FCAW weld only, so the other two rows read False.
    /// </summary>
    [Fact]
    public async Task GetWeldScheduleFromMembers_reads_every_weld_of_the_job()
    {
        OpenJob();
        var rows = await server.CallJsonAsync("GetWeldScheduleFromMembers",
            new { memberNumbersResource = "", columns = new[] { "Weld.Process", "Weld.IsFieldWeld", "Weld.ArrowSide.WeldSize" } });

        Assert.Equal("1,0,SMAW,False,0.25; 2,0,FCAW,True,0.3125; 2,1,SMAW,False,0.1875",
            Rows(rows, "MemberNumber", "WeldIndex", "Process", "IsFieldWeld", "ArrowSide.WeldSize"));
    }

    [Fact]
    public async Task GetWeldSchedule_reports_the_positions_the_handle_tool_gave()
    {
        OpenJob();
        var handles = await Uri("GetWeldHandlesFromMembers", new { memberNumbersResource = await StoreMembers(2), previewCount = 0 });
        var rows = await server.CallJsonAsync("GetWeldSchedule", new { weldHandlesResource = handles, columns = new[] { "Weld.ArrowSide.WeldSize" } });

        Assert.Equal("2,0,0.3125; 2,1,0.1875", Rows(rows, "MemberNumber", "WeldIndex", "ArrowSide.WeldSize"));
    }

    [Fact]
    public async Task StoreWeldHandles_stores_the_given_handles_for_the_schedule()
    {
        OpenJob();
        var stored = await Uri("StoreWeldHandles", new { weldHandles = new[] { new { MemberNumber = 2, WeldIndex = 1 } }, previewCount = 0 });
        var rows = await server.CallJsonAsync("GetWeldSchedule", new { weldHandlesResource = stored, columns = new[] { "Weld.Process" } });

        Assert.Equal("2,1,SMAW", Rows(rows, "MemberNumber", "WeldIndex", "Process"));
    }

    /// <summary>
    /// Hole indexes restart for each material: the beam's four holes are 0 to 3, and the bar's one
    /// hole is 0 under material 1. Member 1 therefore gives 5.
    /// </summary>
    [Fact]
    public async Task GetHoleHandlesFromMembers_lists_each_hole_of_each_material()
    {
        OpenJob();
        var result = await server.CallJsonAsync("GetHoleHandlesFromMembers", new { memberNumbersResource = await StoreMembers(1), previewCount = 5 });

        Assert.Equal(5, result.GetProperty("count").GetInt32());
        Assert.Equal("1,0,0; 1,0,1; 1,0,2; 1,0,3; 1,1,0", Rows(result.GetProperty("previewHoleHandles"), "MemberNumber", "MaterialIndex", "HoleIndex"));
    }

    /// <summary>
    /// The loose fourth hole has no group, so its Group.BoltDiameter cell is empty.
    /// </summary>
    [Fact]
    public async Task GetHoleScheduleFromMembers_reads_every_hole_with_its_group()
    {
        OpenJob();
        var rows = await server.CallJsonAsync("GetHoleScheduleFromMembers",
            new { memberNumbersResource = "", columns = new[] { "Hole.HoleType", "Hole.Group.BoltDiameter" } });

        Assert.Equal("1,0,0,Standard,0.75; 1,0,1,Standard,0.75; 1,0,2,Oversized,0.875; 1,0,3,Standard,; 1,1,0,ShortSlot,1",
            Rows(rows, "MemberNumber", "MaterialIndex", "HoleIndex", "HoleType", "Group.BoltDiameter"));
    }

    /// <summary>
    /// Rows follow the handle list exactly, with the diameter of each hole.
    /// </summary>
    [Fact]
    public async Task GetHoleScheduleFromHoles_reports_the_positions_the_handle_tool_gave()
    {
        OpenJob();
        var handles = await Uri("GetHoleHandlesFromMembers", new { memberNumbersResource = await StoreMembers(1), previewCount = 0 });
        var rows = await server.CallJsonAsync("GetHoleScheduleFromHoles", new { holeHandleResource = handles, columns = new[] { "Hole.Diameter" } });

        Assert.Equal("1,0,0,0.8125; 1,0,1,0.8125; 1,0,2,0.9375; 1,0,3,0.5; 1,1,0,1.0625", Rows(rows, "MemberNumber", "MaterialIndex", "HoleIndex", "Diameter"));
    }

    /// <summary>
    /// The bar's slotted hole is reached by material 1, hole 0, and its group's slot length of 1.5
    /// is read through Group.
    /// </summary>
    [Fact]
    public async Task StoreHoleHandles_stores_the_given_handles_for_the_schedule()
    {
        OpenJob();
        var stored = await Uri("StoreHoleHandles", new { holeHandles = new[] { new { MemberNumber = 1, MaterialIndex = 1, HoleIndex = 0 } }, previewCount = 0 });
        var rows = await server.CallJsonAsync("GetHoleScheduleFromHoles", new { holeHandleResource = stored, columns = new[] { "Hole.Group.SlotLength" } });

        Assert.Equal("1,1,0,1.5", Rows(rows, "MemberNumber", "MaterialIndex", "HoleIndex", "Group.SlotLength"));
    }

    /// <summary>
    /// Each group is listed once per material even though two holes share g0. Member 2 has none, so
    /// the count is 3.
    /// </summary>
    [Fact]
    public async Task GetHoleGroupsFromMembers_lists_each_group_once_per_material()
    {
        OpenJob();
        var result = await server.CallJsonAsync("GetHoleGroupsFromMembers", new { memberNumbersResource = await StoreMembers(1, 2), previewCount = 5 });

        Assert.Equal(3, result.GetProperty("count").GetInt32());
        Assert.Equal("1,0,0; 1,0,1; 1,1,0", Rows(result.GetProperty("previewHoleGroupHandles"), "MemberNumber", "MaterialIndex", "HoleGroupIndex"));
    }

    /// <summary>
    /// Here an empty memberNumbersResource means every member of the job. g0 and g1 have no slot
    /// length set and show 0.
    /// </summary>
    [Fact]
    public async Task GetHoleGroupSchedule_reports_the_positions_the_handle_tool_gave()
    {
        OpenJob();
        var groups = await Uri("GetHoleGroupsFromMembers", new { memberNumbersResource = "", previewCount = 0 });
        var rows = await server.CallJsonAsync("GetHoleGroupSchedule",
            new { holeGroupsResource = groups, columns = new[] { "HoleGroup.Diameter", "HoleGroup.SlotLength" } });

        Assert.Equal("1,0,0,0.8125,0; 1,0,1,0.9375,0; 1,1,0,1.0625,1.5", Rows(rows, "MemberNumber", "MaterialIndex", "HoleGroupIndex", "Diameter", "SlotLength"));
    }

    /// <summary>
    /// Handle 1,0,1 selects g1 on the beam, whose bolt diameter is 0.875.
    /// </summary>
    [Fact]
    public async Task StoreHoleGroupHandles_stores_the_given_handles_for_the_schedule()
    {
        OpenJob();
        var stored = await Uri("StoreHoleGroupHandles", new { holeGroupHandles = new[] { new { MemberNumber = 1, MaterialIndex = 0, HoleGroupIndex = 1 } }, previewCount = 0 });
        var rows = await server.CallJsonAsync("GetHoleGroupSchedule", new { holeGroupsResource = stored, columns = new[] { "HoleGroup.BoltDiameter" } });

        Assert.Equal("1,0,1,0.875", Rows(rows, "MemberNumber", "MaterialIndex", "HoleGroupIndex", "BoltDiameter"));
    }

    /// <summary>
    /// Member-id and bolt-handle URIs are passed where other kinds are required. The column X.Y
    /// names no real root, yet each call is expected to report the kind mismatch with both the
    /// required and the actual kind.
    /// </summary>
    [Fact]
    public async Task Part_tools_refuse_a_resource_of_another_kind()
    {
        OpenJob();
        var members = await StoreMembers(1);
        var bolts = await Uri("GetBoltHandlesFromMembers", new { memberNumbersResource = members, previewCount = 0 });
        var column = new[] { "X.Y" };
        (string Tool, object Args, string Want, string Was)[] calls =
        [
            ("GetMaterialSchedule", new { materialHandlesResource = bolts, columns = column }, "material-handle-list", "bolt-handle-list"),
            ("GetMaterialWeights", new { materialHandlesResource = members }, "material-handle-list", "member-id-list"),
            ("GetBoltSchedule", new { boltHandlesResource = members, columns = column }, "bolt-handle-list", "member-id-list"),
            ("GetBoltWeights", new { boltHandlesResource = members }, "bolt-handle-list", "member-id-list"),
            ("GetWeldSchedule", new { weldHandlesResource = bolts, columns = column }, "weld-handle-list", "bolt-handle-list"),
            ("GetHoleScheduleFromHoles", new { holeHandleResource = bolts, columns = column }, "hole-handle-list", "bolt-handle-list"),
            ("GetHoleGroupSchedule", new { holeGroupsResource = bolts, columns = column }, "hole-group-handle-list", "bolt-handle-list"),
            ("GetMaterialHandlesFromMembers", new { memberNumbersResource = bolts, previewCount = 0 }, "member-id-list", "bolt-handle-list"),
            ("GetBoltScheduleFromMembers", new { memberNumbersResource = bolts, columns = column }, "member-id-list", "bolt-handle-list"),
            ("GetWeldHandlesFromMembers", new { memberNumbersResource = bolts, previewCount = 0 }, "member-id-list", "bolt-handle-list"),
            ("GetHoleHandlesFromMembers", new { memberNumbersResource = bolts, previewCount = 0 }, "member-id-list", "bolt-handle-list"),
            ("GetHoleGroupsFromMembers", new { memberNumbersResource = bolts, previewCount = 0 }, "member-id-list", "bolt-handle-list"),
        ];
        // Each call must fail, and its message must name the kind the argument needed and the kind
        // the resource holds.
        foreach (var (tool, args, want, was) in calls)
            Assert.Contains($"Resource kind must be '{want}' but was '{was}'.", await server.CallErrorAsync(tool, args));
    }

    /// <summary>
    /// A blank URI is refused by GetMaterialSchedule and GetBoltHandlesFromMembers but gives zero
    /// rows from GetHoleGroupSchedule. A stored empty member list gives nothing, whereas an empty
    /// URI means every member for the *ScheduleFromMembers tools.
    /// </summary>
    [Fact]
    public async Task Part_tools_on_an_empty_uri_or_an_empty_list()
    {
        OpenJob();
        var none = await StoreMembers();
        // An empty array is accepted and stored as an empty material-handle list.
        var noMaterials = await Uri("StoreMaterialHandles", new { materialHandles = Array.Empty<object>(), previewCount = 0 });

        // A missing URI is refused, except where the tool text says it means an empty result.
        Assert.Contains("URI to a resource of material handles is required.", await server.CallErrorAsync("GetMaterialSchedule",
            new { materialHandlesResource = " ", columns = new[] { "Material.Piecemark" } }));
        Assert.Contains("URI to a resource of member numbers is required.", await server.CallErrorAsync("GetBoltHandlesFromMembers",
            new { memberNumbersResource = "", previewCount = 0 }));
        Assert.Equal(0, (await server.CallJsonAsync("GetHoleGroupSchedule",
            new { holeGroupsResource = "", columns = new[] { "HoleGroup.Diameter" } })).GetArrayLength());
        // An empty member list gives nothing, not every member of the job.
        foreach (var tool in new[] { "GetMaterialHandlesFromMembers", "GetBoltHandlesFromMembers", "GetWeldHandlesFromMembers", "GetHoleHandlesFromMembers", "GetHoleGroupsFromMembers" })
            Assert.Equal(0, (await server.CallJsonAsync(tool, new { memberNumbersResource = none, previewCount = 0 })).GetProperty("count").GetInt32());
        foreach (var (tool, column) in new[] { ("GetMaterialScheduleFromMembers", "Material.Piecemark"), ("GetBoltScheduleFromMembers", "Bolt.Diameter"), ("GetWeldScheduleFromMembers", "Weld.Process") })
            Assert.Equal(0, (await server.CallJsonAsync(tool, new { memberNumbersResource = none, columns = new[] { column } })).GetArrayLength());
        // An empty handle list gives no rows and no weight, but its columns are still checked.
        Assert.Equal(0, (await server.CallJsonAsync("GetMaterialSchedule",
            new { materialHandlesResource = noMaterials, columns = new[] { "Material.Piecemark" } })).GetArrayLength());
        Assert.Equal(0, (await server.CallJsonAsync("GetMaterialWeights", new { materialHandlesResource = noMaterials })).GetProperty("totalWeight").GetDouble());
        Assert.Contains("[Colour] not found on [Material]", await server.CallErrorAsync("GetMaterialSchedule",
            new { materialHandlesResource = noMaterials, columns = new[] { "Material.Colour" } }));
    }

    /// <summary>
    /// The empty string stands for every member of the job, so each column is checked against real
    /// parts. The messages differ by tool: unknown properties, unknown shorthands, a bare root,
    /// computed values on welds and a wrong root type.
    /// </summary>
    [Fact]
    public async Task Schedules_refuse_a_column_their_type_does_not_have()
    {
        OpenJob();
        var all = "";
        (string Tool, string Column, string Error)[] calls =
        [
            ("GetMaterialScheduleFromMembers", "Material.Shape.Colour", "Material.Shape.Colour: [Colour] not found on [WideFlangeShape]. Available: "),
            ("GetMaterialScheduleFromMembers", "GetMaterialVolume()", "Unknown tool shorthand 'GetMaterialVolume()'. Supported: GetMaterialWeight()"),
            ("GetBoltScheduleFromMembers", "Bolt", "Needs at least Bolt.Property"),
            ("GetWeldScheduleFromMembers", "Weld.ArrowSide.Colour", "[Colour] not found on [WeldSide]"),
            ("GetWeldScheduleFromMembers", "Weld.Size()", "No computed values are available for welds."),
            ("GetHoleScheduleFromMembers", "Material.Piecemark", "'Material' is not a supported root type. Use 'Hole'"),
        ];
        foreach (var (tool, column, error) in calls)
            Assert.Contains(error, await server.CallErrorAsync(tool, new { memberNumbersResource = all, columns = new[] { column } }));
        // Hole groups are gathered from the whole job so that the bad HoleGroup column is tested
        // against a list that is not empty.
        var groups = await Uri("GetHoleGroupsFromMembers", new { memberNumbersResource = all, previewCount = 0 });
        Assert.Contains("[HoleType] not found on [HoleGroup]", await server.CallErrorAsync("GetHoleGroupSchedule",
            new { holeGroupsResource = groups, columns = new[] { "HoleGroup.HoleType" } }));
    }

    /// <summary>
    /// Each handle points past what the job holds: member 99, material index 2 when member 1 has
    /// two materials, bolt index 1 when member 2 has one bolt, and hole and hole-group index 1 on
    /// the bar, which has one of each. Storing them succeeds; only the schedule or weights call
    /// fails.
    /// </summary>
    [Fact]
    public async Task Schedules_and_weights_fail_on_a_handle_the_job_does_not_hold()
    {
        OpenJob();
        // The argument is built as a dictionary because its name changes with the tool.
        async Task<string> Store(string tool, string argument, object handle) =>
            await Uri(tool, new Dictionary<string, object> { [argument] = new[] { handle }, ["previewCount"] = 0 });
        var noMember = await Store("StoreMaterialHandles", "materialHandles", new { MemberNumber = 99, MaterialIndex = 0 });
        var noMaterial = await Store("StoreMaterialHandles", "materialHandles", new { MemberNumber = 1, MaterialIndex = 2 });
        var noBolt = await Store("StoreBoltHandles", "boltHandles", new { MemberNumber = 2, BoltIndex = 1 });
        var noWeld = await Store("StoreWeldHandles", "weldHandles", new { MemberNumber = 99, WeldIndex = 0 });
        var noHole = await Store("StoreHoleHandles", "holeHandles", new { MemberNumber = 1, MaterialIndex = 1, HoleIndex = 1 });
        var noGroup = await Store("StoreHoleGroupHandles", "holeGroupHandles", new { MemberNumber = 1, MaterialIndex = 1, HoleGroupIndex = 1 });

        // The schedule and weights tools both report the unknown member, and the weights message
        // ends with a full stop.
        Assert.Contains("Member 99 not found", await server.CallErrorAsync("GetMaterialSchedule",
            new { materialHandlesResource = noMember, columns = new[] { "Material.Piecemark" } }));
        Assert.Contains("Member 99 not found.", await server.CallErrorAsync("GetMaterialWeights", new { materialHandlesResource = noMember }));
        Assert.Contains("Material index 2 out of range for member 1.", await server.CallErrorAsync("GetMaterialWeights",
            new { materialHandlesResource = noMaterial }));
        // Bolt index 1 is refused the same way by both the bolt schedule and bolt weights.
        Assert.Contains("Bolt index 1 out of range for member 2", await server.CallErrorAsync("GetBoltSchedule",
            new { boltHandlesResource = noBolt, columns = new[] { "Bolt.Diameter" } }));
        Assert.Contains("Bolt index 1 out of range for member 2.", await server.CallErrorAsync("GetBoltWeights", new { boltHandlesResource = noBolt }));
        Assert.Contains("Member 99 not found", await server.CallErrorAsync("GetWeldSchedule",
            new { weldHandlesResource = noWeld, columns = new[] { "Weld.Process" } }));
        // Hole messages name the member, the material and the index. The hole-group message says
        // "not found" where the others say "out of range".
        Assert.Contains("Hole index 1 out of range for material 1 on member 1", await server.CallErrorAsync("GetHoleScheduleFromHoles",
            new { holeHandleResource = noHole, columns = new[] { "Hole.Diameter" } }));
        Assert.Contains("Hole group index 1 not found on material 1, member 1", await server.CallErrorAsync("GetHoleGroupSchedule",
            new { holeGroupsResource = noGroup, columns = new[] { "HoleGroup.Diameter" } }));
    }
}
