/*
 * Carries one weld side's geometry, stitch layout, symbol flags and type names as an immutable
 * positional record with value-based equality.
 */
namespace sds2_mcp;

public record WeldSideData(
    string Contour,
    double EffectiveThroat,
    string FinishSymbol,
    double GrooveAngle,
    bool IsLengthOnSymbol,
    bool IsSizeOnSymbol,
    double LeftSetback,
    double RightSetback,
    double RootFace,
    double RootOpening,
    double StitchLeftTermination,
    double StitchLength,
    double StitchRightTermination,
    double StitchSpacing,
    bool UseFilletBackupWeld,
    double WeldLength,
    double WeldSize,
    string WeldType
);
