/*
 * Holds the data for one welded box section: each flange's width, thickness and weld, plus web
 * thickness and out-to-out, on top of the shared shape fields.
 */
using DesignData.SDS2.Detail;

namespace sds2_mcp;


/// <summary>
/// Passes the common fields to the base record with the family fixed to WeldedBox, so a caller
/// cannot set another family.
/// </summary>
public record WeldedBoxShapeProperties(
		string SectionSize,
		bool IsAvailable,
		string SourceReference,
		double? WeightPerUnitFoot,
		StructuralPropertiesData StructuralProperties,
		double? Depth,
		double? TopFlangeWidth,
		double? TopFlangeThickness,
		double? BtmFlangeWidth,
		double? BtmFlangeThickness,
		double? WebThickness,
		double? OutToOut,
		double? TopFlangeWeldSize,
		WeldedShapeWeldType? TopFlangeWeldType,
		double? BtmFlangeWeldSize,
		WeldedShapeWeldType? BtmFlangeWeldType
	) : ShapePropertiesData(
		SectionSize,
		ShapeFamily.WeldedBox,
		IsAvailable,
		SourceReference,
		WeightPerUnitFoot,
		StructuralProperties
		);
