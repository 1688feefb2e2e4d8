/*
 * Result records for selecting members, materials, bolts, welds and holes. Each pairs the selected
 * identifiers with the invalid ones, using plain numbers for members and handle types for the
 * rest.
 */
namespace sds2_mcp;

public record SelectMembersResult(
    List<int> SelectedMemberNumbers,
    List<int> InvalidMemberNumbers);

public record SelectMaterialsResult(
    List<MaterialHandle> SelectedMaterialHandles,
    List<MaterialHandle> InvalidMaterialHandles);

public record SelectBoltsResult(
    List<BoltHandle> SelectedBoltHandles,
    List<BoltHandle> InvalidBoltHandles);

public record SelectWeldsResult(
    List<WeldHandle> SelectedWeldHandles,
    List<WeldHandle> InvalidWeldHandles);

public record SelectHolesResult(
    List<HoleHandle> SelectedHoleHandles,
    List<HoleHandle> InvalidHoleHandles);

/// <summary>
/// Clearing reports only a success flag, with no identifier lists.
/// </summary>
public record ClearSelectionResult(
    bool Success);
