/*
 * Carries one comparison result between a bill-of-materials line and a model piece, holding each
 * side's attributes next to the difference type and explanation text.
 */
namespace sds2_mcp;

/// <summary>
/// Being a positional record, two instances are equal only when every parameter matches; the last
/// five parameters default to null, so callers may leave them out.
/// </summary>
public record BomModelDifference(
    BomModelDifferenceType DifferenceType,
    string? BomMinorMark,
    string? BomDescription,
    string? BomGrade,
    double? BomLength,
    int? BomUnitQuantity,
    int? BomTotalQuantity,
    double? BomUnitWeight,
    bool BomIsLineHidden,
    string? ModelPiecemark,
    string? ModelDescription,
    string? ModelGrade,
    double? ModelLength,
    int? ModelQuantity,
    double? ModelWeight,
    string Explanation,
    string? BomSurfaceFinish = null,
    string? ModelSurfaceFinish = null,
    string? BomAdvanceMill = null,
    string? ModelAdvanceMill = null,
    string? BomMajorMark = null);
