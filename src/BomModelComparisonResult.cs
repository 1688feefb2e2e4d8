namespace sds2_mcp;

/// <summary>
/// Per-member comparison result between the linker BOM and the corresponding
/// model-part detail records.
/// </summary>
public record BomModelComparisonResult(
    int MemberNumber,
    string Piecemark,
    string DrawingTable,
    int DrawingIndex,
    string DrawingName,
    bool IsMatch,
    int MatchedLineCount,
    int PiecemarkMismatchCount,
    int QuantityMismatchCount,
    int LengthMismatchCount,
    int GradeMismatchCount,
    int DescriptionMismatchCount,
    int WeightMismatchCount,
    int SurfaceFinishMismatchCount,
    int AdvanceMillMismatchCount,
    int MajorMarkMismatchCount,
    int OnlyInBomCount,
    int OnlyInModelCount,
    List<BomModelDifference> Differences,
    bool Skipped = false,
    string? SkipReason = null);
