/*
 * Holds the dimensions of a cold-formed channel section as an immutable record. Identity,
 * availability, source, weight and structural properties go to the ShapePropertiesData base, and
 * the record itself keeps the channel geometry. Every geometry value is nullable, so a missing
 * measurement stays null instead of becoming zero.
 */
using DesignData.SDS2.Model;

namespace sds2_mcp;

/// <summary>
/// The family argument is fixed to ShapeFamily.ColdFormedChannel, so this record cannot be built
/// under another family. With-expressions copy every geometry property below, and value equality
/// compares all of them.
/// </summary>
public record ColdFormedChannelShapeProperties(string SectionSize, bool IsAvailable, string SourceReference, double? WeightPerUnitFoot, StructuralPropertiesData StructuralProperties, double? Depth, double? NominalDepth, double? Thickness, double? Radius, double? TopFlangeWidth, double? TopFlangeGage1, double? TopFlangeGage2, double? TopFlangeAngle, double? TopLipLength, double? TopLipAngle, double? TopLipReturnAngle, double? TopLipReturnLength, double? BottomFlangeWidth, double? BottomFlangeGage1, double? BottomFlangeGage2, double? BottomFlangeAngle, double? BottomLipLength, double? BottomLipAngle, double? BottomLipReturnAngle, double? BottomLipReturnLength, double? WebGage1, double? WebGage2, double? WebGage3) : ShapePropertiesData(SectionSize, ShapeFamily.ColdFormedChannel, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties)
{
    /// <summary>
    /// Each explicit property is set from the constructor parameter of the same name. It replaces
    /// the property the compiler would generate but keeps deconstruction and init-only setting.
    /// </summary>
    public double? Depth { get; init; } = Depth;
    public double? NominalDepth { get; init; } = NominalDepth;
    public double? Thickness { get; init; } = Thickness;
    public double? Radius { get; init; } = Radius;
    /// <summary>
    /// Top and bottom flange, lip and return values are separate members, so the two edges of a
    /// section can differ.
    /// </summary>
    public double? TopFlangeWidth { get; init; } = TopFlangeWidth;
    public double? TopFlangeGage1 { get; init; } = TopFlangeGage1;
    public double? TopFlangeGage2 { get; init; } = TopFlangeGage2;
    public double? TopFlangeAngle { get; init; } = TopFlangeAngle;
    public double? TopLipLength { get; init; } = TopLipLength;
    public double? TopLipAngle { get; init; } = TopLipAngle;
    public double? TopLipReturnAngle { get; init; } = TopLipReturnAngle;
    public double? TopLipReturnLength { get; init; } = TopLipReturnLength;
    public double? BottomFlangeWidth { get; init; } = BottomFlangeWidth;
    public double? BottomFlangeGage1 { get; init; } = BottomFlangeGage1;
    public double? BottomFlangeGage2 { get; init; } = BottomFlangeGage2;
    public double? BottomFlangeAngle { get; init; } = BottomFlangeAngle;
    public double? BottomLipLength { get; init; } = BottomLipLength;
    public double? BottomLipAngle { get; init; } = BottomLipAngle;
    public double? BottomLipReturnAngle { get; init; } = BottomLipReturnAngle;
    public double? BottomLipReturnLength { get; init; } = BottomLipReturnLength;
    /// <summary>
    /// The three web gages are separate from the flange gages, and each may be null.
    /// </summary>
    public double? WebGage1 { get; init; } = WebGage1;
    public double? WebGage2 { get; init; } = WebGage2;
    public double? WebGage3 { get; init; } = WebGage3;
}
