using System.Diagnostics.CodeAnalysis;

namespace sds2_mcp;

/// <summary>
/// Section properties for a WT structural tee shape.
/// </summary>
public record WTeeShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? Depth,
    double? NominalDepth,
    double? FlangeWidth,
    double? FlangeThickness,
    double? WebThickness,
    double? KDetail,
    double? KDesign,
    double? FlangeGage,
    double? FlangeBevel,
    double? Radius) : ShapePropertiesData(SectionSize, ShapeFamily.WTee, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties);

/// <summary>
/// Section properties for an ST structural tee shape.
/// </summary>
public record STeeShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData StructuralProperties,
    double? Depth,
    double? NominalDepth,
    double? FlangeWidth,
    double? FlangeThickness,
    double? WebThickness,
    double? KDetail,
    double? KDesign,
    double? FlangeGage,
    double? FlangeBevel) : ShapePropertiesData(SectionSize, ShapeFamily.STee, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties);
