/*
 * Immutable pipe-shape record that fixes the base family to ShapeFamily.Pipe and adds nullable
 * depth, nominal depth and thickness values.
 */
namespace sds2_mcp;

public record PipeShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? Depth,
    double? NominalDepth,
    double? Thickness)
    : ShapePropertiesData(SectionSize, ShapeFamily.Pipe, IsAvailable, SourceReference,
        WeightPerUnitFoot, StructuralProperties)
{
    public double? Depth { get; init; } = Depth;

    /// <summary>
    /// This is stored apart from Depth, so a record can hold both values or leave either null.
    /// </summary>
    public double? NominalDepth { get; init; } = NominalDepth;

    public double? Thickness { get; init; } = Thickness;
}
