/*
 * Runs the selection tools end to end. Each test opens a small job, connects a CadPipeHost as the
 * CAD side of the pipe, calls tools on the shared server, then checks the JSON reply and the
 * host's Selection lists. Handle lists reach the Select tools indirectly: a Store tool saves them
 * and returns a resource URI, and the Select call names that URI. Tests in the "server" collection
 * share one fixture and do not run in parallel. Each test opens its job before connecting the
 * pipe, and disposing the pipe unregisters the shutdown callback before the next test starts.
 */
using System.Text.Json;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using PipeHost;
using Xunit;

namespace sds2_mcp.Tests;

/// <summary>
/// The selection tools ask the CAD program over the pipe; here the pipe host stand-in answers,
/// against the test's job.
/// </summary>
[Collection("server")]
public class SelectionToolsTests(McpServerFixture server)
{
    /// <summary>Members 1 and 2, each with two materials (the first with two holes), a bolt and a weld.</summary>
    private static void OpenJob()
    {
        // With this layout, members 1 and 2 each have valid material indices 0 and 1, hole indices
        // 0 and 1 on material 0 only, bolt 0 and weld 0; the unknown handles in the tests lie just
        // outside these bounds.
        var job = new Job { Name = "selection" };
        foreach (int n in new[] { 1, 2 })
        {
            var member = new Member { Handle = new MemberHandle(n) };
            var plate = new Material();
            plate.Holes.Add(new Hole());
            plate.Holes.Add(new Hole());
            member.Materials.Add(plate);
            member.Materials.Add(new Material());
            member.Bolts.Add(new Bolt());
            member.Welds.Add(new Weld());
            job.MemberList.Add(member);
        }
        McpServerFixture.Open(job);
    }

    /// <summary>Connects the pipe host as the CAD program would; disposing it shuts the pipe down from the host.</summary>
    private sealed class Pipe : IDisposable
    {
        /// <summary>
        /// Host owns the read and write handles that the constructor passes to the server side of
        /// the pipe.
        /// </summary>
        public CadPipeHost Host { get; } = new();

        public Pipe()
        {
            // StartPipeServer must return true before ReadReady is called on the host. A false
            // result throws inside the constructor, so the using statement never disposes a pipe
            // that did not start.
            Assert.True(SDS2Connection.StartPipeServer(5000, Host.ReadHandle, Host.WriteHandle));
            Host.ReadReady();
        }

        public void Dispose()
        {
            // The callback is registered before Shutdown so the signal cannot fire before anything
            // listens. The wait is bounded at 5000 ms, and a timeout fails the test.
            using var closed = new ManualResetEventSlim();
            SDS2Connection.SetHostShutdownCallback(closed.Set);
            Host.Shutdown();
            Assert.True(closed.Wait(5000));
            // Clearing the callback keeps a later shutdown from setting this event after it is
            // disposed.
            SDS2Connection.SetHostShutdownCallback(null);
            Host.Dispose();
        }
    }

    /// <summary>
    /// Every store call sends previewCount 0, and only resourceUri is read from the reply. If the
    /// call faults, t.Result throws an AggregateException that wraps the error.
    /// </summary>
    private Task<string> StoreAsync(string tool, string parameter, object items) =>
        server.CallJsonAsync(tool, new Dictionary<string, object> { [parameter] = items, ["previewCount"] = 0 })
            .ContinueWith(t => t.Result.GetProperty("resourceUri").GetString()!);

    /// <summary>
    /// Raw text keeps the server's property order and camelCase names, so the string asserts check
    /// serialization as well as values.
    /// </summary>
    private static string Json(JsonElement element) => element.GetRawText();

    [Fact]
    public async Task SelectMembers_selects_known_members_and_reports_unknown_ones()
    {
        OpenJob();
        using var pipe = new Pipe();
        // Member 2 exists in the job and member 7 does not, so the reply puts one in each list and
        // only 2 reaches the host's selection.
        var uri = await StoreAsync("StoreMemberIds", "memberNumbers", new[] { 2, 7 });

        var result = await server.CallJsonAsync("SelectMembers", new { memberNumbersResource = uri });

        Assert.Equal("[2]", Json(result.GetProperty("selectedMemberNumbers")));
        Assert.Equal("[7]", Json(result.GetProperty("invalidMemberNumbers")));
        Assert.Equal(new[] { 2 }, pipe.Host.Selection.Members);
    }

