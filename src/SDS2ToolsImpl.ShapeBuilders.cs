/*
 * Converts shape-library entries from DesignData.SDS2.Setup into this program's own property
 * records, one builder per shape kind. Each graded builder asks the shape for its structural
 * properties at the given steel grade, turns them into one of five structural blocks, and passes
 * each dimension through FiniteOrNull so non-finite numbers become null. Every helper is static
 * and pure, with no shared state and no required call order. Round bars and rails take no grade
 * and always get a null structural block.
 */
using DesignData.SDS2.Setup;

namespace sds2_mcp;

internal sealed partial class SDS2ToolsImpl
{
    // Weight per unit foot, when the shape type carries one (Rolled, Angle, Tube, Welded*,
    // BeadedFlat). Null for shapes that don't.
    private static double? GetWeightPerUnitFoot(DesignData.SDS2.Setup.Shape shape) =>
        shape switch
        {
            RolledShape r => r.WeightPerUnitFoot,
            AngleShape a => a.WeightPerUnitFoot,
            TubeShape t => t.WeightPerUnitFoot,
            WeldedWideFlangeShape wwf => wwf.WeightPerUnitFoot,
            WeldedBoxShape wb => wb.WeightPerUnitFoot,
            BeadedFlatShape bf => bf.WeightPerUnitFoot,
            _ => null,
        };

    // NaN and infinite values are reported as null.
    private static double? FiniteOrNull(double v) => double.IsNormal(v) || v == 0 ? v : null;
    /// <summary>
    /// Lifts the scalar rule to nullable input. Null stays null, and a present value goes through
    /// the double overload, so a value that is present but infinite also comes back as null.
    /// </summary>
    private static double? FiniteOrNull(double? v) => v.HasValue ? FiniteOrNull(v.Value) : null;

    /// <summary>
    /// The cast works on the underlying numeric value, not on member names. Each library member
    /// lands on whichever target member shares its number. A number with no matching member is
    /// carried through as-is, because an enum cast in C# never throws.
    /// </summary>
    private static WeldedShapeWeldType ToWeldType(DesignData.SDS2.Setup.WeldedShapeWeldType t) => (WeldedShapeWeldType)t;

    // The library's zero value means "no seismic access hole".
    private static SeismicAccessHoleType? ToSeismicHole(DesignData.SDS2.Setup.SeismicAccessHoleType t) =>
        t != default(DesignData.SDS2.Setup.SeismicAccessHoleType) ? (SeismicAccessHoleType)t : null;

    // ── Structural property blocks ────────────────────────────────────────────

    private static CommonStructuralPropertiesData BuildCommonStructural(CommonStructuralProperties sp) =>
        new CommonStructuralPropertiesData(
            FiniteOrNull(sp.Ix.UsedValue),
            FiniteOrNull(sp.Iy.UsedValue),
            FiniteOrNull(sp.J.UsedValue),
            FiniteOrNull(sp.Cw.UsedValue),
            FiniteOrNull(sp.Sx.UsedValue),
            FiniteOrNull(sp.Sy.UsedValue),
            FiniteOrNull(sp.Zx.UsedValue),
            FiniteOrNull(sp.Zy.UsedValue),
            FiniteOrNull(sp.Area.UsedValue),
            FiniteOrNull(sp.rx.UsedValue),
            FiniteOrNull(sp.ry.UsedValue),
            sp.Reference);

    /// <summary>
    /// Same eleven properties as the common block, in the same order, plus R0 before Reference. All
    /// the unwrapped values are filtered through FiniteOrNull.
    /// </summary>
    private static ChannelTeeStructuralPropertiesData BuildChannelTeeStructural(ChannelTeeStructuralProperties sp) =>
        new ChannelTeeStructuralPropertiesData(
            FiniteOrNull(sp.Ix.UsedValue),
            FiniteOrNull(sp.Iy.UsedValue),
            FiniteOrNull(sp.J.UsedValue),
            FiniteOrNull(sp.Cw.UsedValue),
            FiniteOrNull(sp.Sx.UsedValue),
            FiniteOrNull(sp.Sy.UsedValue),
            FiniteOrNull(sp.Zx.UsedValue),
            FiniteOrNull(sp.Zy.UsedValue),
            FiniteOrNull(sp.Area.UsedValue),
            FiniteOrNull(sp.rx.UsedValue),
            FiniteOrNull(sp.ry.UsedValue),
            FiniteOrNull(sp.R0.UsedValue),
            sp.Reference);

