/*
 * Plain records hold a material weight total, a zone's sequence names, and a grid line's geometry,
 * axes and view bounds, with no logic of their own.
 */
using System.Collections.Generic;

namespace sds2_mcp;

/// <summary>
/// Items are reached through a resource URI instead of being listed inline.
/// </summary>
public record MaterialWeightSummaryCompact(double TotalWeight, int ItemCount, string ItemsResourceUri);

public record ZoneSummary(string Name, List<string> Sequences);

public record GridLineData(
    string ArcType, double DepthIn, double DepthOut, double GridBubbleOffset,
    Vector3DData GlobalXAxis, Vector3DData GlobalYAxis, Vector3DData GlobalZAxis,
    Point3DData GlobalOrigin, string GridType, bool IsAutoPinPermitted, bool IsForDetail,
    string LineType, string Name, double Radius, Point2DData ViewBoundsMax,
    Point2DData ViewBoundsMin, string ViewType);
