/*
 * Immutable record holding one connection component's status messages, connection types, each
 * maximum force with its matching Unity value, and member number; instances compare by value.
 */
namespace sds2_mcp;

/// <summary>
/// The four string fields are nullable, so readers must allow for a missing message or connection
/// type.
/// </summary>
public record ConnectionComponentData(string? ConnectionChangedMessage, string? ConnectionFailureMessage,
	int ComponentIndex, string? DesignedConnectionType, string? InputConnectionType,
	double MaxCompression, double MaxCompressionUnity, double MaxMoment, double MaxMomentUnity,
	double MaxPanelMoment, double MaxPanelMomentUnity, double MaxShear, double MaxShearUnity,
	double MaxTension, double MaxTensionUnity, double MaxTyingResistance, double MaxTyingResistanceUnity,
	int MemberNumber)
{
}
