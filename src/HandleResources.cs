using System.Collections.Generic;

namespace sds2_mcp
{
    /// <summary>
    /// Response returned by the materials resource.
    /// </summary>
    /// <param name="Count">Total number of materials.</param>
    /// <param name="PreviewMaterialHandles">Preview of the first few material handles.</param>
    /// <param name="ResourceUri">URI of the materials resource.</param>
    public record MaterialHandleResource(
        int Count,
        List<MaterialHandle> PreviewMaterialHandles,
        string ResourceUri);

    /// <summary>
    /// Response returned by the welds resource.
    /// </summary>
    /// <param name="Count">Total number of welds.</param>
    /// <param name="PreviewWeldHandles">Preview of the first few weld handles.</param>
    /// <param name="ResourceUri">URI of the welds resource.</param>
    public record WeldHandleResource(
        int Count,
        List<WeldHandle> PreviewWeldHandles,
        string ResourceUri);

    /// <summary>
    /// Response returned by the holes resource.
    /// </summary>
    /// <param name="Count">Total number of holes.</param>
    /// <param name="PreviewHoleHandles">Preview of the first few hole handles.</param>
    /// <param name="ResourceUri">URI of the holes resource.</param>
    public record HoleHandleResource(
        int Count,
        List<HoleHandle> PreviewHoleHandles,
        string ResourceUri);

    /// <summary>
    /// Response returned by the hole-groups resource.
    /// </summary>
    /// <param name="Count">Total number of hole groups.</param>
    /// <param name="PreviewHoleGroupHandles">Preview of the first few hole group handles.</param>
    /// <param name="ResourceUri">URI of the hole-groups resource.</param>
    public record HoleGroupHandleResource(
        int Count,
        List<HoleGroupHandle> PreviewHoleGroupHandles,
        string ResourceUri);

    /// <summary>
    /// Response returned by the drawings resource.
    /// </summary>
    /// <param name="Count">Total number of drawings.</param>
    /// <param name="PreviewDrawingHandles">Preview of the first few drawing handles.</param>
    /// <param name="ResourceUri">URI of the drawings resource.</param>
    public record DrawingHandleResource(
        int Count,
        List<DrawingHandle> PreviewDrawingHandles,
        string ResourceUri);

    /// <summary>
    /// Response returned by the sheet-members resource.
    /// </summary>
    /// <param name="SheetName">Name of the queried sheet.</param>
    /// <param name="Table">Member table filter, or <c>null</c>.</param>
    /// <param name="Count">Total number of matching members.</param>
    /// <param name="PreviewMemberNumbers">Preview of the first few member numbers.</param>
    /// <param name="ResourceUri">URI of this resource.</param>
    public record SheetMembersResource(
        string SheetName,
        string? Table,
        int Count,
        List<int> PreviewMemberNumbers,
        string ResourceUri);
}
