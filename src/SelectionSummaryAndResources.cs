/*
 * Immutable records that describe a model selection in three shapes: full per-kind lists of picked
 * items, just their counts, and per-kind resources that pair a count with a preview list and a
 * resource URI.
 */
using System.Collections.Generic;

namespace sds2_mcp;

/// <summary>
/// Members are kept as plain integer ids, while every other kind carries its own handle type.
/// </summary>
public record MixedSelectionResult(
    List<int>                         Members,
    List<MaterialHandle>              Materials,
    List<BoltHandle>                  Bolts,
    List<WeldHandle>                  Welds,
    List<HoleHandle>                  Holes,
    List<MemberEndHandle>             MemberEnds);

/// <summary>
/// Holds counts only, one per kind, in the same order as the lists of MixedSelectionResult.
/// </summary>
public record SelectionSummaryData(
    int                               MemberCount,
    int                               MaterialCount,
    int                               BoltCount,
    int                               WeldCount,
    int                               HoleCount,
    int                               MemberEndCount);

/// <summary>
/// Groups five per-kind resources and holds no member-end resource.
/// </summary>
public record CurrentSelectionResources(
    MemberIdResource                  Members,
    MaterialHandleResource            Materials,
    BoltHandleResource                Bolts,
    WeldHandleResource                Welds,
    HoleHandleResource                Holes);

public record MemberEndResource(
    int                               Count,
    List<MemberEndHandle>             PreviewMemberEnds,
    string                            ResourceUri);

public record BoltHandleResource(
    int                               Count,
    List<BoltHandle>                  PreviewBoltHandles,
    string                            ResourceUri);
