/*
 * Holds a member group's description, identifiers, detailing flags and member numbers as one
 * immutable positional record.
 */
using System.Collections.Generic;

namespace sds2_mcp;

/// <summary>
/// Record equality compares SubmemberNumbers by list reference, not by contents.
/// </summary>
public record GroupMemberData(
    string Description,
    string Guid,
    bool IsGalvanized,
    bool IsMainViewLockedToMainMember,
    bool IsMarkedForDetailing,
    int MainMemberNumber,
    string Piecemark,
    int PiecemarkMemberNumber,
    bool ShouldMaterialMarksBeOnDetail,
    bool ShouldOrganizeBOMBySubmember,
    bool ShouldSectionSizesBeOnDetail,
    bool ShouldSubmemberMarksBeOnDetail,
    List<int> SubmemberNumbers
);
