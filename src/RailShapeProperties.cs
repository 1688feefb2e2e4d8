namespace sds2_mcp;

/// <summary>
/// Rail-shape catalog entry: weight per yard, depth, web gage, and base, head and web geometry.
/// </summary>
public record RailShapeProperties : ShapePropertiesData
{
    /// <summary>
    /// Explicit constructor rather than a positional record: parameters stay named like the
    /// properties so callers can pass them by name, and the family is always fixed to
    /// ShapeFamily.Rail here, so a rail entry cannot be built with another family. Every rail
    /// dimension is nullable; null means the catalog gave no value, not zero.
    /// </summary>
    public RailShapeProperties(
        string SectionSize,
        bool IsAvailable,
        string SourceReference,
        double? WeightPerUnitFoot,
        StructuralPropertiesData StructuralProperties,
        double? WeightPerUnitYard,
        double? Depth,
        double? WebGage,
        double? BaseWidth,
        double? BaseThicknessAtEdge,
        double? BaseThicknessAtCenter,
        double? HeadWidthBottom,
        double? HeadWidthTop,
        double? HeadRadius,
        double? WebThickness,
        double? WebLength,
        double? WebRadius,
        double? BaseTopRadius,
        double? BaseInsideRadius,
        double? HeadInsideRadius,
        double? HeadTopRadius) : base(SectionSize, ShapeFamily.Rail, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties)
    {
        // Each assignment must name this explicitly, because the parameters shadow the properties;
        // dropping it would assign a parameter to itself and leave the property null.
        this.WeightPerUnitYard = WeightPerUnitYard;
        this.Depth = Depth;
        this.WebGage = WebGage;
        this.BaseWidth = BaseWidth;
        this.BaseThicknessAtEdge = BaseThicknessAtEdge;
        this.BaseThicknessAtCenter = BaseThicknessAtCenter;
        this.HeadWidthBottom = HeadWidthBottom;
        this.HeadWidthTop = HeadWidthTop;
        this.HeadRadius = HeadRadius;
        this.WebThickness = WebThickness;
        this.WebLength = WebLength;
        this.WebRadius = WebRadius;
        this.BaseTopRadius = BaseTopRadius;
        this.BaseInsideRadius = BaseInsideRadius;
        this.HeadInsideRadius = HeadInsideRadius;
        this.HeadTopRadius = HeadTopRadius;
    }

    /// <summary>Rail weight per yard of length.</summary>
    public double? WeightPerUnitYard { get; init; }

    /// <summary>Total profile depth.</summary>
    public double? Depth { get; init; }

    /// <summary>Web gage.</summary>
    public double? WebGage { get; init; }

    /// <summary>Width of the base.</summary>
    public double? BaseWidth { get; init; }

    /// <summary>Base thickness at the edge.</summary>
    public double? BaseThicknessAtEdge { get; init; }

    /// <summary>Base thickness at the center.</summary>
    public double? BaseThicknessAtCenter { get; init; }

    /// <summary>Head width at the bottom.</summary>
    public double? HeadWidthBottom { get; init; }

    /// <summary>Head width at the top.</summary>
    public double? HeadWidthTop { get; init; }

    /// <summary>Head radius.</summary>
    public double? HeadRadius { get; init; }

    /// <summary>Thickness of the web.</summary>
    public double? WebThickness { get; init; }

    /// <summary>Length of the web.</summary>
    public double? WebLength { get; init; }

    /// <summary>Web radius.</summary>
    public double? WebRadius { get; init; }

    /// <summary>Radius at the top of the base.</summary>
    public double? BaseTopRadius { get; init; }

    /// <summary>Radius at the inside of the base.</summary>
    public double? BaseInsideRadius { get; init; }

    /// <summary>Radius at the inside of the head.</summary>
    public double? HeadInsideRadius { get; init; }

    /// <summary>Radius at the top of the head.</summary>
    public double? HeadTopRadius { get; init; }

    /// <summary>
    /// Hand-written because the record declares no primary constructor, so no deconstructor is
    /// generated. The out order matches the constructor's parameter order, base fields first, so
    /// positional patterns and tuple deconstruction line up with construction; reordering either
    /// one alone silently swaps same-typed values.
    /// </summary>
    public void Deconstruct(
        out string SectionSize,
        out bool IsAvailable,
        out string SourceReference,
        out double? WeightPerUnitFoot,
        out StructuralPropertiesData StructuralProperties,
        out double? WeightPerUnitYard,
        out double? Depth,
        out double? WebGage,
        out double? BaseWidth,
        out double? BaseThicknessAtEdge,
        out double? BaseThicknessAtCenter,
        out double? HeadWidthBottom,
        out double? HeadWidthTop,
        out double? HeadRadius,
        out double? WebThickness,
        out double? WebLength,
        out double? WebRadius,
        out double? BaseTopRadius,
        out double? BaseInsideRadius,
        out double? HeadInsideRadius,
        out double? HeadTopRadius)
    {
        // Base-record fields come first, in the same order the constructor passes them to base.
        SectionSize = this.SectionSize;
        IsAvailable = this.IsAvailable;
        SourceReference = this.SourceReference;
        WeightPerUnitFoot = this.WeightPerUnitFoot;
        StructuralProperties = this.StructuralProperties;
        // WeightPerUnitYard is stored on its own and is not derived from WeightPerUnitFoot, so the
        // two are not kept in step; a caller setting one through init must set the other too.
        WeightPerUnitYard = this.WeightPerUnitYard;
        Depth = this.Depth;
        WebGage = this.WebGage;
        BaseWidth = this.BaseWidth;
        BaseThicknessAtEdge = this.BaseThicknessAtEdge;
        BaseThicknessAtCenter = this.BaseThicknessAtCenter;
        HeadWidthBottom = this.HeadWidthBottom;
        HeadWidthTop = this.HeadWidthTop;
        HeadRadius = this.HeadRadius;
        WebThickness = this.WebThickness;
        WebLength = this.WebLength;
        WebRadius = this.WebRadius;
        BaseTopRadius = this.BaseTopRadius;
        BaseInsideRadius = this.BaseInsideRadius;
        HeadInsideRadius = this.HeadInsideRadius;
        HeadTopRadius = this.HeadTopRadius;
    }
}
