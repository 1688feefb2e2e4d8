
namespace sds2_mcp
{
    /// <summary>
    /// The base family is always ShapeFamily.SFlange, so the record type alone decides the family;
    /// each dimension may be null independently of the others.
    /// </summary>
    public record SFlangeShapeProperties(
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
        double? FlangeBevel)
        : ShapePropertiesData(SectionSize, ShapeFamily.SFlange, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties);

    /// <summary>
    /// This record has the same fields as SFlangeShapeProperties plus Radius. The base family is
    /// always ShapeFamily.Channel.
    /// </summary>
    public record ChannelShapeProperties(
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
        double? Radius)
        : ShapePropertiesData(SectionSize, ShapeFamily.Channel, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties);
}