    /// <summary>
    /// Extends the channel/tee layout with Iz after R0. The record is built positionally, so adding
    /// or reordering a property here must match the record's parameter order exactly, or values of
    /// the same type silently swap.
    /// </summary>
    private static FullStructuralPropertiesData BuildFullStructural(FullStructuralProperties sp) =>
        new FullStructuralPropertiesData(
            FiniteOrNull(sp.Ix.UsedValue),
            FiniteOrNull(sp.Iy.UsedValue),
            FiniteOrNull(sp.J.UsedValue),
            FiniteOrNull(sp.Cw.UsedValue),
            FiniteOrNull(sp.Sx.UsedValue),
            FiniteOrNull(sp.Sy.UsedValue),
            FiniteOrNull(sp.Zx.UsedValue),
            FiniteOrNull(sp.Zy.UsedValue),
            FiniteOrNull(sp.Area.UsedValue),
            FiniteOrNull(sp.rx.UsedValue),
            FiniteOrNull(sp.ry.UsedValue),
            FiniteOrNull(sp.R0.UsedValue),
            FiniteOrNull(sp.Iz.UsedValue),
            sp.Reference);

    /// <summary>
    /// Adds DesignThickness after ry in place of the R0 that the channel/tee and full blocks carry.
    /// Both tubes and pipes use this block.
    /// </summary>
    private static TubeStructuralPropertiesData BuildTubeStructural(TubeStructuralProperties sp) =>
        new TubeStructuralPropertiesData(
            FiniteOrNull(sp.Ix.UsedValue),
            FiniteOrNull(sp.Iy.UsedValue),
            FiniteOrNull(sp.J.UsedValue),
            FiniteOrNull(sp.Cw.UsedValue),
            FiniteOrNull(sp.Sx.UsedValue),
            FiniteOrNull(sp.Sy.UsedValue),
            FiniteOrNull(sp.Zx.UsedValue),
            FiniteOrNull(sp.Zy.UsedValue),
            FiniteOrNull(sp.Area.UsedValue),
            FiniteOrNull(sp.rx.UsedValue),
            FiniteOrNull(sp.ry.UsedValue),
            FiniteOrNull(sp.DesignThickness.UsedValue),
            sp.Reference);

    /// <summary>
    /// Unlike the other blocks, Ix and Area are read directly rather than through UsedValue. The
    /// matching FiniteOrNull overload (double or double?) is picked by their declared type.
    /// </summary>
    private static JoistStructuralPropertiesData BuildJoistStructural(JoistStructuralProperties sp) =>
        new JoistStructuralPropertiesData(FiniteOrNull(sp.Ix), FiniteOrNull(sp.Area), sp.Reference);

    // ── Per-shape property builders ───────────────────────────────────────────

    private static WideFlangeShapeProperties BuildWideFlangeProperties(WideFlangeShape wf, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Structural values depend on the grade passed in, so the same section can give different
        // blocks for different grades.
        CommonStructuralProperties sp = wf.GetStructuralProperties(grade);
        // Arguments are positional. Base fields come first (size, availability, source reference,
        // weight, structural block), then the dimensions in the record's order. Swapping two
        // adjacent doubles would compile and still mislabel data.
        return new WideFlangeShapeProperties(
            wf.SectionSize,
            wf.IsAvailable,
            wf.SourceReference,
            wf.WeightPerUnitFoot,
            sp != null ? BuildCommonStructural(sp) : null,
            FiniteOrNull(wf.Depth),
            FiniteOrNull(wf.NominalDepth),
            FiniteOrNull(wf.FlangeWidth),
            FiniteOrNull(wf.FlangeThickness),
            FiniteOrNull(wf.WebThickness),
            FiniteOrNull(wf.KDetail),
            FiniteOrNull(wf.KDesign),
            FiniteOrNull(wf.FlangeGage),
            FiniteOrNull(wf.K1),
            FiniteOrNull(wf.FlangeBevel),
            ToSeismicHole(wf.SeismicAccessHole),
            FiniteOrNull(wf.Radius));
    }

