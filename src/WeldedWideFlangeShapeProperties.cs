/*
 * Describes one welded wide-flange section. The positional record passes size, availability,
 * source, weight and structural data to ShapePropertiesData with the family fixed to
 * WeldedWideFlange, then adds its own flange, web, gage and weld dimensions. Top and bottom
 * flanges carry separate widths, thicknesses, gages and near- and far-side weld size and type, so
 * unequal flanges can be described.
 */
namespace sds2_mcp;

public record WeldedWideFlangeShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? Depth,
    double? NominalDepth,
    double? TopFlangeWidth,
    double? TopFlangeThickness,
    double? BtmFlangeWidth,
    double? BtmFlangeThickness,
    double? WebThickness,
    double? TopFlangeGage,
    double? BtmFlangeGage,
    double? TopFlangeNearSideWeldSize,
    WeldedShapeWeldType? TopFlangeNearSideWeldType,
    double? TopFlangeFarSideWeldSize,
    WeldedShapeWeldType? TopFlangeFarSideWeldType,
    double? BtmFlangeNearSideWeldSize,
    WeldedShapeWeldType? BtmFlangeNearSideWeldType,
    double? BtmFlangeFarSideWeldSize,
    WeldedShapeWeldType? BtmFlangeFarSideWeldType)
    : ShapePropertiesData(SectionSize, ShapeFamily.WeldedWideFlange, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties)
{
    /// <summary>
    /// Each property here is declared explicitly and set from its same-named constructor parameter,
    /// so the compiler does not generate it. The properties stay init-only and still take part in
    /// equality, with-expressions and deconstruction.
    /// </summary>
    public double? Depth { get; init; } = Depth;
    public double? NominalDepth { get; init; } = NominalDepth;
    public double? TopFlangeWidth { get; init; } = TopFlangeWidth;
    public double? TopFlangeThickness { get; init; } = TopFlangeThickness;
    public double? BtmFlangeWidth { get; init; } = BtmFlangeWidth;
    public double? BtmFlangeThickness { get; init; } = BtmFlangeThickness;
    public double? WebThickness { get; init; } = WebThickness;
    public double? TopFlangeGage { get; init; } = TopFlangeGage;
    public double? BtmFlangeGage { get; init; } = BtmFlangeGage;
    /// <summary>
    /// Weld sizes and types are separate nullable values, so any pairing can be stored without a
    /// check, including a size with no type.
    /// </summary>
    public double? TopFlangeNearSideWeldSize { get; init; } = TopFlangeNearSideWeldSize;
    public WeldedShapeWeldType? TopFlangeNearSideWeldType { get; init; } = TopFlangeNearSideWeldType;
    public double? TopFlangeFarSideWeldSize { get; init; } = TopFlangeFarSideWeldSize;
    public WeldedShapeWeldType? TopFlangeFarSideWeldType { get; init; } = TopFlangeFarSideWeldType;
    public double? BtmFlangeNearSideWeldSize { get; init; } = BtmFlangeNearSideWeldSize;
    public WeldedShapeWeldType? BtmFlangeNearSideWeldType { get; init; } = BtmFlangeNearSideWeldType;
    public double? BtmFlangeFarSideWeldSize { get; init; } = BtmFlangeFarSideWeldSize;
    public WeldedShapeWeldType? BtmFlangeFarSideWeldType { get; init; } = BtmFlangeFarSideWeldType;
}
