using System.Text.Json.Serialization;

namespace sds2_mcp;

/// <summary>
/// Base record for structural section properties.  The <c>$type</c> discriminator
/// field in JSON identifies which concrete subtype is present.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(CommonStructuralPropertiesData), "common")]
[JsonDerivedType(typeof(ChannelTeeStructuralPropertiesData), "channelTee")]
[JsonDerivedType(typeof(FullStructuralPropertiesData), "full")]
[JsonDerivedType(typeof(TubeStructuralPropertiesData), "tube")]
[JsonDerivedType(typeof(JoistStructuralPropertiesData), "joist")]
public abstract record StructuralPropertiesData(string Reference);
