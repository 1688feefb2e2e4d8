/*
 * Holds the data for one joist section: joist depth, chord, shoe, gage, setback and filler values
 * on top of the shared shape fields.
 */
namespace sds2_mcp;

/// <summary>
/// Forwards the shared fields to the base record with the family fixed to Joist; any dimension may
/// be left null.
/// </summary>
public record JoistShapeProperties(
		string SectionSize,
		bool IsAvailable,
		string SourceReference,
		double? WeightPerUnitFoot,
		StructuralPropertiesData StructuralProperties,
		string JoistType,
		double? Depth,
		string TopChordSectionSize,
		string BottomChordSectionSize,
		string ShoeSectionSize,
		double? ShoeLength,
		double? ShoeDepth,
		double? ShoeGage,
		double? TopChordGage,
		double? BottomChordReferenceSetback,
		double? FillerThickness
	) : ShapePropertiesData(
		SectionSize,
		ShapeFamily.Joist,
		IsAvailable,
		SourceReference,
		WeightPerUnitFoot,
		StructuralProperties
		);