    private static SFlangeShapeProperties BuildSFlangeProperties(SFlangeShape sf, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // A null result here leaves the structural block null while the dimensions are still
        // filled in.
        CommonStructuralProperties sp = sf.GetStructuralProperties(grade);
        // Same layout as the wide-flange record minus K1, the seismic access hole and Radius, so
        // the argument list ends at FlangeBevel.
        return new SFlangeShapeProperties(
            sf.SectionSize,
            sf.IsAvailable,
            sf.SourceReference,
            sf.WeightPerUnitFoot,
            sp != null ? BuildCommonStructural(sp) : null,
            FiniteOrNull(sf.Depth),
            FiniteOrNull(sf.NominalDepth),
            FiniteOrNull(sf.FlangeWidth),
            FiniteOrNull(sf.FlangeThickness),
            FiniteOrNull(sf.WebThickness),
            FiniteOrNull(sf.KDetail),
            FiniteOrNull(sf.KDesign),
            FiniteOrNull(sf.FlangeGage),
            FiniteOrNull(sf.FlangeBevel));
    }

    private static ChannelShapeProperties BuildChannelProperties(ChannelShape ch, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Channels use the channel/tee block, which carries R0 beyond the common properties.
        ChannelTeeStructuralProperties sp = ch.GetStructuralProperties(grade);
        // Unlike the S-flange builder, this one ends with Radius after FlangeBevel.
        return new ChannelShapeProperties(
            ch.SectionSize,
            ch.IsAvailable,
            ch.SourceReference,
            ch.WeightPerUnitFoot,
            sp != null ? BuildChannelTeeStructural(sp) : null,
            FiniteOrNull(ch.Depth),
            FiniteOrNull(ch.NominalDepth),
            FiniteOrNull(ch.FlangeWidth),
            FiniteOrNull(ch.FlangeThickness),
            FiniteOrNull(ch.WebThickness),
            FiniteOrNull(ch.KDetail),
            FiniteOrNull(ch.KDesign),
            FiniteOrNull(ch.FlangeGage),
            FiniteOrNull(ch.FlangeBevel),
            FiniteOrNull(ch.Radius));
    }

    private static WTeeShapeProperties BuildWTeeProperties(WTeeShape wt, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Shares the channel/tee structural block with channels and S-tees.
        ChannelTeeStructuralProperties sp = wt.GetStructuralProperties(grade);
        // Dimension order matches the channel builder, including the trailing Radius.
        return new WTeeShapeProperties(
            wt.SectionSize,
            wt.IsAvailable,
            wt.SourceReference,
            wt.WeightPerUnitFoot,
            sp != null ? BuildChannelTeeStructural(sp) : null,
            FiniteOrNull(wt.Depth),
            FiniteOrNull(wt.NominalDepth),
            FiniteOrNull(wt.FlangeWidth),
            FiniteOrNull(wt.FlangeThickness),
            FiniteOrNull(wt.WebThickness),
            FiniteOrNull(wt.KDetail),
            FiniteOrNull(wt.KDesign),
            FiniteOrNull(wt.FlangeGage),
            FiniteOrNull(wt.FlangeBevel),
            FiniteOrNull(wt.Radius));
    }

