/*
 * Holds the properties of a cruciform section as an immutable record, combining the shared shape
 * data with optional dimensions for a wide-flange part and for NSTee and FSTee parts, plus paired
 * weld types and sizes.
 */
namespace sds2_mcp;

/// <summary>
/// The base call fixes the family to ShapeFamily.Cruciform, so no caller can set it; each dimension
/// and weld value is nullable, letting a section carry only what is known.
/// </summary>
public record CruciformShapeProperties(
String SectionSize,
bool IsAvailable,
String? SourceReference,
double? WeightPerUnitFoot,
StructuralPropertiesData StructuralProperties,
string? SubType,
string? WideFlangeSectionSize,
string? NSTeeSectionSize,
string? FSTeeSectionSize,
double? Depth,
double? WebThickness,
double? TopFlangeWidth,
double? TopFlangeThickness,
double? TopFlangeGauge,
double? BtmFlangeWidth,
double? BtmFlangeThickness,
double? BtmFlangeGauge,
double? NSTeeDepth,
double? NSTeeWebThickness,
double? NSTeeFlangeWidth,
double? NSTeeFlangeThickness,
double? NSTeeFlangeGauge,
double? FSTeeDepth,
double? FSTeeWebThickness,
double? FSTeeFlangeWidth,
double? FSTeeFlangeThickness,
double? FSTeeFlangeGauge,
WeldedShapeWeldType? NSTeeWeldType,
double? NSTeeWeldSize,
WeldedShapeWeldType? FSTeeWeldType,
double? FSTeeWeldSize,
WeldedShapeWeldType? NSTeeFlangeWeldType,
double? NSTeeFlangeWeldSize,
WeldedShapeWeldType? FSTeeFlangeWeldType,
double? FSTeeFlangeWeldSize,
WeldedShapeWeldType? TopFlangeWeldType,
double? TopFlangeWeldSize,
WeldedShapeWeldType? BtmFlangeWeldType,
double? BtmFlangeWeldSize) : ShapePropertiesData(SectionSize, ShapeFamily.Cruciform, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties);
