/*
 * Checks the job, member, sequence, zone, type, weight, group, grid line and UDC tools against one
 * small job. Each test first calls OpenJob, which builds six members in memory and makes them the
 * fixture's current job. It then calls tools by name through the shared server and checks their
 * JSON, their text or their error message. Several tools answer with a stored resource URI plus a
 * count and a preview; the tests read the full list back with PayloadAsync, and Store turns member
 * numbers into a URI for tools that take one. Stored resources outlive each test, so checks pick
 * out their own URIs instead of assuming an empty store.
 */
using System.Text.Json;
using DesignData.SDS2.Model;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using Xunit;

namespace sds2_mcp.Tests;

/// <summary>The job, member, sequence, zone, type, weight, group, grid line and UDC tools.</summary>
[Collection("server")]
public class MemberToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Six members: two beams of one group (1, 2), a column (3), a girt (4), a custom hand rail with
    /// a Python object (5) and a custom ladder without one and without a sequence (6).
    /// </summary>
    private static void OpenJob()
    {
        // The job name is what GetSDS2OpenJob returns and the jobId that stored resources carry,
        // as two of the tests assert.
        var job = new DesignData.SDS2.Database.Job { Name = "Member job" };
        Sequence seq1 = new() { Name = "Seq 1" }, seq2 = new() { Name = "Seq 2" }, seq3 = new() { Name = "Seq 3" };
        job.Setup.Sequences.AddRange([seq1, seq2, seq3]);
        // Zone A repeats Seq 1 while GetZones is expected to echo the list as given, duplicate
        // included, so only the member lookup by zone removes the repeat.
        job.Setup.Zones.Add(new JobZone { Name = "Zone A", Sequences = { seq1, seq2, seq1 } });
        job.Setup.Zones.Add(new JobZone { Name = "Zone B", Sequences = { seq3 } });
        // Each trailing double becomes one Material, so member 1 weighs 120.5 + 30.25 = 150.75,
        // member 3 weighs 490.125 and member 6, with none, weighs 0. The weight and schedule tests
        // rely on these sums. Member 6 also has a null sequence, so no sequence lookup finds it.
        job.MemberList.AddRange([
            Make(new Member(), 1, "Beam", "Beam", seq1, "B1", "W12x26", 120.5, 30.25),
            Make(new Member(), 2, "Beam", "Beam", seq1, "B1", "W12x26", 120.5),
            Make(new Member(), 3, "Column", "Column", seq2, "C1", "W10x49", 490.125),
            Make(new Member(), 4, "Member", "Girt", seq3, "G1", "C8x11.5", 57.5),
            Make(new PythonMember { PythonObject = new DynamicPython { Attributes = { ["walkside"] = "left" } } },
                5, "Member", "Hand Rail", seq3, "HR1", "", 80.0, 0.0004),
            Make(new PythonMember(), 6, "Member", "Ladder", null, "L1", ""),
        ]);
        // The group's handle 7 is outside the member numbers 1 to 6. Member 1 is both main and
        // piecemark member, and both beams are submembers, which is why GetGroupMember finds the
        // group from member 2 as well.
        job.GroupMemberList.Add(new GroupMember
        {
            Handle = new(7), Piecemark = "B1", Description = "Beams B1", IsMarkedForDetailing = true,
            MainMemberHandle = new(1), PiecemarkMemberHandle = new(1), Submembers = { new(1), new(2) },
        });
        // Grid line A carries the values GetGridLine is checked against: depth 24, origin Y 240
        // and view bounds X from -10 to 360. Only the origin of its transform is set here.
        job.GridLineList.Add(new GridLine
        {
            Handle = new(0), Name = "A", GridType = GridType.StraightFinite, DepthOut = 24,
            ToGlobalCoordinates = new() { Origin = new() { X = 0, Y = 240, Z = 0 } },
            ViewBounds2D = new() { MinX = -10, MinY = 0, MaxX = 360, MaxY = 0 },
        });
        // The curved line only adds a name and a type, and ListGridLines is expected to list it
        // after A, in the order added.
        job.GridLineList.Add(new GridLine { Handle = new(1), Name = "1", GridType = GridType.Curved });
        // The condition and the clip-angle specification come back from GetUserDefinedConnection
        // as flattened keys such as Condition.MemberType and Spec.BoltDiameter.
        job.UserDefinedConnectionList.Add(new UserDefinedConnection
        {
            Handle = new(0), Name = "Clip L4", Condition = new() { MemberType = "Beam" },
            InputSpecification = new ClipAngleSpecification { BoltDiameter = 0.75 },
        });
        // Open sets the static current job, so every test's OpenJob replaces whatever job an
        // earlier test left open.
        McpServerFixture.Open(job);
    }

    /// <summary>
    /// Sets the member number as the handle, the type, the description, the sequence, the piecemark
    /// and the section, and adds one Material per weight. It returns the instance it was given, so
    /// a PythonMember passes through with its Python object intact.
    /// </summary>
    private static Member Make(Member m, int number, string type, string description, Sequence? sequence,
        string piecemark, string section, params double[] materialWeights)
    {
        m.Handle = new(number);
        m.MemberType = new MemberType { Name = type };
        m.MemberTypeDescription = description;
        m.Sequence = sequence;
        m.Piecemark = piecemark;
        m.SectionSize = section;
        m.Materials.AddRange(materialWeights.Select(w => new Material { Weight = w }));
        return m;
    }

    private static int[] Ints(JsonElement array) => array.EnumerateArray().Select(e => e.GetInt32()).ToArray();

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    /// <summary>
    /// Returns only the URI of the stored list. The store keeps the given order and also keeps
    /// numbers that match no member, as the count test shows.
    /// </summary>
    private async Task<string> Store(params int[] memberNumbers) =>
        (await server.CallJsonAsync("StoreMemberIds", new { memberNumbers })).GetProperty("resourceUri").GetString()!;

    /// <summary>
    /// The version string is fixed. The two documents must match the embedded markdown exactly.
    /// </summary>
    [Fact]
    public async Task Job_info_tools_name_the_version_the_open_job_and_the_documents()
    {
        OpenJob();

        Assert.Equal("2027.0", await server.CallTextAsync("GetSDS2Version"));
        Assert.Equal("Member job", await server.CallTextAsync("GetSDS2OpenJob"));
        Assert.Equal(EmbeddedDocs.GetConventionsMarkdown(), await server.CallTextAsync("GetSDS2Conventions"));
        Assert.Equal(EmbeddedDocs.GetUsageInstructionsMarkdown(), await server.CallTextAsync("GetUsageInstructions"));
    }

    /// <summary>
    /// Numbers 4, 2 and 9 are stored as given: the unknown 9 still counts toward 3, and
    /// previewCount 2 cuts the preview to 4, 2 while the payload keeps all three.
    /// </summary>
    [Fact]
    public async Task Member_ids_are_counted_listed_and_stored()
    {
        OpenJob();

        Assert.Equal("6", await server.CallTextAsync("GetMemberCount"));
        string all = await server.CallTextAsync("GetAllMemberIds");
        Assert.StartsWith("memory://sds2/member-id-list/", all);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Ints(await server.PayloadAsync(all)));

        var stored = await server.CallJsonAsync("StoreMemberIds", new { memberNumbers = new[] { 4, 2, 9 }, previewCount = 2 });
        Assert.Equal(3, stored.GetProperty("count").GetInt32());
        Assert.Equal(new[] { 4, 2 }, Ints(stored.GetProperty("previewMemberNumbers")));
        Assert.Equal(new[] { 4, 2, 9 }, Ints(await server.PayloadAsync(stored.GetProperty("resourceUri").GetString()!)));
    }

    /// <summary>
    /// With no previewCount, the sequence lookup previews only member 4 although its count is 2.
    /// The error cases show that names are matched case-sensitively, since "seq 1" fails even
    /// though "Seq 1" exists.
    /// </summary>
    [Fact]
    public async Task Sequences_and_zones_select_their_members_and_unknown_names_list_the_valid_ones()
    {
        OpenJob();

        Assert.Equal(new[] { "Seq 1", "Seq 2", "Seq 3" }, Strings(await server.CallJsonAsync("GetSequences")));
        var zones = await server.CallJsonAsync("GetZones");
        Assert.Equal(new[] { "Zone A", "Zone B" }, zones.EnumerateArray().Select(z => z.GetProperty("name").GetString()));
        Assert.Equal(new[] { "Seq 1", "Seq 2", "Seq 1" }, Strings(zones[0].GetProperty("sequences")));

        var bySequence = await server.CallJsonAsync("GetMemberIdsBySequence", new { sequence = "Seq 3" });
        Assert.Equal(2, bySequence.GetProperty("count").GetInt32());
        Assert.Equal(new[] { 4 }, Ints(bySequence.GetProperty("previewMemberNumbers")));
        Assert.Equal(new[] { 4, 5 }, Ints(await server.PayloadAsync(bySequence.GetProperty("resourceUri").GetString()!)));
        // Zone A lists Seq 1 twice; its members are listed once.
        var byZone = await server.CallJsonAsync("GetMemberIdsByZone", new { zone = "Zone A", previewCount = 0 });
        Assert.Empty(byZone.GetProperty("previewMemberNumbers").EnumerateArray());
        Assert.Equal(new[] { 1, 2, 3 }, Ints(await server.PayloadAsync(byZone.GetProperty("resourceUri").GetString()!)));

        Assert.Contains("Sequence seq 1 not found. Valid sequences: Seq 1, Seq 2, Seq 3",
            await server.CallErrorAsync("GetMemberIdsBySequence", new { sequence = "seq 1" }));
        Assert.Contains("Zone Zone C not found. Valid zones: Zone A, Zone B",
            await server.CallErrorAsync("GetMemberIdsByZone", new { zone = "Zone C" }));
    }

    /// <summary>
    /// GetMemberCountByType is expected to answer Beam before Girt even though member 4 was stored
    /// first, so its rows do not follow the resource's order. GetMemberIdsByType matches "Member"
    /// by type name, giving 4, 5 and 6, and "Girt" by description, giving 4.
    /// </summary>
    [Fact]
    public async Task Member_types_are_listed_counted_and_matched_by_name_or_description()
    {
        OpenJob();

        var types = await server.CallJsonAsync("GetMemberTypesInJob");
        Assert.Equal(new[] { "Beam/Beam", "Column/Column", "Member/Girt", "Member/Hand Rail", "Member/Ladder" },
            types.EnumerateArray().Select(t => t.GetProperty("memberType").GetString() + "/" + t.GetProperty("memberTypeDescription").GetString()));

        // Only the members of the resource are counted; an unknown number is skipped.
        var counts = await server.CallJsonAsync("GetMemberCountByType", new { memberNumbersResource = await Store(4, 1, 2, 99) });
        Assert.Equal(new[] { "Beam/Beam/2", "Member/Girt/1" }, counts.EnumerateArray().Select(c =>
            $"{c.GetProperty("memberType").GetString()}/{c.GetProperty("memberTypeDescription").GetString()}/{c.GetProperty("count").GetInt32()}"));
        Assert.Empty((await server.CallJsonAsync("GetMemberCountByType", new { memberNumbersResource = await Store() })).EnumerateArray());

        var byName = await server.CallJsonAsync("GetMemberIdsByType", new { memberType = "Member", previewCount = 5 });
        Assert.Equal(new[] { 4, 5, 6 }, Ints(byName.GetProperty("previewMemberNumbers")));
        var byDescription = await server.CallJsonAsync("GetMemberIdsByType", new { memberType = "Girt" });
        Assert.Equal(new[] { 4 }, Ints(await server.PayloadAsync(byDescription.GetProperty("resourceUri").GetString()!)));

        var type = await server.CallJsonAsync("GetMemberType", new { memberNumber = 5 });
        Assert.Equal("Member", type.GetProperty("memberType").GetString());
        Assert.Equal("Hand Rail", type.GetProperty("memberTypeDescription").GetString());
        Assert.Contains("Member 99 not found.", await server.CallErrorAsync("GetMemberType", new { memberNumber = 99 }));
    }

    /// <summary>
    /// Members 5 and 6 are both PythonMember and so both count as custom. Only member 5 has a
    /// Python object set, so the second tool finds one member.
    /// </summary>
    [Fact]
    public async Task Custom_members_are_the_python_members_and_python_objects_a_subset()
    {
        OpenJob();

        var custom = await server.CallJsonAsync("GetCustomMemberIds", new { previewCount = 5 });
        Assert.Equal(new[] { 5, 6 }, Ints(custom.GetProperty("previewMemberNumbers")));
        var withPython = await server.CallJsonAsync("GetMemberIdsWithPythonObject");
        Assert.Equal(1, withPython.GetProperty("count").GetInt32());
        Assert.Equal(new[] { 5 }, Ints(await server.PayloadAsync(withPython.GetProperty("resourceUri").GetString()!)));
    }

    /// <summary>
    /// The columns reach the same member through three root spellings: Member, MemberBrief and the
    /// full type name. The row keys drop the root, so the columns become Piecemark, Sequence.Name
    /// and SectionSize, and the shorthands become Weight and MemberType. Rows follow the stored
    /// order, 5 then 3.
    /// </summary>
    [Fact]
    public async Task Member_schedule_reads_member_paths_and_shorthands_and_refuses_an_unknown_column()
    {
        OpenJob();
        string members = await Store(5, 3);

        var rows = await server.CallJsonAsync("GetMemberSchedule", new
        {
            memberNumbersResource = members,
            columns = new[] { "Member.Piecemark", "MemberBrief.Sequence.Name", "DesignData.SDS2.Model.Member.SectionSize", "GetMemberWeight()", "GetMemberType()" },
        });

        Assert.Equal(2, rows.GetArrayLength());
        var rail = rows[0];
        Assert.Equal(5, rail.GetProperty("MemberNumber").GetInt32());
        Assert.Equal("HR1", rail.GetProperty("Piecemark").GetString());
        Assert.Equal("Seq 3", rail.GetProperty("Sequence.Name").GetString());
        Assert.Equal("", rail.GetProperty("SectionSize").GetString());
        // 80 + 0.0004, rounded to three places.
        Assert.Equal(80.0, rail.GetProperty("Weight").GetDouble());
        Assert.Equal("Member", rail.GetProperty("MemberType").GetString());
        Assert.Equal("W10x49", rows[1].GetProperty("SectionSize").GetString());
        Assert.Equal(490.125, rows[1].GetProperty("Weight").GetDouble());

        // The resource is empty here, yet the unknown column still fails, so columns are checked
        // even when no member is read.
        string error = await server.CallErrorAsync("GetMemberSchedule", new { memberNumbersResource = "", columns = new[] { "Member.Piecemark", "Member.Mark" } });
        Assert.Contains("Member.Mark: [Mark] not found on [Member]. Available: ", error);
        Assert.Contains("Unknown tool shorthand [GetWeight()]",
            await server.CallErrorAsync("GetMemberSchedule", new { memberNumbersResource = "", columns = new[] { "GetWeight()" } }));
        // An End(...) segment validates as it evaluates; a resource of no members gives no rows.
        Member.Get(new(1))!.Left = new() { Location = new() { X = 12.5 } };
        var ends = await server.CallJsonAsync("GetMemberSchedule", new { memberNumbersResource = await Store(1), columns = new[] { "Member.End(Left).Location.X" } });
        Assert.Equal(12.5, ends[0].GetProperty("End(Left).Location.X").GetDouble());
        Assert.Equal(0, (await server.CallJsonAsync("GetMemberSchedule", new { memberNumbersResource = await Store(), columns = new[] { "Member.Piecemark" } })).GetArrayLength());
    }

    /// <summary>
    /// The total is 150.75 + 490.125 + 0 = 640.875. One unknown member fails the whole call, unlike
    /// GetMemberCountByType, which skips it. A weight-items URI passed back as input is refused by
    /// its kind.
    /// </summary>
    [Fact]
    public async Task Member_weights_sum_the_material_of_each_member()
    {
        OpenJob();

        var weights = await server.CallJsonAsync("GetMemberWeights", new { memberNumbersResource = await Store(1, 3, 6) });

        Assert.Equal(640.875, weights.GetProperty("totalWeight").GetDouble());
        Assert.Equal(3, weights.GetProperty("itemCount").GetInt32());
        var items = await server.PayloadAsync(weights.GetProperty("itemsResourceUri").GetString()!);
        Assert.Equal(new[] { "1:150.75", "3:490.125", "6:0" }, items.EnumerateArray().Select(i =>
            $"{i.GetProperty("memberNumber").GetInt32()}:{i.GetProperty("weight").GetDouble()}"));

        Assert.Contains("Member 99 not found.", await server.CallErrorAsync("GetMemberWeights", new { memberNumbersResource = await Store(1, 99) }));
        Assert.Contains("Resource kind must be 'member-id-list' but was 'member-weight-items'.",
            await server.CallErrorAsync("GetMemberWeights", new { memberNumbersResource = weights.GetProperty("itemsResourceUri").GetString() }));
    }

    /// <summary>
    /// The weight items, stored after the id list, are expected to be listed before it. The kind
    /// filter " Member-ID-List " still matches, so the filter is trimmed and compared without
    /// regard to case. Deleting a URI a second time answers Deleted false instead of failing.
    /// </summary>
    [Fact]
    public async Task Stored_resources_are_listed_by_kind_read_and_deleted()
    {
        OpenJob();
        string ids = await Store(3, 1);
        string items = (await server.CallJsonAsync("GetMemberWeights", new { memberNumbersResource = ids })).GetProperty("itemsResourceUri").GetString()!;

        var all = await server.CallJsonAsync("ListStoredResources");
        var mine = all.EnumerateArray().Where(r => r.GetProperty("resourceUri").GetString() is var u && (u == ids || u == items)).ToList();
        Assert.Equal(new[] { "member-weight-items", "member-id-list" }, mine.Select(r => r.GetProperty("kind").GetString()));
        Assert.All(mine, r => Assert.Equal("Member job", r.GetProperty("jobId").GetString()));
        var idLists = await server.CallJsonAsync("ListStoredResources", new { kindFilter = " Member-ID-List " });
        Assert.All(idLists.EnumerateArray(), r => Assert.Equal("member-id-list", r.GetProperty("kind").GetString()));
        Assert.Contains(idLists.EnumerateArray(), r => r.GetProperty("resourceUri").GetString() == ids && r.GetProperty("itemCount").GetInt32() == 2);

        var read = await server.CallJsonAsync("ReadStoredResource", new { resourceUri = items });
        Assert.Equal("member-weight-items", read.GetProperty("Kind").GetString());
        Assert.Equal(ids, read.GetProperty("Metadata").GetProperty("InputResourceUri").GetString());

        var deleted = await server.CallJsonAsync("DeleteStoredResource", new { resourceUri = ids });
        Assert.True(deleted.GetProperty("Deleted").GetBoolean());
        Assert.Contains($"Resource '{ids}' not found.", await server.CallErrorAsync("ReadStoredResource", new { resourceUri = ids }));
        Assert.False((await server.CallJsonAsync("DeleteStoredResource", new { resourceUri = ids })).GetProperty("Deleted").GetBoolean());
        Assert.DoesNotContain((await server.CallJsonAsync("ListStoredResources")).EnumerateArray(), r => r.GetProperty("resourceUri").GetString() == ids);
    }

    /// <summary>
    /// Member 3 belongs to no group and gets empty text back, while member 99 is refused with an
    /// error.
    /// </summary>
    [Fact]
    public async Task Group_members_are_listed_and_found_from_any_of_their_members()
    {
        OpenJob();

        var groups = await server.CallJsonAsync("ListGroupMembers");
        Assert.Equal(1, groups.GetArrayLength());
        Assert.Equal("B1", groups[0].GetProperty("piecemark").GetString());
        Assert.Equal(1, groups[0].GetProperty("mainMemberNumber").GetInt32());
        Assert.Equal(2, groups[0].GetProperty("submemberCount").GetInt32());

        var group = await server.CallJsonAsync("GetGroupMember", new { memberNumber = 2 });
        Assert.Equal("Beams B1", group.GetProperty("description").GetString());
        Assert.True(group.GetProperty("isMarkedForDetailing").GetBoolean());
        Assert.Equal(1, group.GetProperty("mainMemberNumber").GetInt32());
        Assert.Equal(new[] { 1, 2 }, Ints(group.GetProperty("submemberNumbers")));
        // A member of no group gives no group; an unknown member is refused.
        Assert.Equal("", await server.CallTextAsync("GetGroupMember", new { memberNumber = 3 }));
        Assert.Contains("Could not find member from handle. Member number: 99", await server.CallErrorAsync("GetGroupMember", new { memberNumber = 99 }));
    }

    /// <summary>
    /// Asking for "a" finds "A", so names are matched without regard to case. An unknown name gives
    /// empty text instead of an error.
    /// </summary>
    [Fact]
    public async Task Grid_lines_are_listed_and_found_by_name_in_any_case()
    {
        OpenJob();

        var lines = await server.CallJsonAsync("ListGridLines");
        Assert.Equal(new[] { "A:StraightFinite", "1:Curved" }, lines.EnumerateArray().Select(l => l.GetProperty("name").GetString() + ":" + l.GetProperty("gridType").GetString()));

        var a = await server.CallJsonAsync("GetGridLine", new { name = "a" });
        Assert.Equal("A", a.GetProperty("name").GetString());
        Assert.Equal("None", a.GetProperty("arcType").GetString());
        Assert.Equal(24, a.GetProperty("depthOut").GetDouble());
        Assert.Equal(240, a.GetProperty("globalOrigin").GetProperty("y").GetDouble());
        Assert.Equal(1, a.GetProperty("globalZAxis").GetProperty("z").GetDouble());
        Assert.Equal(360, a.GetProperty("viewBoundsMax").GetProperty("x").GetDouble());
        Assert.Equal(-10, a.GetProperty("viewBoundsMin").GetProperty("x").GetDouble());
        Assert.Equal("", await server.CallTextAsync("GetGridLine", new { name = "Z" }));
    }

    /// <summary>
    /// SpecificationType is read as ClipAngle from the ClipAngleSpecification, and BoltDiameter
    /// comes back as the string "0.75", not as a number.
    /// </summary>
    [Fact]
    public async Task User_defined_connections_are_listed_and_read_with_their_specification()
    {
        OpenJob();

        var udcs = await server.CallJsonAsync("ListUserDefinedConnections");
        Assert.Equal("Clip L4", udcs.EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Equal("Beam", udcs[0].GetProperty("memberType").GetString());

        var udc = await server.CallJsonAsync("GetUserDefinedConnection", new { name = "Clip L4" });
        Assert.Equal("Clip L4", udc.GetProperty("Name").GetString());
        Assert.Equal("Beam", udc.GetProperty("Condition.MemberType").GetString());
        Assert.Equal("ClipAngle", udc.GetProperty("Spec.SpecificationType").GetString());
        Assert.Equal("0.75", udc.GetProperty("Spec.BoltDiameter").GetString());
        Assert.Contains("User-defined connection Clip L5 not found.", await server.CallErrorAsync("GetUserDefinedConnection", new { name = "Clip L5" }));
    }
}
