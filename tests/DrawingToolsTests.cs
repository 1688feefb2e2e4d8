/*
 * Tests the drawing tools against one small job built in memory. Each test calls OpenJob, then
 * calls tools through the shared server fixture and checks the JSON they return. Tools that
 * produce lists of handles or member numbers keep the list on the server and return a resourceUri
 * with a count; Stored reads that payload back and checks it against the count. Member lists go
 * into tools the same way, through StoreMemberIds. Every test opens its own job first, so no
 * result depends on the job another test in the "server" collection left open.
 */
using System.Text.Json;
using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Model;
using Xunit;

namespace sds2_mcp.Tests;

[Collection("server")]
public class DrawingToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Model material with ABM_Length defaulting to 0 and grade A572-50, which is also the default
    /// grade of Line, so the two agree unless a test sets them apart.
    /// </summary>
    private static Material Mat(string mark, string description, double weight, double length = 0, string grade = "A572-50") =>
        new() { Piecemark = mark, Description = description, Grade = new() { Name = grade }, Weight = weight, ABM_Length = length };

    /// <summary>
    /// Bill line whose UnitQuantity and TotalQuantity are both set to quantity; the comparison
    /// tests depend on UnitQuantity matching how often a minor mark appears in the member's
    /// materials.
    /// </summary>
    private static BillOfMaterialLine Line(string major, string minor, string description, int quantity, double weight,
        double length = 0, string grade = "A572-50", bool hidden = false) =>
        new() { Piecemark = major, MinorMark = minor, Description = description, Grade = grade, Length = length,
            UnitQuantity = quantity, TotalQuantity = quantity, UnitWeight = weight, IsLineHidden = hidden };

    /// <summary>
    /// A drawing handle is its table plus its index within that table, which Handles later prints
    /// as "Table:index".
    /// </summary>
    private static Drawing Dwg(TableWithDrawings table, int index, string name, string sheet = "") =>
        new() { Handle = new(table, index), Name = name, Status = new() { Sheet = sheet } };

    /// <summary>
    /// Members 1 and 4 are B_1 (detailed on Detail 0, whose bill matches the model), member 2 is
    /// B_2 (Detail 1, whose bill differs), member 3 is C_1 (never detailed). Both Details sit on
    /// DetailSheet D-1; an erection view on sheet E-1 shows members 1 and 2.
    /// </summary>
    private static void OpenJob()
    {
        var job = new Job { Name = "drawings" };
        var b1 = new Member { Handle = new(1), Piecemark = "B_1" };
        // p2 appears twice here, so the bill line p2 with quantity 2 matches the model.
        b1.Materials.AddRange([Mat("p1", "PL1/4x6", 10, 6), Mat("p2", "PL3/8x11", 20), Mat("p2", "PL3/8x11", 20)]);
        var b2 = new Member { Handle = new(2), Piecemark = "B_2" };
        // Against detail1's bill, p3 appears twice but the bill says 1, p4's bill grade is A36
        // rather than A572-50, and p5 is billed as p5b. These give the three differences the last
        // test expects.
        b2.Materials.AddRange([Mat("p3", "L4x4x1/4", 30), Mat("p3", "L4x4x1/4", 30), Mat("p4", "PL1/2x8", 40), Mat("p5", "PL1/4x4", 5)]);
        var c1 = new Member { Handle = new(3), Piecemark = "C_1" };
        c1.Materials.Add(Mat("p6", "PL1x14", 50));
        // Member 4 shares piecemark B_1 with member 1, so tools that resolve piecemarks to members
        // return both.
        job.MemberList.AddRange([b1, b2, c1, new Member { Handle = new(4), Piecemark = "B_1" }]);

        var detail0 = Dwg(TableWithDrawings.Detail, 0, "B_1", "D-1");
        detail0.Piecemarks.Add((PiecemarkType.Major, "B_1"));
        // The hidden p9 line has no model material; it only appears when hidden lines are
        // requested.
        detail0.BillOfMaterial.Lines.AddRange([Line("B_1", "p1", "PL1/4x6", 1, 10, 6), Line("B_1", "p2", "PL3/8x11", 2, 20),
            Line("B_1", "p9", "PL1/8x2", 1, 1, hidden: true)]);
        detail0.BillOfMaterial.Sequences.Add(new() { Name = "SEQ1", Quantity = 2, AdvanceMill = "AM1" });
        var detail1 = Dwg(TableWithDrawings.Detail, 1, "B_2", "D-1");
        detail1.Piecemarks.Add((PiecemarkType.Major, "B_2"));
        detail1.BillOfMaterial.Lines.AddRange([Line("B_2", "p3", "L4x4x1/4", 1, 30), Line("B_2", "p4", "PL1/2x8", 1, 40, grade: "A36"),
            Line("B_2", "p5b", "PL1/4x4", 1, 5)]);
        // Sheet D-1 lists both major marks, so it resolves to every member carrying B_1 or B_2:
        // members 1, 2 and 4.
        var sheet = Dwg(TableWithDrawings.DetailSheet, 0, "D-1");
        sheet.Piecemarks.AddRange([(PiecemarkType.Major, "B_1"), (PiecemarkType.Major, "B_2")]);
        // The submaterial drawing and the gather sheet are found only through minor mark p1.
        var submaterial = Dwg(TableWithDrawings.Submaterial, 0, "p1");
        submaterial.Piecemarks.Add((PiecemarkType.Minor, "p1"));
        var gather = Dwg(TableWithDrawings.GatherSheet, 0, "G-1");
        gather.Piecemarks.Add((PiecemarkType.Minor, "p1"));
        // The view names sheet E-1, which is the ErectionSheet added below; that sheet lists no
        // members of its own.
        var view = Dwg(TableWithDrawings.ErectionView, 0, "plan", "E-1");
        view.Members.AddRange([new MemberHandle(1), new MemberHandle(2)]);
        job.DrawingList.AddRange([detail0, detail1, sheet, submaterial, gather, view, Dwg(TableWithDrawings.ErectionSheet, 0, "E-1")]);
        McpServerFixture.Open(job);
    }

    /// <summary>
    /// With no numbers the stored list is empty; tools given that resource return a count of 0.
    /// </summary>
    private async Task<string> MemberIds(params int[] memberNumbers) =>
        (await server.CallJsonAsync("StoreMemberIds", new { memberNumbers })).GetProperty("resourceUri").GetString()!;

    /// <summary>
    /// Flattens handle objects to "Table:index" strings, e.g. {table: "Detail", index: 0} becomes
    /// "Detail:0", so whole lists compare in one assert.
    /// </summary>
    private static string[] Handles(JsonElement handles) =>
        handles.EnumerateArray().Select(h => $"{h.GetProperty("table").GetString()}:{h.GetProperty("index").GetInt32()}").ToArray();

    /// <summary>The handles a drawing-handle-list result stores, checked against its count.</summary>
    private async Task<string[]> Stored(JsonElement result)
    {
        var handles = Handles(await server.PayloadAsync(result.GetProperty("resourceUri").GetString()!));
        Assert.Equal(handles.Length, result.GetProperty("count").GetInt32());
        return handles;
    }

    [Fact]
    public async Task Drawing_handles_from_members_add_erection_drawings_by_members_drawn()
    {
        OpenJob();
        var members = await MemberIds(1);

        // previewCount 1 trims the inline previewDrawingHandles to the first handle, while the
        // stored list holds all of them.
        var all = await server.CallJsonAsync("GetDrawingHandlesFromMembers", new { memberNumbersResource = members, previewCount = 1 });
        var erectionSheets = await server.CallJsonAsync("GetDrawingHandlesFromMembers", new { memberNumbersResource = members, sheetType = "ErectionSheet" });
        var noErection = await server.CallJsonAsync("GetDrawingHandlesFromMembers", new { memberNumbersResource = members, includeErectionDrawings = false });
        var none = await server.CallJsonAsync("GetDrawingHandlesFromMembers", new { memberNumbersResource = await MemberIds() });

        // Member 1 (B_1) reaches Detail 0 and its sheet D-1 through its piecemark, and reaches the
        // erection view and sheet E-1 because the view lists member 1.
        Assert.Equal(["Detail:0", "DetailSheet:0", "ErectionView:0", "ErectionSheet:0"], await Stored(all));
        Assert.Equal(["Detail:0"], Handles(all.GetProperty("previewDrawingHandles")));
        Assert.Equal(["ErectionSheet:0"], await Stored(erectionSheets));
        // With includeErectionDrawings false, only the drawings reached through piecemarks remain.
        Assert.Equal(["Detail:0", "DetailSheet:0"], await Stored(noErection));
        Assert.Equal(0, none.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Drawing_handles_from_piecemarks_find_parent_details_of_minor_marks_and_erection_of_major_marks()
    {
        OpenJob();

        // Minor mark p1 finds the submaterial and gather drawings that list it, then Detail 0,
        // whose bill has a p1 line, and that Detail's sheet D-1.
        var minor = await server.CallJsonAsync("GetDrawingHandlesFromPiecemarks", new { piecemarks = new[] { "p1" }, piecemarkType = "Minor" });
        var minorDetailOnly = await server.CallJsonAsync("GetDrawingHandlesFromPiecemarks", new { piecemarks = new[] { "p1" }, piecemarkType = "Minor", sheetType = "Detail" });
        // Major mark B_2 reaches the erection drawings through member 2, which the view lists.
        var major = await server.CallJsonAsync("GetDrawingHandlesFromPiecemarks", new { piecemarks = new[] { "B_2" }, piecemarkType = "Major" });

        Assert.Equal(["Submaterial:0", "GatherSheet:0", "Detail:0", "DetailSheet:0"], await Stored(minor));
        Assert.Equal(["Detail:0"], await Stored(minorDetailOnly));
        Assert.Equal(["Detail:1", "DetailSheet:0", "ErectionView:0", "ErectionSheet:0"], await Stored(major));
    }

    [Fact]
    public async Task Drawing_handles_by_sheet_type_list_that_table()
    {
        OpenJob();

        var details = await server.CallJsonAsync("GetDrawingHandlesBySheetType", new { sheetType = "Detail" });

        Assert.Equal(["Detail:0", "Detail:1"], await Stored(details));
    }

    [Fact]
    public async Task Stored_drawing_handles_are_resolved_only_by_later_tools()
    {
        OpenJob();

        // Storing does not check tables, so the unknown "Nope" is stored as given; the error only
        // comes when a tool tries to resolve it.
        var stored = await server.CallJsonAsync("StoreDrawingHandles", new { drawingHandles = new[] { new { Table = "Detail", Index = 1 }, new { Table = "Nope", Index = 0 } } });
        var error = await server.CallErrorAsync("GetBillOfMaterialLines", new { drawingHandlesResource = stored.GetProperty("resourceUri").GetString() });
        // Index 7 does not exist; the error repeats the table name in the lowercase it was given.
        var missing = await server.CallJsonAsync("StoreDrawingHandles", new { drawingHandles = new[] { new { Table = "detail", Index = 7 } } });
        var missingError = await server.CallErrorAsync("GetDrawingSchedule", new { drawingHandlesResource = missing.GetProperty("resourceUri").GetString(), columns = new[] { "Drawing.Name" } });

        Assert.Equal(["Detail:1", "Nope:0"], await Stored(stored));
        Assert.Contains("'Nope' is not a valid drawing table. Available: Detail, Submaterial, DetailSheet", error);
        Assert.Contains("Drawing not found for table detail, index 7", missingError);
    }

    [Fact]
    public async Task Drawing_schedule_gives_table_index_and_the_drawing_columns()
    {
        OpenJob();
        var uri = (await server.CallJsonAsync("StoreDrawingHandles", new { drawingHandles = new[] { new { Table = "ErectionView", Index = 0 }, new { Table = "Detail", Index = 1 } } }))
            .GetProperty("resourceUri").GetString();

        // A column path may start with the full type name or with the bare Drawing root. Output
        // keys drop that root, so "Drawing.Status.Sheet" becomes "Status.Sheet".
        var rows = await server.CallJsonAsync("GetDrawingSchedule", new { drawingHandlesResource = uri,
            columns = new[] { "DesignData.SDS2.Detail.Drawing.Name", "Drawing.DrawingType", "Drawing.Status.Sheet", "Drawing.Status.FabricatedDate" } });
        var badRoot = await server.CallErrorAsync("GetDrawingSchedule", new { drawingHandlesResource = uri, columns = new[] { "Member.Name" } });

        Assert.Equal(2, rows.GetArrayLength());
        var view = rows[0];
        // Rows keep the stored order, ErectionView before Detail. The unset FabricatedDate reads
        // as "(not set)".
        Assert.Equal(("ErectionView", 0, "plan", "ErectionView", "E-1", "(not set)"), (view.GetProperty("Table").GetString(), view.GetProperty("Index").GetInt32(),
            view.GetProperty("Name").GetString(), view.GetProperty("DrawingType").GetString(), view.GetProperty("Status.Sheet").GetString(), view.GetProperty("Status.FabricatedDate").GetString()));
        Assert.Equal(("B_2", "D-1"), (rows[1].GetProperty("Name").GetString(), rows[1].GetProperty("Status.Sheet").GetString()));
        Assert.Contains("'Member' is not a supported root type", badRoot);
    }

    [Fact]
    public async Task Sheet_members_resolve_the_bill_piecemarks_to_every_member_carrying_them()
    {
        OpenJob();

        // The Detail named B_1 bills piecemark B_1, which members 1 and 4 carry; previewCount 1
        // shows only member 1.
        var detail = await server.CallJsonAsync("GetSheetMembers", new { sheetName = "B_1", sheetType = "Detail", previewCount = 1 });
        // A DetailSheet's bill is that of the Details placed on it.
        var sheet = await server.CallJsonAsync("GetSheetMembers", new { sheetName = "D-1", sheetType = "DetailSheet" });
        // No gather sheet is named B_1; G-1 is the only one.
        var error = await server.CallErrorAsync("GetSheetMembers", new { sheetName = "B_1", sheetType = "GatherSheet" });

        Assert.Equal(("B_1", "Detail", 2), (detail.GetProperty("sheetName").GetString(), detail.GetProperty("table").GetString(), detail.GetProperty("count").GetInt32()));
        Assert.Equal([1], detail.GetProperty("previewMemberNumbers").EnumerateArray().Select(n => n.GetInt32()));
        Assert.Equal([1, 4], (await server.PayloadAsync(detail.GetProperty("resourceUri").GetString()!)).EnumerateArray().Select(n => n.GetInt32()));
        Assert.Equal([1, 2, 4], (await server.PayloadAsync(sheet.GetProperty("resourceUri").GetString()!)).EnumerateArray().Select(n => n.GetInt32()));
        Assert.Contains("Sheet 'B_1' not found in GatherSheet", error);
    }

    [Fact]
    public async Task Bill_lines_include_hidden_lines_and_sequences_only_when_asked()
    {
        OpenJob();
        // This gives the handles Detail:0 and DetailSheet:0.
        var uri = (await server.CallJsonAsync("GetDrawingHandlesFromPiecemarks", new { piecemarks = new[] { "B_1" }, piecemarkType = "Major", includeErectionDrawings = false }))
            .GetProperty("resourceUri").GetString();

        var plain = await server.CallJsonAsync("GetBillOfMaterialLines", new { drawingHandlesResource = uri });
        var full = await server.CallJsonAsync("GetBillOfMaterialLines", new { drawingHandlesResource = uri, includeHiddenLines = true, includeSequences = true });

        string[] Marks(JsonElement r) => r.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("minorMark").GetString()!).ToArray();
        // The DetailSheet in the list carries no bill lines of its own.
        Assert.Equal(["p1", "p2"], Marks(plain));
        Assert.Equal(0, plain.GetProperty("sequences").GetArrayLength());
        // The hidden p9 line comes third, after the visible lines, in the bill's own order.
        Assert.Equal(["p1", "p2", "p9"], Marks(full));
        var p2 = full.GetProperty("lines")[1];
        // Each line carries its drawing's table, index and name along with the bill fields.
        Assert.Equal(("Detail", 0, "B_1", "B_1", 2, 20.0), (p2.GetProperty("table").GetString(), p2.GetProperty("index").GetInt32(), p2.GetProperty("drawingName").GetString(),
            p2.GetProperty("piecemark").GetString(), p2.GetProperty("unitQuantity").GetInt32(), p2.GetProperty("unitWeight").GetDouble()));
        Assert.True(full.GetProperty("lines")[2].GetProperty("isLineHidden").GetBoolean());
        var sequence = full.GetProperty("sequences").EnumerateArray().Single();
        Assert.Equal(("Detail", "B_1", "SEQ1", 2, "AM1"), (sequence.GetProperty("table").GetString(), sequence.GetProperty("drawingName").GetString(),
            sequence.GetProperty("name").GetString(), sequence.GetProperty("quantity").GetInt32(), sequence.GetProperty("advanceMill").GetString()));
    }

    [Fact]
    public async Task Bill_matching_the_model_is_a_clean_match()
    {
        OpenJob();

        // Members 1 and 4 both carry B_1, yet the call yields a single result, and it reports
        // member 1.
        var result = (await server.CallJsonAsync("CompareBillOfMaterialToModel", new { piecemarks = new[] { "B_1" } })).EnumerateArray().Single();

        // matchedLineCount 2 counts the visible bill lines p1 and p2, each paired with model
        // material.
        Assert.Equal((1, "B_1", "Detail", 0, "B_1", true, 2, false), (result.GetProperty("memberNumber").GetInt32(), result.GetProperty("piecemark").GetString(),
            result.GetProperty("drawingTable").GetString(), result.GetProperty("drawingIndex").GetInt32(), result.GetProperty("drawingName").GetString(),
            result.GetProperty("isMatch").GetBoolean(), result.GetProperty("matchedLineCount").GetInt32(), result.GetProperty("skipped").GetBoolean()));
        Assert.Equal(0, result.GetProperty("differences").GetArrayLength());

        // The hidden bill line has no model material.
        var withHidden = (await server.CallJsonAsync("CompareBillOfMaterialToModel", new { piecemarks = new[] { "B_1" }, includeHiddenLines = true })).EnumerateArray().Single();
        // Including hidden lines adds p9, which has no model material, so it counts as onlyInBom
        // and the match fails.
        Assert.Equal((false, 1), (withHidden.GetProperty("isMatch").GetBoolean(), withHidden.GetProperty("onlyInBomCount").GetInt32()));
        Assert.Equal("p9", withHidden.GetProperty("differences").EnumerateArray().Single().GetProperty("bomMinorMark").GetString());
    }

    [Fact]
    public async Task Bill_comparison_refuses_members_it_cannot_resolve_and_bad_tolerances()
    {
        OpenJob();

        // One piecemark that resolves to no member fails the whole call, even though B_1 resolves.
        Assert.Contains("No member found with piecemark 'X_9'", await server.CallErrorAsync("CompareBillOfMaterialToModel", new { piecemarks = new[] { "B_1", "X_9" } }));
        Assert.Contains("Either 'piecemarks' or 'memberNumbersResource' must be supplied", await server.CallErrorAsync("CompareBillOfMaterialToModel", new { piecemarks = Array.Empty<string>() }));
        // A negative tolerance is rejected before any comparison runs.
        Assert.Contains("lengthTolerance must be a finite non-negative number", await server.CallErrorAsync("CompareBillOfMaterialToModel", new { piecemarks = new[] { "B_1" }, lengthTolerance = -1 }));
    }

    [Fact]
    public async Task Bill_differing_from_the_model_reports_each_difference_and_skips_what_it_cannot_compare()
    {
        OpenJob();

        // Results follow the order of the stored member numbers, including 99, which does not
        // exist.
        var results = await server.CallJsonAsync("CompareBillOfMaterialToModel", new { memberNumbersResource = await MemberIds(2, 3, 99) });

        Assert.Equal(3, results.GetArrayLength());
        var b2 = results[0];
        Assert.False(b2.GetProperty("isMatch").GetBoolean());
        // All three bill lines are paired with model material, including p5b with p5, so
        // matchedLineCount is 3 even though every pair differs.
        Assert.Equal(3, b2.GetProperty("matchedLineCount").GetInt32());
        var differences = b2.GetProperty("differences").EnumerateArray()
            .Select(d => $"{d.GetProperty("differenceType")}:{d.GetProperty("bomMinorMark").GetString()}/{d.GetProperty("modelPiecemark").GetString()}")
            .Order().ToArray();
        Assert.Equal(["GradeMismatch:p4/p4", "PiecemarkMismatch:p5b/p5", "QuantityMismatch:p3/p3"], differences);
        Assert.Equal((1, 1, 1), (b2.GetProperty("quantityMismatchCount").GetInt32(), b2.GetProperty("gradeMismatchCount").GetInt32(), b2.GetProperty("piecemarkMismatchCount").GetInt32()));
        // The model quantity is 2 because p3 appears twice in member 2's materials.
        Assert.Equal(2, b2.GetProperty("differences").EnumerateArray().Single(d => d.GetProperty("differenceType").GetString() == "QuantityMismatch").GetProperty("modelQuantity").GetInt32());

        var (never, unknown) = (results[1], results[2]);
        // Member 3 (C_1) has no Detail and is skipped with a reason instead of failing the call.
        Assert.Equal((3, "C_1", true), (never.GetProperty("memberNumber").GetInt32(), never.GetProperty("piecemark").GetString(), never.GetProperty("skipped").GetBoolean()));
        Assert.Contains("has no Detail drawing", never.GetProperty("skipReason").GetString());
        // A missing member is skipped too, with a fixed message.
        Assert.Equal((99, true, "Member 99 not found."), (unknown.GetProperty("memberNumber").GetInt32(), unknown.GetProperty("skipped").GetBoolean(), unknown.GetProperty("skipReason").GetString()));
    }
}
