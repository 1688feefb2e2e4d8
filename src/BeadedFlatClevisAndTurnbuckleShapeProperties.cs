/*
 * Three records describe beaded flat, clevis and turnbuckle sections. Each takes the shared fields
 * (section size, availability, source reference, weight per foot, structural properties) and
 * passes them to ShapePropertiesData. It supplies its own fixed ShapeFamily value, so callers
 * never choose the family. Each then adds its own nullable dimensions, which may be left empty
 * when a value is absent.
 */
namespace sds2_mcp;

/// <summary>
/// Passes ShapeFamily.BeadedFlat to the base; the depth, leg, thickness and gage fields are kept
/// only on this record.
/// </summary>
public record BeadedFlatShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? Depth,
    double? Leg,
    double? WebThickness,
    double? ToeThickness,
    double? SingleGage,
    double? DoubleGage1,
    double? DoubleGage2
) : ShapePropertiesData(
   SectionSize,
   ShapeFamily.BeadedFlat,
   IsAvailable,
   SourceReference,
   WeightPerUnitFoot,
   StructuralProperties)
{
}

/// <summary>
/// Has a Weight parameter of its own, kept apart from the WeightPerUnitFoot that goes to the base.
/// </summary>
public record ClevisShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? ClevisNumber,
    double? Weight,
    double? MaxTapDiameter,
    double? MaxPinDiameter,
    double? TapThreadLength,
    double? PinOutsideDiameter,
    double? JawCenterLength,
    double? Width,
    double? Thickness,
    double? Capacity
) : ShapePropertiesData(
   SectionSize,
   ShapeFamily.Clevis,
   IsAvailable,
   SourceReference,
   WeightPerUnitFoot,
   StructuralProperties)
{
}

/// <summary>
/// Passes ShapeFamily.Turnbuckle to the base; like the clevis, it keeps its own Weight and Capacity
/// beside the base fields.
/// </summary>
public record TurnbuckleShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? RodDiameter,
    double? Length,
    double? TapThreadLength,
    double? InsideDiameter,
    double? OutsideDiameter,
    double? Weight,
    double? Capacity
) : ShapePropertiesData(
   SectionSize,
   ShapeFamily.Turnbuckle,
   IsAvailable,
   SourceReference,
   WeightPerUnitFoot,
   StructuralProperties)
{
}