    [Fact]
    public async Task SelectMaterials_selects_known_materials_and_reports_unknown_ones()
    {
        OpenJob();
        using var pipe = new Pipe();
        // Member 1 has materials 0 and 1, so index 1 is known and index 2 is one past the end.
        var uri = await StoreAsync("StoreMaterialHandles", "materialHandles", new[]
        {
            new { MemberNumber = 1, MaterialIndex = 1 }, new { MemberNumber = 1, MaterialIndex = 2 },
        });

        var result = await server.CallJsonAsync("SelectMaterials", new { materialHandlesResource = uri });

        Assert.Equal("[{\"memberNumber\":1,\"materialIndex\":1}]", Json(result.GetProperty("selectedMaterialHandles")));
        Assert.Equal("[{\"memberNumber\":1,\"materialIndex\":2}]", Json(result.GetProperty("invalidMaterialHandles")));
        Assert.Equal(new[] { (1, 1) }, pipe.Host.Selection.Materials);
    }

    [Fact]
    public async Task SelectBolts_selects_known_bolts_and_reports_unknown_ones()
    {
        OpenJob();
        using var pipe = new Pipe();
        // Member 3 is not in the job, so bolt 0 on it is unknown even though bolt index 0 exists
        // on members 1 and 2.
        var uri = await StoreAsync("StoreBoltHandles", "boltHandles", new[]
        {
            new { MemberNumber = 2, BoltIndex = 0 }, new { MemberNumber = 3, BoltIndex = 0 },
        });

        var result = await server.CallJsonAsync("SelectBolts", new { boltHandlesResource = uri });

        Assert.Equal("[{\"memberNumber\":2,\"boltIndex\":0}]", Json(result.GetProperty("selectedBoltHandles")));
        Assert.Equal("[{\"memberNumber\":3,\"boltIndex\":0}]", Json(result.GetProperty("invalidBoltHandles")));
    }

    [Fact]
    public async Task SelectWelds_selects_known_welds_and_reports_unknown_ones()
    {
        OpenJob();
        using var pipe = new Pipe();
        // Each member has a single weld, so weld index 1 is out of range.
        var uri = await StoreAsync("StoreWeldHandles", "weldHandles", new[]
        {
            new { MemberNumber = 1, WeldIndex = 0 }, new { MemberNumber = 1, WeldIndex = 1 },
        });

        var result = await server.CallJsonAsync("SelectWelds", new { weldHandlesResource = uri });

        Assert.Equal("[{\"memberNumber\":1,\"weldIndex\":0}]", Json(result.GetProperty("selectedWeldHandles")));
        Assert.Equal("[{\"memberNumber\":1,\"weldIndex\":1}]", Json(result.GetProperty("invalidWeldHandles")));
    }

    [Fact]
    public async Task SelectHoles_selects_known_holes_and_reports_unknown_ones()
    {
        OpenJob();
        using var pipe = new Pipe();
        // Only material 0 carries holes, so hole 1 on material 0 is known while hole 0 on material
        // 1 is not.
        var uri = await StoreAsync("StoreHoleHandles", "holeHandles", new[]
        {
            new { MemberNumber = 2, MaterialIndex = 0, HoleIndex = 1 }, new { MemberNumber = 2, MaterialIndex = 1, HoleIndex = 0 },
        });

        var result = await server.CallJsonAsync("SelectHoles", new { holeHandlesResource = uri });

        Assert.Equal("[{\"memberNumber\":2,\"materialIndex\":0,\"holeIndex\":1}]", Json(result.GetProperty("selectedHoleHandles")));
        Assert.Equal("[{\"memberNumber\":2,\"materialIndex\":1,\"holeIndex\":0}]", Json(result.GetProperty("invalidHoleHandles")));
        Assert.Equal(new[] { (2, 0, 1) }, pipe.Host.Selection.Holes);
    }

    [Fact]
    public async Task Select_tools_refuse_an_empty_resource()
    {
        OpenJob();
        using var pipe = new Pipe();
        // Both stores accept empty lists. The refusal comes from the Select tools when they read
        // the resource back, and the message names the Store tool to use instead.
        var members = await StoreAsync("StoreMemberIds", "memberNumbers", Array.Empty<int>());
        var holes = await StoreAsync("StoreHoleHandles", "holeHandles", Array.Empty<object>());

        Assert.Contains($"Resource '{members}' contained no member numbers. Use StoreMemberIds",
            await server.CallErrorAsync("SelectMembers", new { memberNumbersResource = members }));
        Assert.Contains($"Resource '{holes}' contained no hole handles. Use StoreHoleHandles",
            await server.CallErrorAsync("SelectHoles", new { holeHandlesResource = holes }));
        // An empty resource leaves the host's member selection untouched.
        Assert.Empty(pipe.Host.Selection.Members);
    }