    private static STeeShapeProperties BuildSTeeProperties(STeeShape st, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Null from the library becomes a null structural block rather than an exception.
        ChannelTeeStructuralProperties sp = st.GetStructuralProperties(grade);
        // Like the W-tee builder but without Radius, so FlangeBevel is the last argument.
        return new STeeShapeProperties(
            st.SectionSize,
            st.IsAvailable,
            st.SourceReference,
            st.WeightPerUnitFoot,
            sp != null ? BuildChannelTeeStructural(sp) : null,
            FiniteOrNull(st.Depth),
            FiniteOrNull(st.NominalDepth),
            FiniteOrNull(st.FlangeWidth),
            FiniteOrNull(st.FlangeThickness),
            FiniteOrNull(st.WebThickness),
            FiniteOrNull(st.KDetail),
            FiniteOrNull(st.KDesign),
            FiniteOrNull(st.FlangeGage),
            FiniteOrNull(st.FlangeBevel));
    }

    private static AngleShapeProperties BuildAngleProperties(AngleShape angle, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Angles are the only shape here that gets the full block, which adds R0 and Iz.
        FullStructuralProperties sp = angle.GetStructuralProperties(grade);
        // Leg gages go short leg 1–3 first, then long leg 1–3, then K and Radius. This order must
        // match the record's parameters.
        return new AngleShapeProperties(
            angle.SectionSize,
            angle.IsAvailable,
            angle.SourceReference,
            angle.WeightPerUnitFoot,
            sp != null ? BuildFullStructural(sp) : null,
            FiniteOrNull(angle.LongLeg),
            FiniteOrNull(angle.ShortLeg),
            FiniteOrNull(angle.Thickness),
            FiniteOrNull(angle.ShortLegGage1),
            FiniteOrNull(angle.ShortLegGage2),
            FiniteOrNull(angle.ShortLegGage3),
            FiniteOrNull(angle.LongLegGage1),
            FiniteOrNull(angle.LongLegGage2),
            FiniteOrNull(angle.LongLegGage3),
            FiniteOrNull(angle.K),
            FiniteOrNull(angle.Radius));
    }

    private static TubeShapeProperties BuildTubeProperties(TubeShape t, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Uses the tube block, whose extra slot is DesignThickness.
        TubeStructuralProperties sp = t.GetStructuralProperties(grade);
        // Only four dimensions: the two outside depths, wall thickness and corner radius.
        return new TubeShapeProperties(
            t.SectionSize,
            t.IsAvailable,
            t.SourceReference,
            t.WeightPerUnitFoot,
            sp != null ? BuildTubeStructural(sp) : null,
            FiniteOrNull(t.LongDepth),
            FiniteOrNull(t.ShortDepth),
            FiniteOrNull(t.Thickness),
            FiniteOrNull(t.Radius));
    }

    private static PipeShapeProperties BuildPipeProperties(PipeShape p, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Pipes reuse the tube structural block and builder.
        TubeStructuralProperties sp = p.GetStructuralProperties(grade);
        // Pipes report Depth and NominalDepth where tubes report LongDepth and ShortDepth.
        return new PipeShapeProperties(
            p.SectionSize,
            p.IsAvailable,
            p.SourceReference,
            p.WeightPerUnitFoot,
            sp != null ? BuildTubeStructural(sp) : null,
            FiniteOrNull(p.Depth),
            FiniteOrNull(p.NominalDepth),
            FiniteOrNull(p.Thickness));
    }

    /// <summary>
    /// Takes no grade, and the structural slot is always null. Weight comes from
    /// GetWeightPerUnitFoot, whose switch has no RoundBarShape case, so it is null unless
    /// RoundBarShape derives from one of the listed types.
    /// </summary>
    private static RoundBarShapeProperties BuildRoundBarProperties(RoundBarShape rb) =>
        new RoundBarShapeProperties(
            rb.SectionSize,
            rb.IsAvailable,
            rb.SourceReference,
            GetWeightPerUnitFoot(rb),
            null,
            FiniteOrNull(rb.BarDiameter));

