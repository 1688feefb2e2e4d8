/*
 * Holds the properties of one cold-formed Z section as a positional record, passing the shared
 * fields to ShapePropertiesData with the family fixed to ShapeFamily.ColdFormedZ.
 */
namespace sds2_mcp;

/// <summary>
/// The top and bottom flanges, lips and returns take separate parameters, so each side can be given
/// its own value; any dimension may be null.
/// </summary>
public record ColdFormedZShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? Depth,
    double? NominalDepth,
    double? Thickness,
    double? Radius,
    double? WebAngle,
    double? TopFlangeWidth,
    double? TopFlangeGage,
    double? TopLipLength,
    double? TopLipAngle,
    double? TopLipReturnAngle,
    double? TopLipReturnLength,
    double? BottomFlangeWidth,
    double? BottomFlangeGage,
    double? BottomLipLength,
    double? BottomLipAngle,
    double? BottomLipReturnAngle,
    double? BottomLipReturnLength,
    double? WebGage1,
    double? WebGage2,
    double? WebGage3)
    : ShapePropertiesData(
    SectionSize,
    ShapeFamily.ColdFormedZ,
    IsAvailable,
    SourceReference,
    WeightPerUnitFoot,
    StructuralProperties)
{
}