    [Fact]
    public async Task ClearSelection_empties_the_selection_in_the_CAD_program()
    {
        OpenJob();
        using var pipe = new Pipe();
        // The selection is seeded on the host directly rather than through a Select tool, so the
        // assertions show that ClearSelection emptied lists it did not fill.
        pipe.Host.Selection.Members.Add(1);
        pipe.Host.Selection.Bolts.Add((1, 0));

        var result = await server.CallJsonAsync("ClearSelection");

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Empty(pipe.Host.Selection.Members);
        Assert.Empty(pipe.Host.Selection.Bolts);
    }

    /// <summary>
    /// Fills every kind except welds, so the counts are 2, 1, 1, 0, 1 and 1 and the empty-kind path
    /// is covered too.
    /// </summary>
    private static void HoldMixedSelection(CadPipeHost host)
    {
        host.Selection.Members.AddRange(new[] { 1, 2 });
        host.Selection.Materials.Add((2, 1));
        host.Selection.Bolts.Add((1, 0));
        host.Selection.Holes.Add((1, 0, 1));
        host.Selection.MemberEnds.Add((2, "Right"));
    }

    [Fact]
    public async Task GetCurrentSelection_returns_what_the_CAD_program_holds_selected()
    {
        OpenJob();
        using var pipe = new Pipe();
        HoldMixedSelection(pipe.Host);

        var result = await server.CallJsonAsync("GetCurrentSelection");

        // The reply keeps the host's list order, and welds comes back as an empty array rather
        // than being left out.
        Assert.Equal("[1,2]", Json(result.GetProperty("members")));
        Assert.Equal("[{\"memberNumber\":2,\"materialIndex\":1}]", Json(result.GetProperty("materials")));
        Assert.Equal("[{\"memberNumber\":1,\"boltIndex\":0}]", Json(result.GetProperty("bolts")));
        Assert.Equal("[]", Json(result.GetProperty("welds")));
        Assert.Equal("[{\"memberNumber\":1,\"materialIndex\":0,\"holeIndex\":1}]", Json(result.GetProperty("holes")));
        Assert.Equal("[{\"memberNumber\":2,\"end\":\"Right\"}]", Json(result.GetProperty("memberEnds")));
    }

    [Fact]
    public async Task GetSelectionSummary_counts_the_selection_by_kind()
    {
        OpenJob();
        using var pipe = new Pipe();
        HoldMixedSelection(pipe.Host);

        var result = await server.CallJsonAsync("GetSelectionSummary");

        // Comparing the whole object also fixes the property order and rules out extra properties.
        Assert.Equal("{\"memberCount\":2,\"materialCount\":1,\"boltCount\":1,\"weldCount\":0,\"holeCount\":1,\"memberEndCount\":1}", Json(result));
    }

    [Fact]
    public async Task GetCurrentSelectionResources_stores_each_selected_kind_for_the_other_tools()
    {
        OpenJob();
        using var pipe = new Pipe();
        HoldMixedSelection(pipe.Host);

        var result = await server.CallJsonAsync("GetCurrentSelectionResources");

        var members = result.GetProperty("members").GetProperty("resourceUri").GetString()!;
        // The stored members URI works directly as the memberNumbersResource of a schedule tool,
        // which returns one row for each of the two selected members.
        Assert.Equal(2, (await server.CallJsonAsync("GetMemberSchedule", new { memberNumbersResource = members, columns = new[] { "Member.Piecemark" } })).GetArrayLength());
        Assert.Equal("[1,2]", Json(await server.PayloadAsync(members)));
        var holes = result.GetProperty("holes").GetProperty("resourceUri").GetString()!;
        // The holes URI feeds GetHoleScheduleFromHoles, which returns a single row for the one
        // selected hole (1, 0, 1).
        Assert.Single((await server.CallJsonAsync("GetHoleScheduleFromHoles", new { holeHandleResource = holes, columns = new[] { "Hole.Diameter" } })).EnumerateArray());
        // Materials and welds are checked only by count; welds shows a count of 0 even though it
        // has no URI.
        Assert.Equal(1, result.GetProperty("materials").GetProperty("count").GetInt32());
        Assert.Equal(0, result.GetProperty("welds").GetProperty("count").GetInt32());
        // An empty kind has no URI, which the result leaves out.
        Assert.False(result.GetProperty("welds").TryGetProperty("resourceUri", out _));
    }

    [Fact]
    public async Task Selection_tools_fail_at_once_without_a_pipe()
    {
        OpenJob();
        // The stopwatch starts before the call, so the elapsed time covers the whole failed
        // invocation.
        var watch = System.Diagnostics.Stopwatch.StartNew();

        // The pipe's "not connected" error is not an MCP error, so the client gets the SDK's
        // generic message; it comes at once, not after the pipe's 15 s reply timeout.
        Assert.Equal("An error occurred invoking 'ClearSelection'.", await server.CallErrorAsync("ClearSelection"));
        // A 5 s bound separates an immediate failure from one that waited for the pipe's reply.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }
}
