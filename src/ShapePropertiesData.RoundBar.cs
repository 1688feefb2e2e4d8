/*
 * Immutable round-bar record that fixes the base family to ShapeFamily.RoundBar and adds only a
 * nullable bar diameter.
 */
namespace sds2_mcp;

public record RoundBarShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? BarDiameter)
    : ShapePropertiesData(SectionSize, ShapeFamily.RoundBar, IsAvailable, SourceReference,
        WeightPerUnitFoot, StructuralProperties)
{
    public double? BarDiameter { get; init; } = BarDiameter;
}
