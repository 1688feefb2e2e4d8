/*
 * Runs a console self-check of SDS2ToolsImpl.CompareMemberDetailToModel. Each test builds a small
 * list of bill-of-material rows and a list of model materials for one member, calls the
 * comparison, and checks counts and fields on the result. RunTests resets the shared pass and fail
 * counters, calls every test in a fixed order, prints a colored summary and returns 0 when every
 * check held or 1 otherwise. Assert is the only place the counters change, and it prints each
 * check through PrintStatus as it happens. BomLine and ModelMat fill the fields a test does not
 * vary with fixed values, so each case differs only where it matters.
 */
namespace sds2_mcp;
internal static class BomModelCompareTests
{
    /// <summary>
    /// Every test shares these through Assert. They are static, so RunTests must zero them before
    /// the first test or a second call would add to the previous totals.
    /// </summary>
    static int _pass = 0, _fail = 0;
    /// <summary>
    /// ANSI color escape sequences. Each colored line ends with Reset so the color does not carry
    /// into the output that follows.
    /// </summary>
    const string Green = "\x1b[32m", Red = "\x1b[31m", Reset = "\x1b[0m";

    /// <summary>
    /// Each test builds its own inputs and shares only the counters, so the tests do not depend on
    /// each other's results.
    /// </summary>
    public static int RunTests()
    {
        _pass = 0; _fail = 0;
        TestCleanMatch();
        TestReusedSubmaterialMarkAcrossOtherMembers();
        TestRenamedSubmaterialPiecemark();
        TestQuantityEdit();
        TestSurfaceFinishEdit();
        TestSurfaceFinishNotAddedToBOMIgnored();
        TestAdvanceMillEdit();
        TestAdvanceMillNotInABMIgnored();
        TestMajorMarkMismatch();
        TestMajorMarkMismatchIgnoresBlankBomPiecemark();
        TestAddedBomLine();
        TestMissingModelMaterial();
        TestHiddenLineStillFlows();
        Console.WriteLine();
        // One failed check is enough to turn the summary red and make the method return 1. For
        // example, 34 passed and 1 failed prints in red and returns 1.
        var ok = _fail == 0;
        var c = ok ? Green : Red; var sym = ok ? "✓" : "✗";
        Console.WriteLine($"{c}{sym} Results: {_pass} passed, {_fail} failed out of {_pass + _fail} tests.{Reset}");
        return _fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Builds a row on the "Detail" table of drawing "TESTDWG" with empty revision, line number and
    /// remarks. The majorMark argument goes into Piecemark and minorMark into MinorMark, so a
    /// submaterial's own mark is the minor mark here.
    /// </summary>
    static BillOfMaterialLineRow BomLine(string minorMark, string description, string grade, double length,
        int unitQuantity, int totalQuantity, bool isHidden = false, string majorMark = "", string surfaceFinish = "", string advanceMill = "")
    {
        // UnitWeight is fixed at 1 and TotalWeight is set to totalQuantity, so weight always
        // equals quantity; totalQuantity 2 gives TotalWeight 2. Table "Detail" and Index 0 agree
        // with the DrawingHandle("Detail", 0) that each test passes.
        return new BillOfMaterialLineRow(
            Table: "Detail", Index: 0, DrawingName: "TESTDWG",
            Piecemark: majorMark, MinorMark: minorMark, Description: description, Grade: grade,
            Length: length, UnitQuantity: unitQuantity, TotalQuantity: totalQuantity, UnitWeight: 1, TotalWeight: totalQuantity,
            Revision: "", LineNumber: "", Remarks: "", IsLineHidden: isHidden,
            SurfaceFinish: surfaceFinish, AdvanceMill: advanceMill);
    }


    /// <summary>
    /// The defaults describe a plain material: weight 1.0, no length, and no finish or advance
    /// mill. surfaceFinishAddToBOM defaults to true, so a model finish counts toward the bill
    /// unless a test turns it off.
    /// </summary>
    static SDS2ToolsImpl.ModelMaterialForCompare ModelMat(string piecemark, string description, string grade,
        int quantity, double weight = 1.0, double? length = null, string surfaceFinish = "", string advanceMillId = "",
        bool surfaceFinishAddToBOM = true)
        => new SDS2ToolsImpl.ModelMaterialForCompare(piecemark, description, grade, quantity, weight, length, surfaceFinish, advanceMillId, surfaceFinishAddToBOM);

    // ---------------------------------------------------------------
    // Test 1: clean match - every BOM line finds its twin by exact piecemark.
    // ---------------------------------------------------------------
    static void TestCleanMatch()
    {
        Section("--- Clean match (Tier 1 exact piecemark) ---");
        Log("Two BOM lines (p1, p2) each match a model material by exact piecemark, with matching quantities.");
        Log("TotalQuantity=2 (appears twice across the job) vs UnitQuantity/model Quantity=1 (this member has 1).");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6",   "A572-50", 6.0,  1, 2, majorMark: "B_1"),
            BomLine("p2", "PL3/8x11",  "A572-50", 11.0, 1, 2, majorMark: "B_1"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6",  "A572-50", 1),
            ModelMat("p2", "PL3/8x11", "A572-50", 1),
        };
        // Every test repeats these trailing arguments unchanged; only the leading number and the
        // member piecemark vary between tests.
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        // BOM TotalQuantity is 2 here while the model quantity is 1. Because the test expects a
        // match, the comparison must agree on UnitQuantity and not on the total.
        Assert("clean match -> IsMatch true", true, result.IsMatch);
        // Assert takes booleans, so counts are checked as expressions. A failure prints "expected:
        // True returned: False" rather than the actual count.
        Assert("clean match -> 2 lines paired", true, result.MatchedLineCount == 2);
        Assert("clean match -> no differences", true, result.Differences.Count == 0);
    }

    // ---------------------------------------------------------------
    // Test 2: CRITICAL - the reused submaterial mark problem. Member 7B3 has
    // a submaterial whose own piecemark is "a5" (same mark as a submaterial in
    // some other member of the job). The bill is scoped to member 7B3, so
    // UnitQuantity=1 while TotalQuantity=2. Model count within THIS member is 1.
    // If comparison were job-wide, this would falsely flag a quantity mismatch -
    // it must not.
    // ---------------------------------------------------------------
    static void TestReusedSubmaterialMarkAcrossOtherMembers()
    {
        Section("--- Reused submaterial mark (critical quantity fix) ---");
        Log("Member 7B3 has submaterial piecemark 'a5' with BOM UnitQuantity=1.");
        Log("'a5' is also used elsewhere in the job on unrelated members (not visible here).");
        Log("Model piecemark 'a5' must be compared ONLY against a5 count in THIS member (1), not job-wide count (8).");
        // 7B3 has one BOM line and one model material: UnitQuantity 1, TotalQuantity 2 and model
        // quantity 1. Expecting no QuantityMismatch means only these per-member figures may enter
        // the comparison.
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("a5", "L4x3 1/2x5/16", "A572-50", 60.0, 1, 2, majorMark: "7B3"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("a5", "L4x3 1/2x5/16", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            16, "7B3", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("reused submaterial mark -> IsMatch true", true, result.IsMatch);
        Assert("reused submaterial mark -> no QuantityMismatch", true, result.QuantityMismatchCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 3: user edits a submaterial's PIECEMARK in the bill editor.
    // BOM shows "p2b" (new name), model still has "p2" (original).
    // Description and Grade still match, so this should be detected as
    // PiecemarkMismatch (a likely rename), NOT as two unrelated
    // OnlyInBOM/OnlyInModel rows.
    // ---------------------------------------------------------------
    static void TestRenamedSubmaterialPiecemark()
    {
        Section("--- Renamed submaterial piecemark (Tier 2 matching, MIRIVIO scenario) ---");
        Log("BOM has piecemark 'p2b' (user renamed it in bill editor) but model still has original 'p2'.");
        Log("Tier 1 (exact match by piecemark) fails. Tier 2 (Description+Grade) re-pairs them.");
        Log("Expect one PiecemarkMismatch, not two unrelated OnlyIn* orphans.");
        // p1 pairs on its exact mark. p2b and p2 share description PL3/8x11 and grade A572-50, so
        // the expected outcome is one PiecemarkMismatch and no OnlyIn rows on either side.
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1",  "PL1/4x6",  "A572-50", 6.0,  1, 1, majorMark: "B_15"),
            BomLine("p2b", "PL3/8x11", "A572-50", 11.0, 1, 1, majorMark: "B_15"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6",  "A572-50", 1),
            ModelMat("p2", "PL3/8x11", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_15", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("renamed mark -> IsMatch false", false, result.IsMatch);
        Assert("renamed mark -> exactly one PiecemarkMismatch", true, result.PiecemarkMismatchCount == 1);
        Assert("renamed mark -> no OnlyInBOM", true, result.OnlyInBomCount == 0);
        Assert("renamed mark -> no OnlyInModel", true, result.OnlyInModelCount == 0);
        Assert("renamed mark -> no spurious QuantityMismatch", true, result.QuantityMismatchCount == 0);
        // Single throws unless exactly one PiecemarkMismatch row exists. The count Assert just
        // before gives the readable failure line, and this line then reads both marks from that
        // row.
        var mm = result.Differences.Single(d => d.DifferenceType == BomModelDifferenceType.PiecemarkMismatch);
        Assert("renamed mark -> BomMinorMark is the new name", true, mm.BomMinorMark == "p2b");
        Assert("renamed mark -> ModelPiecemark is the original name", true, mm.ModelPiecemark == "p2");
    }

    // ---------------------------------------------------------------
    // Test 4: quantity edit - BOM UnitQuantity says 1, user manually changed
    // the model material's quantity to 2. Piecemark still matches exactly.
    // ---------------------------------------------------------------
    static void TestQuantityEdit()
    {
        Section("--- Quantity edit ---");
        Log("BOM line p1 has UnitQuantity=1, but model material p1 has quantity=2.");
        Log("Piecemark/Description/Grade all match (Tier 1 pair), but quantities differ.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, majorMark: "B_1"),
        };
        // The model quantity is 2 against BOM UnitQuantity 1. Mark, description and grade are all
        // equal, so quantity is the only difference expected.
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 2),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("quantity edit -> IsMatch false", false, result.IsMatch);
        Assert("quantity edit -> exactly one QuantityMismatch", true, result.QuantityMismatchCount == 1);
        Assert("quantity edit -> paired as Tier 1 (no PiecemarkMismatch)", true, result.PiecemarkMismatchCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 5: surface finish edit - the BOM line has a finish the model material lacks.
    // ---------------------------------------------------------------
    static void TestSurfaceFinishEdit()
    {
        Section("--- Surface finish edit ---");
        Log("BOM line p1 has SurfaceFinish='G' (galvanized), but model material p1 has SurfaceFinish='' (none).");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, false, "B_1", surfaceFinish: "G"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("surface finish edit -> IsMatch false", false, result.IsMatch);
        Assert("surface finish edit -> exactly one SurfaceFinishMismatch", true, result.SurfaceFinishMismatchCount == 1);
    }

    // Test 5b: a model material has a finish but that finish is registered with
    // AddToBOM=false, so the BOM line never carries it. No difference should
    // be reported even though the model material's surface finish is non-empty.
    static void TestSurfaceFinishNotAddedToBOMIgnored()
    {
        Section("--- Surface finish not added to BOM (false positive fix) ---");
        Log("BOM line p1 has SurfaceFinish='' (native never writes it), model material p1 has SurfaceFinish='Red oxide'");
        Log("but that finish's setup entry has AddToBOM=false, so this must NOT be flagged.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, false, "B_1", surfaceFinish: ""),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1, surfaceFinish: "Red oxide", surfaceFinishAddToBOM: false),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("surface finish not added to BOM -> IsMatch true", true, result.IsMatch);
        Assert("surface finish not added to BOM -> no SurfaceFinishMismatch", true, result.SurfaceFinishMismatchCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 6: advance mill # edit (e.g. "12-3" -> "12-4").
    // ---------------------------------------------------------------
    static void TestAdvanceMillEdit()
    {
        Section("--- Advance mill # edit ---");
        Log("BOM line p1 has AdvanceMill='12-3', but model material p1 has ABM_ID='12-4'.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, false, "B_1", advanceMill: "12-3"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1, advanceMillId: "12-4"),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("advance mill edit -> IsMatch false", false, result.IsMatch);
        Assert("advance mill edit -> exactly one AdvanceMillMismatch", true, result.AdvanceMillMismatchCount == 1);
    }

    // Test 6b: a model material with NO assigned advance mill center reports a
    // localized "n/a" string in ABM_ID, while the BOM line's advance mill is ""
    // for never-assigned materials. This must not be reported as a difference.
    static void TestAdvanceMillNotInABMIgnored()
    {
        Section("--- Advance mill # not in ABM (false positive fix) ---");
        Log("BOM line p1 has AdvanceMill='' (never assigned), model material p1 has ABM_ID='<localized-N/A>',");
        Log("so this must NOT be flagged.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, false, "B_1", advanceMill: ""),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1, advanceMillId: "<localized-N/A>"),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("advance mill not in ABM -> IsMatch true", true, result.IsMatch);
        Assert("advance mill not in ABM -> no AdvanceMillMismatch", true, result.AdvanceMillMismatchCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 7: MAJOR MARK / PC MARK field mismatch on a BOM line (data
    // integrity issue - "PC MARK" disagrees with the member piecemark).
    // ---------------------------------------------------------------
    static void TestMajorMarkMismatch()
    {
        Section("--- Major mark mismatch (data integrity) ---");
        Log("BOM line p1 has PC MARK='B_2', but this comparison is for member piecemark 'B_1'.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, false, majorMark: "B_2"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("major mark mismatch -> IsMatch false", false, result.IsMatch);
        Assert("major mark mismatch -> exactly one MajorMarkMismatch", true, result.MajorMarkMismatchCount == 1);
        var mm = result.Differences.Single(d => d.DifferenceType == BomModelDifferenceType.MajorMarkMismatch);
        Assert("major mark mismatch -> BomMajorMark is the offending mark", true, mm.BomMajorMark == "B_2");
    }

    // Test 7b: a submaterial line (PC MARK blank) paired with a model material
    // must NOT be flagged as a major-mark mismatch just because its own
    // PC MARK is blank.
    static void TestMajorMarkMismatchIgnoresBlankBomPiecemark()
    {
        Section("--- Major mark mismatch ignores blank BOM piecemark (false positive fix) ---");
        Log("BOM line p1 (a submaterial line) has PC MARK='' (native leaves it blank), member piecemark is 'B_1'.");
        Log("This must NOT be flagged -- only a non-blank, disagreeing PC MARK is a real data integrity issue.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, false, majorMark: ""),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("blank BOM piecemark -> IsMatch true", true, result.IsMatch);
        Assert("blank BOM piecemark -> no MajorMarkMismatch", true, result.MajorMarkMismatchCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 8: user manually added a BOM line. BOM now has one extra
    // line (p9) that matches nothing in the model.
    // ---------------------------------------------------------------
    static void TestAddedBomLine()
    {
        Section("--- Added BOM line (Tier 3 unmatched) ---");
        Log("BOM has two lines: p1 (matches model), and p9 (manually added, no model match).");
        Log("p9 (L4x4x1/4 A36) does not match p1 by any tier (different description/grade).");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6",    "A572-50", 6.0, 1, 1, majorMark: "B_1"),
            BomLine("p9", "L4x4x1/4",   "A36",     8.0, 1, 1, majorMark: "B_1"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("added bom line -> IsMatch false", false, result.IsMatch);
        Assert("added bom line -> exactly one OnlyInBOM", true, result.OnlyInBomCount == 1);
        Assert("added bom line -> no OnlyInModel", true, result.OnlyInModelCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 9: model has a material that has no BOM line at all (e.g. someone
    // added a submaterial in the model but never re-detailed the drawing).
    // ---------------------------------------------------------------
    static void TestMissingModelMaterial()
    {
        Section("--- Missing BOM line (Tier 3 unmatched) ---");
        Log("Model has two materials: p1 (matches BOM), and p2 (added to model, drawing never re-detailed).");
        Log("p2 (PL3/8x11 A572-50) has no corresponding BOM line.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, majorMark: "B_1"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6",  "A572-50", 1),
            ModelMat("p2", "PL3/8x11", "A572-50", 1),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        Assert("missing model material -> IsMatch false", false, result.IsMatch);
        Assert("missing model material -> exactly one OnlyInModel", true, result.OnlyInModelCount == 1);
        Assert("missing model material -> no OnlyInBOM", true, result.OnlyInBomCount == 0);
    }

    // ---------------------------------------------------------------
    // Test 10: hidden line - comparison still runs. Confirm a hidden
    // line's difference is tagged with BomIsLineHidden=true so downstream
    // reporting can distinguish it from a visible-line issue.
    // ---------------------------------------------------------------
    static void TestHiddenLineStillFlows()
    {
        Section("--- Hidden line tracking ---");
        Log("BOM line p1 is marked as hidden (IsLineHidden=true), but still has a QuantityMismatch with model.");
        Log("Expect BomIsLineHidden flag on the difference record to indicate it came from a hidden line.");
        var bomLines = new List<BillOfMaterialLineRow>
        {
            BomLine("p1", "PL1/4x6", "A572-50", 6.0, 1, 1, isHidden: true, majorMark: "B_1"),
        };
        var modelMaterials = new List<SDS2ToolsImpl.ModelMaterialForCompare>
        {
            ModelMat("p1", "PL1/4x6", "A572-50", 2),
        };
        var result = SDS2ToolsImpl.CompareMemberDetailToModel(
            1, "B_1", new DrawingHandle("Detail", 0), "TESTDWG", bomLines, modelMaterials, 0.0625, false);
        // Single requires exactly one QuantityMismatch row. Any other count throws out of RunTests
        // instead of being counted through Assert.
        var diff = result.Differences.Single(d => d.DifferenceType == BomModelDifferenceType.QuantityMismatch);
        Assert("hidden line -> BomIsLineHidden true on its difference row", true, diff.BomIsLineHidden);
    }

    // ---------------------------------------------------------------
    static void Section(string title)
    {
        // The leading blank line separates each section from the previous test's status lines.
        Console.WriteLine();
        Console.WriteLine($"  {title}");
    }

    /// <summary>
    /// Notes are indented deeper than the status lines so they read as context under the section
    /// title.
    /// </summary>
    static void Log(string message) => Console.WriteLine($"           {message}");

    /// <summary>
    /// Every check prints the same way: a colored symbol and label, then the description and detail
    /// joined by an arrow.
    /// </summary>
    static void PrintStatus(bool pass, string description, string detail)
    {
        var c = pass ? Green : Red;
        var sym = pass ? "✓" : "✗";
        var label = pass ? "PASS" : "FAIL";
        Console.WriteLine($"  {c}{sym} {label}{Reset}  {description}  →  {detail}");
    }

    static void Assert(string description, bool expected, bool actual)
    {
        // A check passes when the two booleans agree. An expected false with an actual false
        // therefore counts as a pass, as in the IsMatch false checks.
        var passed = expected == actual;
        PrintStatus(passed, description, $"expected: {expected}  returned: {actual}");
        // These counts feed the summary in RunTests.
        if (passed) _pass++;
        else _fail++;
    }
}
