using System.Text.Json.Serialization;

namespace sds2_mcp;

/// <summary>
/// Root DTO contract for authoritative shape-properties export. The record
/// is abstract with a polymorphic <c>$type</c>-discriminated family of
/// concrete subclasses, one per shape family (wideFlange, sFlange, channel,
/// wTee, sTee, angle, tube, pipe, roundBar, weldedWideFlange, weldedBox,
/// joist, rail, coldFormedChannel, coldFormedZ, cruciform, beadedFlat,
/// clevis, turnbuckle) — the root data type already carries the per-shape
/// subtype polymorphism, so no envelope wrapper is used.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(WideFlangeShapeProperties), "wideFlange")]
[JsonDerivedType(typeof(SFlangeShapeProperties), "sFlange")]
[JsonDerivedType(typeof(ChannelShapeProperties), "channel")]
[JsonDerivedType(typeof(WTeeShapeProperties), "wTee")]
[JsonDerivedType(typeof(STeeShapeProperties), "sTee")]
[JsonDerivedType(typeof(AngleShapeProperties), "angle")]
[JsonDerivedType(typeof(TubeShapeProperties), "tube")]
[JsonDerivedType(typeof(PipeShapeProperties), "pipe")]
[JsonDerivedType(typeof(RoundBarShapeProperties), "roundBar")]
[JsonDerivedType(typeof(WeldedWideFlangeShapeProperties), "weldedWideFlange")]
[JsonDerivedType(typeof(WeldedBoxShapeProperties), "weldedBox")]
[JsonDerivedType(typeof(JoistShapeProperties), "joist")]
[JsonDerivedType(typeof(RailShapeProperties), "rail")]
[JsonDerivedType(typeof(ColdFormedChannelShapeProperties), "coldFormedChannel")]
[JsonDerivedType(typeof(ColdFormedZShapeProperties), "coldFormedZ")]
[JsonDerivedType(typeof(CruciformShapeProperties), "cruciform")]
[JsonDerivedType(typeof(BeadedFlatShapeProperties), "beadedFlat")]
[JsonDerivedType(typeof(ClevisShapeProperties), "clevis")]
[JsonDerivedType(typeof(TurnbuckleShapeProperties), "turnbuckle")]
public abstract record ShapePropertiesData(
    string SectionSize,
    ShapeFamily Family,
    bool IsAvailable,
    string? SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData? StructuralProperties);

/// <summary>
/// W shape DTO.
/// <para>
/// Field names use the SDS/2 native vocabulary (<c>Depth</c>,
/// <c>FlangeWidth</c>, etc.) — NOT AISC nominal labels.
/// </para>
/// </summary>
public record WideFlangeShapeProperties(
    string SectionSize,
    bool IsAvailable,
    string? SourceReference,
    double? WeightPerUnitFoot,
    StructuralPropertiesData? StructuralProperties,
    double? Depth,
    double? NominalDepth,
    double? FlangeWidth,
    double? FlangeThickness,
    double? WebThickness,
    double? KDetail,
    double? KDesign,
    double? FlangeGage,
    double? K1,
    double? FlangeBevel,
    SeismicAccessHoleType? SeismicAccessHole,
    double? Radius)
    : ShapePropertiesData(SectionSize, ShapeFamily.WideFlange, IsAvailable, SourceReference, WeightPerUnitFoot, StructuralProperties);
