/*
 * Declares positional records, compared by value, that carry shape, steel-grade and weight data;
 * the resource records pair a total count with a preview list and a URI string, and the compact
 * summaries hold only a total, a count and a URI.
 */
using DesignData.SDS2.Detail;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Primitives;
using Model = DesignData.SDS2.Model;
using System.Collections.Concurrent;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace sds2_mcp;

/// <summary>
/// WeightPerUnitFoot is nullable, so an entry can exist without a weight.
/// </summary>
public record ShapeListEntry(
	string SectionSize,
	ShapeFamily Family,
	bool IsAvailable,
	double? WeightPerUnitFoot,
	string SourceReference);

public record ShapeListResource(
	int Count,
	List<ShapeListEntry> PreviewEntries,
	string ResourceUri);

public record SteelGradeData(
	string Name,
	double Fy,
	double Fu,
	string GradeType);

public record ShapePropertiesResource(
	int Count,
	List<ShapePropertiesData> PreviewEntries,
	string ResourceUri);

public record MemberWeightSummaryCompact(
	double TotalWeight,
	int ItemCount,
	string ItemsResourceUri);

public record BoltWeightItem(
	int MemberNumber,
	int BoltIndex,
	double Weight);

public record BoltWeightSummaryCompact(
	double TotalWeight,
	int ItemCount,
	string ItemsResourceUri);
