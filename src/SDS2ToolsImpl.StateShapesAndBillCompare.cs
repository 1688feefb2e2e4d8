/*
 * Turns SDS2 shape objects for cold-formed Z, cruciform, beaded flat, clevis and turnbuckle
 * sections into property records, passing each dimension through FiniteOrNull. It also checks one
 * bill of material line against one model material that was already paired with it, adding one
 * difference for each field that disagrees to a list in a shared state struct passed by reference.
 * A second struct caches each member's (Guid, index) lists for its materials, bolts and welds, so
 * a member is read from the model once. The top of the file holds static lookup tables, a registry
 * of stored resources and a single shared instance.
 */
using System.ComponentModel;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using DesignData.SDS2.Setup;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    /// <summary>
    /// Per-instance state: a queue of pending tasks and a loop-exit flag. Both are set by their
    /// initializers, since the constructor below adds nothing.
    /// </summary>
    private Queue<Task> todo = [];
    private bool exitloop = false;
    public SDS2ToolsImpl() { }

    /// <summary>
    /// Static and internal, so one value is shared across the whole class and assembly. It starts
    /// as a readable label rather than an empty string.
    /// </summary>
    internal static string currentJobId = "no job open";

    /// <summary>
    /// Created once, when the type is initialized, and shared by every static member that refers to
    /// Instance.
    /// </summary>
    private static SDS2ToolsImpl Instance = new SDS2ToolsImpl();

    /// <summary>
    /// A static counter that starts at 1, so the first value it hands out is 1, not 0.
    /// </summary>
    private static int nextResourceId = 1;
    /// <summary>
    /// Keys use ordinal comparison, so resource keys that differ only in letter case are treated as
    /// separate entries.
    /// </summary>
    private static readonly Dictionary<string, StoredResource> storedResources = new(StringComparer.Ordinal);
    /// <summary>
    /// Exactly eight types are listed. Any other type, including short, byte and DateTime, is not
    /// in the set.
    /// </summary>
    private static readonly HashSet<Type> _primitiveTypes = new() { typeof(string), typeof(bool), typeof(int), typeof(double), typeof(float), typeof(long), typeof(decimal), typeof(Guid) };
    /// <summary>
    /// Listed from longest to shortest, and each later prefix is a prefix of the ones before it. A
    /// scan that stops at the first match therefore removes the most specific namespace.
    /// </summary>
    private static readonly string[] _namespaceStripPrefixes = ["DesignData.SDS2.Model.", "DesignData.SDS2.", "DesignData."];

    /// <summary>
    /// Maps a type name to the call syntax used to reach it. The Drawing entry shows two forms (by
    /// name or by index), and CustomPropertySchema takes one of Members or Materials. Keys are
    /// ordinal, so "member" does not match "Member".
    /// </summary>
    private static readonly Dictionary<string, string> _apiExpressionSyntax = new(StringComparer.Ordinal)
    {
        ["Member"] = "Member(memberNum)",
        ["MemberBrief"] = "MemberBrief(memberNum)",
        ["Material"] = "Material(memberNum, matIdx)",
        ["Hole"] = "Hole(memberNum, matIdx, holeIdx)",
        ["HoleGroup"] = "HoleGroup(memberNum, matIdx, holeGroupIdx)",
        ["GridLine"] = "GridLine(\"name\")",
        ["GroupMember"] = "GroupMember(memberNum)",
        ["UserDefinedConnection"] = "UserDefinedConnection(\"name\")",
        ["Job"] = "Job()",
        ["Fabricator"] = "Fabricator()",
        ["MaterialFile"] = "MaterialFile()",
        ["UserSettings"] = "UserSettings()",
        ["CustomPropertySchema"] = "CustomPropertySchema(Members|Materials)",
        ["Drawing"] = "Drawing(\"TableName\", \"name\") or Drawing(\"TableName\", index)",
    };

    /// <summary>
    /// Five member type names, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> _systemConnectionSupportedTypes = new(StringComparer.Ordinal)
    {
        "Beam", "Column", "HorizontalBrace", "VerticalBrace", "Joist"
    };
    /// <summary>
    /// Two connection-type shorthands. The next array holds three specification segments of the
    /// member end schedule.
    /// </summary>
    private static readonly string[] _memberEndScheduleShorthands = ["DesignedConnectionType", "InputConnectionType"];
    private static readonly string[] memberEndScheduleSpecSegments = ["DesignedSpecification", "InputSpecification", "MomentSpecification"];
    /// <summary>
    /// Default column paths for material, bolt and weld reports, three for each. Every path is
    /// dotted and starts with its item kind.
    /// </summary>
    private static readonly string[] _defaultConnectionMaterialColumns = ["Material.Shape.SectionSize", "Material.Grade", "Material.Weight"];
    private static readonly string[] _defaultConnectionBoltColumns = ["Bolt.Diameter", "Bolt.BoltType", "Bolt.IsFieldBolt"];
    private static readonly string[] _defaultConnectionWeldColumns = ["Weld.WeldSize", "Weld.WeldLength", "Weld.WeldType"];

    /// <summary>
    /// The grade is passed in because structural properties depend on it. When
    /// GetStructuralProperties returns null, the record gets null structural properties rather than
    /// an empty set. WeightPerUnitFoot is passed as is, while every geometric dimension goes
    /// through FiniteOrNull.
    /// </summary>
    private static ColdFormedZShapeProperties BuildColdFormedZProperties(ColdFormedZShape cfz, SteelGrade grade)
    {
        var props = cfz.GetStructuralProperties(grade);
        return new ColdFormedZShapeProperties(
            cfz.SectionSize,
            cfz.IsAvailable,
            cfz.SourceReference,
            cfz.WeightPerUnitFoot,
            props is null ? null : BuildChannelTeeStructural(props),
            FiniteOrNull(cfz.Depth),
            FiniteOrNull(cfz.NominalDepth),
            FiniteOrNull(cfz.Thickness),
            FiniteOrNull(cfz.Radius),
            FiniteOrNull(cfz.WebAngle),
            FiniteOrNull(cfz.TopFlangeWidth),
            FiniteOrNull(cfz.TopFlangeGage),
            FiniteOrNull(cfz.TopLipLength),
            FiniteOrNull(cfz.TopLipAngle),
            FiniteOrNull(cfz.TopLipReturnAngle),
            FiniteOrNull(cfz.TopLipReturnLength),
            FiniteOrNull(cfz.BottomFlangeWidth),
            FiniteOrNull(cfz.BottomFlangeGage),
            FiniteOrNull(cfz.BottomLipLength),
            FiniteOrNull(cfz.BottomLipAngle),
            FiniteOrNull(cfz.BottomLipReturnAngle),
            FiniteOrNull(cfz.BottomLipReturnLength),
            FiniteOrNull(cfz.WebGage1),
            FiniteOrNull(cfz.WebGage2),
            FiniteOrNull(cfz.WebGage3));
    }

    /// <summary>
    /// Every subtype-specific field starts as null. The type tests then run in a fixed order (WFWT,
    /// WFPL, PLWT, PL), and only the first matching branch fills its fields. A cruciform of any
    /// other subtype keeps only the common fields, the structural properties and the subtype name.
    /// For example, a WFWTCruciformShape fills three section sizes and two weld type/size pairs,
    /// and leaves every plate dimension null.
    /// </summary>
    private static CruciformShapeProperties BuildCruciformProperties(CruciformShape c, SteelGrade grade)
    {
        var props = c.GetStructuralProperties(grade);
        var structural = props is null ? null : BuildChannelTeeStructural(props);

        string? wfSectionSize = null;
        string? nsSectionSize = null;
        string? fsSectionSize = null;
        double? depth = null, webThickness = null;
        double? topFlangeWidth = null, topFlangeThickness = null, topFlangeGauge = null;
        double? btmFlangeWidth = null, btmFlangeThickness = null, btmFlangeGauge = null;
        double? nsTeeDepth = null, nsTeeWebThickness = null, nsTeeFlangeWidth = null;
        double? nsTeeFlangeThickness = null, nsTeeFlangeGauge = null;
        double? fsTeeDepth = null, fsTeeWebThickness = null, fsTeeFlangeWidth = null;
        double? fsTeeFlangeThickness = null, fsTeeFlangeGauge = null;
        WeldedShapeWeldType? nsTeeWeldType = null; double? nsTeeWeldSize = null;
        WeldedShapeWeldType? fsTeeWeldType = null; double? fsTeeWeldSize = null;
        WeldedShapeWeldType? nsTeeFlangeWeldType = null; double? nsTeeFlangeWeldSize = null;
        WeldedShapeWeldType? fsTeeFlangeWeldType = null; double? fsTeeFlangeWeldSize = null;
        WeldedShapeWeldType? topFlangeWeldType = null; double? topFlangeWeldSize = null;
        WeldedShapeWeldType? btmFlangeWeldType = null; double? btmFlangeWeldSize = null;

        // In this form the wide flange and both tees are given by section size, so no plate
        // dimensions are read, only the two tee welds.
        if (c is WFWTCruciformShape wfwt)
        {
            wfSectionSize = wfwt.WideFlangeSectionSize;
            nsSectionSize = wfwt.NSTeeSectionSize;
            fsSectionSize = wfwt.FSTeeSectionSize;
            nsTeeWeldType = ToWeldType(wfwt.NSTeeWeldType);
            nsTeeWeldSize = FiniteOrNull(wfwt.NSTeeWeldSize);
            fsTeeWeldType = ToWeldType(wfwt.FSTeeWeldType);
            fsTeeWeldSize = FiniteOrNull(wfwt.FSTeeWeldSize);
        }
        else if (c is WFPLCruciformShape wfpl)
        {
            // Here the wide flange is a section size, but both tees are built from plate
            // dimensions and also carry tee-flange welds.
            wfSectionSize = wfpl.WideFlangeSectionSize;
            nsTeeDepth = wfpl.NSTeeDepth; nsTeeWebThickness = wfpl.NSTeeWebThickness;
            nsTeeFlangeWidth = wfpl.NSTeeFlangeWidth; nsTeeFlangeThickness = wfpl.NSTeeFlangeThickness;
            nsTeeFlangeGauge = wfpl.NSTeeFlangeGauge;
            fsTeeDepth = wfpl.FSTeeDepth; fsTeeWebThickness = wfpl.FSTeeWebThickness;
            fsTeeFlangeWidth = wfpl.FSTeeFlangeWidth; fsTeeFlangeThickness = wfpl.FSTeeFlangeThickness;
            fsTeeFlangeGauge = wfpl.FSTeeFlangeGauge;
            nsTeeWeldType = ToWeldType(wfpl.NSTeeWeldType); nsTeeWeldSize = FiniteOrNull(wfpl.NSTeeWeldSize);
            fsTeeWeldType = ToWeldType(wfpl.FSTeeWeldType); fsTeeWeldSize = FiniteOrNull(wfpl.FSTeeWeldSize);
            nsTeeFlangeWeldType = ToWeldType(wfpl.NSTeeFlangeWeldType); nsTeeFlangeWeldSize = FiniteOrNull(wfpl.NSTeeFlangeWeldSize);
            fsTeeFlangeWeldType = ToWeldType(wfpl.FSTeeFlangeWeldType); fsTeeFlangeWeldSize = FiniteOrNull(wfpl.FSTeeFlangeWeldSize);
        }
        else if (c is PLWTCruciformShape plwt)
        {
            // The reverse of WFPL: the tees are section sizes, and the main shape is built from
            // web and flange plates with top and bottom flange welds.
            nsSectionSize = plwt.NSTeeSectionSize;
            fsSectionSize = plwt.FSTeeSectionSize;
            depth = plwt.Depth; webThickness = plwt.WebThickness;
            topFlangeWidth = plwt.TopFlangeWidth; topFlangeThickness = plwt.TopFlangeThickness;
            topFlangeGauge = plwt.TopFlangeGauge;
            btmFlangeWidth = plwt.BtmFlangeWidth; btmFlangeThickness = plwt.BtmFlangeThickness;
            btmFlangeGauge = plwt.BtmFlangeGauge;
            nsTeeWeldType = ToWeldType(plwt.NSTeeWeldType); nsTeeWeldSize = FiniteOrNull(plwt.NSTeeWeldSize);
            fsTeeWeldType = ToWeldType(plwt.FSTeeWeldType); fsTeeWeldSize = FiniteOrNull(plwt.FSTeeWeldSize);
            topFlangeWeldType = ToWeldType(plwt.TopFlangeWeldType); topFlangeWeldSize = FiniteOrNull(plwt.TopFlangeWeldSize);
            btmFlangeWeldType = ToWeldType(plwt.BtmFlangeWeldType); btmFlangeWeldSize = FiniteOrNull(plwt.BtmFlangeWeldSize);
        }
        else if (c is PLCruciformShape pl)
        {
            // Everything is built from plates, so this branch sets every dimension field and all
            // six weld type/size pairs.
            depth = pl.Depth; webThickness = pl.WebThickness;
            topFlangeWidth = pl.TopFlangeWidth; topFlangeThickness = pl.TopFlangeThickness;
            topFlangeGauge = pl.TopFlangeGauge;
            btmFlangeWidth = pl.BtmFlangeWidth; btmFlangeThickness = pl.BtmFlangeThickness;
            btmFlangeGauge = pl.BtmFlangeGauge;
            nsTeeDepth = pl.NSTeeDepth; nsTeeWebThickness = pl.NSTeeWebThickness;
            nsTeeFlangeWidth = pl.NSTeeFlangeWidth; nsTeeFlangeThickness = pl.NSTeeFlangeThickness;
            nsTeeFlangeGauge = pl.NSTeeFlangeGauge;
            fsTeeDepth = pl.FSTeeDepth; fsTeeWebThickness = pl.FSTeeWebThickness;
            fsTeeFlangeWidth = pl.FSTeeFlangeWidth; fsTeeFlangeThickness = pl.FSTeeFlangeThickness;
            fsTeeFlangeGauge = pl.FSTeeFlangeGauge;
            nsTeeWeldType = ToWeldType(pl.NSTeeWeldType); nsTeeWeldSize = FiniteOrNull(pl.NSTeeWeldSize);
            fsTeeWeldType = ToWeldType(pl.FSTeeWeldType); fsTeeWeldSize = FiniteOrNull(pl.FSTeeWeldSize);
            nsTeeFlangeWeldType = ToWeldType(pl.NSTeeFlangeWeldType); nsTeeFlangeWeldSize = FiniteOrNull(pl.NSTeeFlangeWeldSize);
            fsTeeFlangeWeldType = ToWeldType(pl.FSTeeFlangeWeldType); fsTeeFlangeWeldSize = FiniteOrNull(pl.FSTeeFlangeWeldSize);
            topFlangeWeldType = ToWeldType(pl.TopFlangeWeldType); topFlangeWeldSize = FiniteOrNull(pl.TopFlangeWeldSize);
            btmFlangeWeldType = ToWeldType(pl.BtmFlangeWeldType); btmFlangeWeldSize = FiniteOrNull(pl.BtmFlangeWeldSize);
        }

        // Cruciform records always get a null WeightPerUnitFoot. The dimension locals pass through
        // FiniteOrNull only here, while the weld sizes already went through it when they were set.
        return new CruciformShapeProperties(
            c.SectionSize,
            c.IsAvailable,
            c.SourceReference,
            WeightPerUnitFoot: null,
            structural,
            c.CruciformSubType.ToString(),
            wfSectionSize, nsSectionSize, fsSectionSize,
            FiniteOrNull(depth), FiniteOrNull(webThickness),
            FiniteOrNull(topFlangeWidth), FiniteOrNull(topFlangeThickness), FiniteOrNull(topFlangeGauge),
            FiniteOrNull(btmFlangeWidth), FiniteOrNull(btmFlangeThickness), FiniteOrNull(btmFlangeGauge),
            FiniteOrNull(nsTeeDepth), FiniteOrNull(nsTeeWebThickness), FiniteOrNull(nsTeeFlangeWidth), FiniteOrNull(nsTeeFlangeThickness), FiniteOrNull(nsTeeFlangeGauge),
            FiniteOrNull(fsTeeDepth), FiniteOrNull(fsTeeWebThickness), FiniteOrNull(fsTeeFlangeWidth), FiniteOrNull(fsTeeFlangeThickness), FiniteOrNull(fsTeeFlangeGauge),
            nsTeeWeldType, nsTeeWeldSize,
            fsTeeWeldType, fsTeeWeldSize,
            nsTeeFlangeWeldType, nsTeeFlangeWeldSize,
            fsTeeFlangeWeldType, fsTeeFlangeWeldSize,
            topFlangeWeldType, topFlangeWeldSize,
            btmFlangeWeldType, btmFlangeWeldSize);
    }

    /// <summary>
    /// Beaded flat records carry a per-foot weight but never structural properties.
    /// </summary>
    private static BeadedFlatShapeProperties BuildBeadedFlatProperties(BeadedFlatShape bf) =>
        new(
            bf.SectionSize,
            bf.IsAvailable,
            bf.SourceReference,
            bf.WeightPerUnitFoot,
            StructuralProperties: null,
            FiniteOrNull(bf.Depth),
            FiniteOrNull(bf.Leg),
            FiniteOrNull(bf.WebThickness),
            FiniteOrNull(bf.ToeThickness),
            FiniteOrNull(bf.SingleGage),
            FiniteOrNull(bf.DoubleGage1),
            FiniteOrNull(bf.DoubleGage2));

    /// <summary>
    /// Clevis records have no per-foot weight and no structural properties. The fitting's own
    /// Weight and its Number are separate fields, and both pass through FiniteOrNull.
    /// </summary>
    private static ClevisShapeProperties BuildClevisProperties(ClevisShape cl) =>
        new(
            cl.SectionSize,
            cl.IsAvailable,
            cl.SourceReference,
            WeightPerUnitFoot: null,
            StructuralProperties: null,
            ClevisNumber: FiniteOrNull(cl.Number),
            Weight: FiniteOrNull(cl.Weight),
            MaxTapDiameter: FiniteOrNull(cl.MaxTapDiameter),
            MaxPinDiameter: FiniteOrNull(cl.MaxPinDiameter),
            TapThreadLength: FiniteOrNull(cl.TapThreadLength),
            PinOutsideDiameter: FiniteOrNull(cl.PinOutsideDiameter),
            JawCenterLength: FiniteOrNull(cl.JawCenterLength),
            Width: FiniteOrNull(cl.Width),
            Thickness: FiniteOrNull(cl.Thickness),
            Capacity: FiniteOrNull(cl.Capacity));

    /// <summary>
    /// Like clevis records: no per-foot weight and no structural properties, with the whole-fitting
    /// Weight stored in its own field.
    /// </summary>
    private static TurnbuckleShapeProperties BuildTurnbuckleProperties(TurnbuckleShape tb) =>
        new(
            tb.SectionSize,
            tb.IsAvailable,
            tb.SourceReference,
            WeightPerUnitFoot: null,
            StructuralProperties: null,
            RodDiameter: FiniteOrNull(tb.RodDiameter),
            Length: FiniteOrNull(tb.Length),
            TapThreadLength: FiniteOrNull(tb.TapThreadLength),
            InsideDiameter: FiniteOrNull(tb.InsideDiameter),
            OutsideDiameter: FiniteOrNull(tb.OutsideDiameter),
            Weight: FiniteOrNull(tb.Weight),
            Capacity: FiniteOrNull(tb.Capacity));

    /// <summary>
    /// Runs a fixed series of independent checks, and each failed check adds one difference. One
    /// pair can therefore add several entries, and nothing already in state.differences is removed
    /// or changed. Every entry carries both the bill-side and model-side values, so a difference
    /// can be read without looking the pair up again.
    /// </summary>
    private static void CompareMatchedPair(BillOfMaterialLineRow bomLine, SDS2ToolsImpl.ModelMaterialForCompare modelMaterial, bool isRenamedPair, ref SDS2ToolsImpl.BomCompareState state)
    {
        // A renamed pair is reported first, whether or not any other field differs.
        if (isRenamedPair)
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.PiecemarkMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM line '{bomLine.MinorMark}' matches model material '{modelMaterial.Piecemark}' by description/grade, " +
                $"but the piecemark differs -- likely a manual rename in the 2D bill editor."));
        }

        // Compares UnitQuantity, not TotalQuantity, and uses exact integer equality.
        if (bomLine.UnitQuantity != modelMaterial.Quantity)
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.QuantityMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM UnitQuantity {bomLine.UnitQuantity} != model Quantity {modelMaterial.Quantity} (model Quantity is the count " +
                $"of this submaterial found within this one member's own material list)."));
        }

        // Ordinal comparison, so "a572-50" and "A572-50" are reported as a mismatch.
        if (!string.Equals(bomLine.Grade, modelMaterial.Grade, StringComparison.Ordinal))
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.GradeMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM Grade '{bomLine.Grade}' != model Grade '{modelMaterial.Grade}'."));
        }

        if (!string.Equals(bomLine.Description, modelMaterial.Description, StringComparison.Ordinal))
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.DescriptionMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM Description '{bomLine.Description}' != model Description '{modelMaterial.Description}'."));
        }

        // Skipped unless both lengths are positive, so a null or zero model length never produces
        // a mismatch. With a tolerance of 0.125 and a bill length of 120.0, a model length of
        // 120.2 differs by 0.2 and is reported, while 120.1 is not. Because the test is strictly
        // greater than, a difference equal to the tolerance passes.
        if (bomLine.Length > 0 && modelMaterial.Length is > 0 and var modelLength && Math.Abs(bomLine.Length - modelLength) > state.lengthTolerance)
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.LengthMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM Length {bomLine.Length} vs model ABM_Length {modelLength} differ by more than tolerance {state.lengthTolerance} " +
                $"(model side is ABM_Length, an approximation of true geometric length -- Model.Material has no directly exposed length property)."));
        }

        // Uses a fixed tolerance of 0.01, not lengthTolerance, and runs only when weights are
        // enabled. For example, 45.30 against 45.305 differs by 0.005 and is not reported.
        if (state.compareWeights && Math.Abs(bomLine.UnitWeight - modelMaterial.Weight) > 0.01)
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.WeightMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM UnitWeight {bomLine.UnitWeight} != model Weight {modelMaterial.Weight}."));
        }

        // Checked only when the model material adds its surface finish to the bill. The two finish
        // strings are also passed to the difference record.
        if (modelMaterial.SurfaceFinishAddToBOM && !string.Equals(bomLine.SurfaceFinish, modelMaterial.SurfaceFinish, StringComparison.Ordinal))
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.SurfaceFinishMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM SurfaceFinish '{bomLine.SurfaceFinish}' != model SurfaceFinish '{modelMaterial.SurfaceFinish}'.",
                bomLine.SurfaceFinish, modelMaterial.SurfaceFinish));
        }

        // Skipped when the bill line has no advance mill value, so an empty bill entry never
        // causes a mismatch, even if the model has an ABM_ID.
        if (!string.IsNullOrEmpty(bomLine.AdvanceMill) && !string.Equals(bomLine.AdvanceMill, modelMaterial.AdvanceMillId, StringComparison.Ordinal))
        {
            state.differences.Add(new BomModelDifference(
                BomModelDifferenceType.AdvanceMillMismatch,
                bomLine.MinorMark, bomLine.Description, bomLine.Grade, bomLine.Length, bomLine.UnitQuantity, bomLine.TotalQuantity, bomLine.UnitWeight, bomLine.IsLineHidden,
                modelMaterial.Piecemark, modelMaterial.Description, modelMaterial.Grade, modelMaterial.Length, modelMaterial.Quantity, modelMaterial.Weight,
                $"BOM AdvanceMill '{bomLine.AdvanceMill}' != model ABM_ID '{modelMaterial.AdvanceMillId}'.",
                BomAdvanceMill: bomLine.AdvanceMill, ModelAdvanceMill: modelMaterial.AdvanceMillId));
        }
    }

    /// <summary>
    /// Counts over every difference collected in state so far, not just those from the last
    /// CompareMatchedPair call.
    /// </summary>
    private static int CountDifferences(BomModelDifferenceType type, ref SDS2ToolsImpl.BomCompareState state) => state.differences.Count(d => d.DifferenceType == type);

    /// <summary>
    /// On a cache hit, the same list instance is returned that was stored earlier. Idx is the
    /// position in member.GetMaterial(), and materials without a Guid are left out, so the indexes
    /// can have gaps. For example, three materials where the second has no Guid give [(g0, 0), (g2,
    /// 2)].
    /// </summary>
    private static List<(Guid Guid, int Idx)> GetMemberMaterialIds(int mn, ref SDS2ToolsImpl.MemberCacheState cache)
    {
        if (cache.memberMatCache.TryGetValue(mn, out var cached))
            return cached;

        var built = new List<(Guid Guid, int Idx)>();
        // When the member does not exist, the empty list is still cached, so that member number is
        // never looked up again.
        var member = Member.Get(new MemberHandle(mn));
        if (member is not null)
        {
            var materials = member.GetMaterial();
            for (int i = 0; i < materials.Count; i++)
            {
                var guid = materials[i].Handle.Guid;
                if (guid is not null)
                    built.Add((guid.Value, i));
            }
        }

        // The assignment expression stores the list and returns that same instance.
        return cache.memberMatCache[mn] = built;
    }

    /// <summary>
    /// Same scheme as GetMemberMaterialIds for bolts: Idx is the position in member.GetBolts(), bolts
    /// without a Guid are skipped, and a missing member caches an empty list.
    /// </summary>
    private static List<(Guid Guid, int Idx)> GetMemberBoltIds(int mn, ref SDS2ToolsImpl.MemberCacheState cache)
    {
        if (cache.memberBoltCache.TryGetValue(mn, out var cached))
            return cached;

        var built = new List<(Guid Guid, int Idx)>();
        var member = Member.Get(new MemberHandle(mn));
        if (member is not null)
        {
            var bolts = member.GetBolts();
            for (int i = 0; i < bolts.Count; i++)
            {
                // For bolts the Guid is read from the item itself, while materials take it from
                // their Handle.
                var guid = bolts[i].Guid;
                if (guid is not null)
                    built.Add((guid.Value, i));
            }
        }

        return cache.memberBoltCache[mn] = built;
    }

    /// <summary>
    /// Same scheme as GetMemberMaterialIds for welds: Idx is the position in member.GetWelds(), welds
    /// without a Guid are skipped, and a missing member caches an empty list.
    /// </summary>
    private static List<(Guid Guid, int Idx)> GetMemberWeldIds(int mn, ref SDS2ToolsImpl.MemberCacheState cache)
    {
        if (cache.memberWeldCache.TryGetValue(mn, out var cached))
            return cached;

        var built = new List<(Guid Guid, int Idx)>();
        var member = Member.Get(new MemberHandle(mn));
        if (member is not null)
        {
            var welds = member.GetWelds();
            for (int i = 0; i < welds.Count; i++)
            {
                // As with bolts, welds expose their Guid directly.
                var guid = welds[i].Guid;
                if (guid is not null)
                    built.Add((guid.Value, i));
            }
        }

        return cache.memberWeldCache[mn] = built;
    }

    /// <summary>
    /// One model-side material of a member, aggregated by piecemark, as the bill of material
    /// comparison pairs it with bill lines.
    /// </summary>
    internal sealed record ModelMaterialForCompare(
        string Piecemark,
        string Description,
        string Grade,
        int Quantity,
        double Weight,
        double? Length,
        string SurfaceFinish,
        string AdvanceMillId,
        bool SurfaceFinishAddToBOM);

    /// <summary>
    /// The differences collected while comparing one drawing's bill with the model, and the
    /// comparison settings, handed by reference to each pair's check.
    /// </summary>
    internal struct BomCompareState
    {
        /// <summary>
        /// A struct's default value leaves this list null, so it must be created before any pair is
        /// compared.
        /// </summary>
        internal List<BomModelDifference> differences;
        /// <summary>
        /// An absolute tolerance, in the same units as Length. It is used only by the length check.
        /// </summary>
        internal double lengthTolerance;
        /// <summary>
        /// Turns the weight check on or off. The other checks ignore it.
        /// </summary>
        internal bool compareWeights;
    }

    /// <summary>
    /// Per-member lists of (Guid, index) for materials, bolts and welds, keyed by member number,
    /// so each member is read once while created items are matched to their persistent ones.
    /// </summary>
    internal struct MemberCacheState
    {
        /// <summary>
        /// Field initializers in a struct run only through a constructor call.
        /// </summary>
        internal Dictionary<int, List<(Guid Guid, int Idx)>> memberMatCache = new();
        internal Dictionary<int, List<(Guid Guid, int Idx)>> memberBoltCache = new();
        internal Dictionary<int, List<(Guid Guid, int Idx)>> memberWeldCache = new();

        /// <summary>
        /// This explicit constructor is what makes the three initializers run.
        /// default(MemberCacheState) or a new array element skips it and leaves all three
        /// dictionaries null. Copies of the struct share the same dictionary instances.
        /// </summary>
        public MemberCacheState()
        {
        }
    }

    /// <summary>
    /// Every property is required and init-only, so all seven must be set in the object initializer
    /// and none can change afterwards.
    /// </summary>
    private sealed class StoredResource
    {
        public required string ResourceUri { get; init; }
        public required string Kind { get; init; }
        public required string JobId { get; init; }
        public required DateTime CreatedAtUtc { get; init; }
        public required int ItemCount { get; init; }
        /// <summary>
        /// Typed as object, so readers must cast the payload back to the type that Kind identifies.
        /// </summary>
        public required object Payload { get; init; }
        /// <summary>
        /// Values may be null, but the dictionary itself is required.
        /// </summary>
        public required Dictionary<string, object?> Metadata { get; init; }
    }
}
