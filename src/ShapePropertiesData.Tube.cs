/*
 * Immutable tube-shape record that fixes the base family to ShapeFamily.Tube and adds nullable
 * depth, thickness and radius values.
 */
namespace sds2_mcp;

public record TubeShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? LongDepth,
    double? ShortDepth,
    double? Thickness,
    double? Radius)
    : ShapePropertiesData(SectionSize, ShapeFamily.Tube, IsAvailable, SourceReference,
        WeightPerUnitFoot, StructuralProperties)
{
    /// <summary>
    /// LongDepth and ShortDepth are kept as two separate values, so one can be set while the other
    /// stays null.
    /// </summary>
    public double? LongDepth { get; init; } = LongDepth;

    public double? ShortDepth { get; init; } = ShortDepth;

    public double? Thickness { get; init; } = Thickness;

    public double? Radius { get; init; } = Radius;
}