    private static WeldedWideFlangeShapeProperties BuildWeldedWideFlangeProperties(WeldedWideFlangeShape wwf, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Welded shapes use the common block, the same as rolled wide flanges.
        CommonStructuralProperties sp = wwf.GetStructuralProperties(grade);
        // Top and bottom flanges are listed separately. The four welds (top near, top far, bottom
        // near, bottom far) each come as a size/type pair: the size is filtered through
        // FiniteOrNull and the type is mapped by ToWeldType, which never yields null.
        return new WeldedWideFlangeShapeProperties(
            wwf.SectionSize,
            wwf.IsAvailable,
            wwf.SourceReference,
            wwf.WeightPerUnitFoot,
            sp != null ? BuildCommonStructural(sp) : null,
            FiniteOrNull(wwf.Depth),
            FiniteOrNull(wwf.NominalDepth),
            FiniteOrNull(wwf.TopFlangeWidth),
            FiniteOrNull(wwf.TopFlangeThickness),
            FiniteOrNull(wwf.BtmFlangeWidth),
            FiniteOrNull(wwf.BtmFlangeThickness),
            FiniteOrNull(wwf.WebThickness),
            FiniteOrNull(wwf.TopFlangeGage),
            FiniteOrNull(wwf.BtmFlangeGage),
            FiniteOrNull(wwf.TopFlangeNearSideWeldSize),
            ToWeldType(wwf.TopFlangeNearSideWeldType),
            FiniteOrNull(wwf.TopFlangeFarSideWeldSize),
            ToWeldType(wwf.TopFlangeFarSideWeldType),
            FiniteOrNull(wwf.BtmFlangeNearSideWeldSize),
            ToWeldType(wwf.BtmFlangeNearSideWeldType),
            FiniteOrNull(wwf.BtmFlangeFarSideWeldSize),
            ToWeldType(wwf.BtmFlangeFarSideWeldType));
    }

    private static WeldedBoxShapeProperties BuildWeldedBoxProperties(WeldedBoxShape wb, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // The common structural block is requested at the given grade, as for the welded wide
        // flange.
        CommonStructuralProperties sp = wb.GetStructuralProperties(grade);
        // A box has one weld size/type pair per flange, not near- and far-side pairs. OutToOut
        // sits between WebThickness and the weld fields.
        return new WeldedBoxShapeProperties(
            wb.SectionSize,
            wb.IsAvailable,
            wb.SourceReference,
            wb.WeightPerUnitFoot,
            sp != null ? BuildCommonStructural(sp) : null,
            FiniteOrNull(wb.Depth),
            FiniteOrNull(wb.TopFlangeWidth),
            FiniteOrNull(wb.TopFlangeThickness),
            FiniteOrNull(wb.BtmFlangeWidth),
            FiniteOrNull(wb.BtmFlangeThickness),
            FiniteOrNull(wb.WebThickness),
            FiniteOrNull(wb.OutToOut),
            FiniteOrNull(wb.TopFlangeWeldSize),
            ToWeldType(wb.TopFlangeWeldType),
            FiniteOrNull(wb.BtmFlangeWeldSize),
            ToWeldType(wb.BtmFlangeWeldType));
    }

    private static JoistShapeProperties BuildJoistProperties(JoistShape j, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // The joist block carries only Ix and Area, read without UsedValue.
        JoistStructuralProperties sp = j.GetStructuralProperties(grade);
        // The weight slot is always null. JoistType is passed as its string form. Chord and shoe
        // shapes are optional, so a missing one yields a null section size through the
        // null-conditional access instead of throwing.
        return new JoistShapeProperties(
            j.SectionSize,
            j.IsAvailable,
            j.SourceReference,
            null,
            sp != null ? BuildJoistStructural(sp) : null,
            j.JoistType.ToString(),
            FiniteOrNull(j.Depth),
            j.TopChordShape?.SectionSize,
            j.BottomChordShape?.SectionSize,
            j.ShoeShape?.SectionSize,
            FiniteOrNull(j.ShoeLength),
            FiniteOrNull(j.ShoeDepth),
            FiniteOrNull(j.ShoeGage),
            FiniteOrNull(j.TopChordGage),
            FiniteOrNull(j.BottomChordReferenceSetback),
            FiniteOrNull(j.FillerThickness));
    }

