/*
 * Immutable angle-shape record that passes the common fields to ShapePropertiesData with the
 * family fixed to ShapeFamily.Angle, and keeps the leg, thickness, gage and radius values here as
 * nullable doubles, where null means no value was supplied.
 */
namespace sds2_mcp;

public record AngleShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? LongLeg,
    double? ShortLeg,
    double? Thickness,
    double? ShortLegGage1,
    double? ShortLegGage2,
    double? ShortLegGage3,
    double? LongLegGage1,
    double? LongLegGage2,
    double? LongLegGage3,
    double? K,
    double? Radius)
    : ShapePropertiesData(SectionSize, ShapeFamily.Angle, IsAvailable, SourceReference,
        WeightPerUnitFoot, StructuralProperties)
{
    /// <summary>
    /// Declaring this property by hand replaces the compiler-generated positional one. The
    /// initializer copies the constructor argument, and init still allows changes through
    /// with-expressions.
    /// </summary>
    public double? LongLeg { get; init; } = LongLeg;

    public double? ShortLeg { get; init; } = ShortLeg;

    public double? Thickness { get; init; } = Thickness;

    public double? ShortLegGage1 { get; init; } = ShortLegGage1;

    public double? ShortLegGage2 { get; init; } = ShortLegGage2;

    public double? ShortLegGage3 { get; init; } = ShortLegGage3;

    public double? LongLegGage1 { get; init; } = LongLegGage1;

    public double? LongLegGage2 { get; init; } = LongLegGage2;

    public double? LongLegGage3 { get; init; } = LongLegGage3;

    public double? K { get; init; } = K;

    public double? Radius { get; init; } = Radius;
}