    /// <summary>
    /// Takes no grade. Both the per-foot weight and the structural slots are fixed at null, and
    /// weight is reported per yard in its own slot, filtered like the dimensions. With no grade
    /// argument, the result is the same whatever grade the caller is using.
    /// </summary>
    private static RailShapeProperties BuildRailProperties(RailShape r) =>
        new RailShapeProperties(
            r.SectionSize,
            r.IsAvailable,
            r.SourceReference,
            null,
            null,
            FiniteOrNull(r.WeightPerUnitYard),
            FiniteOrNull(r.Depth),
            FiniteOrNull(r.WebGage),
            FiniteOrNull(r.BaseWidth),
            FiniteOrNull(r.BaseThicknessAtEdge),
            FiniteOrNull(r.BaseThicknessAtCenter),
            FiniteOrNull(r.HeadWidthBottom),
            FiniteOrNull(r.HeadWidthTop),
            FiniteOrNull(r.HeadRadius),
            FiniteOrNull(r.WebThickness),
            FiniteOrNull(r.WebLength),
            FiniteOrNull(r.WebRadius),
            FiniteOrNull(r.BaseTopRadius),
            FiniteOrNull(r.BaseInsideRadius),
            FiniteOrNull(r.HeadInsideRadius),
            FiniteOrNull(r.HeadTopRadius));

    private static ColdFormedChannelShapeProperties BuildColdFormedChannelProperties(ColdFormedChannelShape cfc, DesignData.SDS2.Setup.SteelGrade grade)
    {
        // Cold-formed channels share the channel/tee block with rolled channels and tees.
        ChannelTeeStructuralProperties sp = cfc.GetStructuralProperties(grade);
        // After the shared depth, thickness and radius, the top flange group (width, two gages,
        // angle, lip length, lip angle, lip return angle and length) is mirrored by an identical
        // bottom group, then three web gages. Top and bottom use the same field order, which makes
        // a misplaced argument easy to miss.
        return new ColdFormedChannelShapeProperties(
            cfc.SectionSize,
            cfc.IsAvailable,
            cfc.SourceReference,
            cfc.WeightPerUnitFoot,
            sp != null ? BuildChannelTeeStructural(sp) : null,
            FiniteOrNull(cfc.Depth),
            FiniteOrNull(cfc.NominalDepth),
            FiniteOrNull(cfc.Thickness),
            FiniteOrNull(cfc.Radius),
            FiniteOrNull(cfc.TopFlangeWidth),
            FiniteOrNull(cfc.TopFlangeGage1),
            FiniteOrNull(cfc.TopFlangeGage2),
            FiniteOrNull(cfc.TopFlangeAngle),
            FiniteOrNull(cfc.TopLipLength),
            FiniteOrNull(cfc.TopLipAngle),
            FiniteOrNull(cfc.TopLipReturnAngle),
            FiniteOrNull(cfc.TopLipReturnLength),
            FiniteOrNull(cfc.BottomFlangeWidth),
            FiniteOrNull(cfc.BottomFlangeGage1),
            FiniteOrNull(cfc.BottomFlangeGage2),
            FiniteOrNull(cfc.BottomFlangeAngle),
            FiniteOrNull(cfc.BottomLipLength),
            FiniteOrNull(cfc.BottomLipAngle),
            FiniteOrNull(cfc.BottomLipReturnAngle),
            FiniteOrNull(cfc.BottomLipReturnLength),
            FiniteOrNull(cfc.WebGage1),
            FiniteOrNull(cfc.WebGage2),
            FiniteOrNull(cfc.WebGage3));
    }
}
